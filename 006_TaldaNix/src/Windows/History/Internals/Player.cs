/*
 * Plays several recorded files back as one stream ordered by frame time, pacing it with a Clock on
 * a background thread. Start creates a paused clock at the start time and launches Run, which
 * resets every reader and then keeps taking the reader with the earliest unread frame. Frames
 * before the start time are read with false; at the first later frame the clock starts unless
 * paused, and each frame is read with true once the clock reaches it. Pause, Continue and Forward
 * change the clock under the shared lock and set wakeUp so the thread recomputes its wait.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace TaldaNix.Windows.History.Internals
{
	/// <summary>
	/// Список файлов воспроизведения и поток, который читает их кадры по времени Clock. Start
	/// перечитывает все файлы с начала, кадры до начального времени проходят без передачи данных
	/// (IsInitializing), остальные передаются, когда часы доходят до их времени. Воспроизведение
	/// заканчивается само в конце всех файлов (IsPlaying становится false).
	/// </summary>
	sealed class Player : ObservableCollection<Reader>, IDisposable
	{
		/// <summary>
		/// Guards clock, paused and the reader list, which both UI calls and the playback thread
		/// use.
		/// </summary>
		readonly object sync = new object();
		readonly AutoResetEvent wakeUp = new AutoResetEvent(false);

		Clock clock;
		Thread thread;
		volatile bool stopping;
		volatile bool playing;
		volatile bool initializing;
		/// <summary>
		/// A Pause during initialization is kept here, so Run leaves the clock stopped when
		/// initialization ends.
		/// </summary>
		bool paused;

		public bool IsPlaying { get { return playing; } }
		public bool IsInitializing { get { return initializing; } }

		public DateTime CurrentDateTime
		{
			get
			{
				lock (sync)
					return clock.IsActive ? clock.GetDateTime() : clock.GetPausedDateTime();
			}
		}

		public void Start(DateTime startDateTime)
		{
			// The old thread is joined before the clock is replaced, so it never sees the new
			// clock.
			Stop();
			lock (sync)
			{
				clock = new Clock();
				clock.Speed = 1;
				clock.Initialize(startDateTime);
				// Часы стоят, пока идет инициализация
				clock.Pause();
				paused = false;
			}
			stopping = false;
			playing = true;
			initializing = true;
			thread = new Thread(Run);
			thread.IsBackground = true;
			thread.Name = "Player";
			thread.Start(startDateTime);
		}

		public void Pause()
		{
			lock (sync)
			{
				paused = true;
				if (clock.IsActive)
					clock.Pause();
			}
			wakeUp.Set();
		}

		public void Continue()
		{
			lock (sync)
			{
				paused = false;
				// During initialization the clock stays paused; Run starts it.
				if (!initializing && !clock.IsActive)
					clock.Continue();
			}
			wakeUp.Set();
		}

		public void Forward(TimeSpan interval)
		{
			lock (sync)
				clock.Forward(interval);
			wakeUp.Set();
		}

		public void Stop()
		{
			if (thread != null)
			{
				stopping = true;
				wakeUp.Set();
				thread.Join();
				thread = null;
			}
			playing = false;
			initializing = false;
		}

		/// <summary>Читатель с самым ранним непрочитанным кадром или null в конце всех файлов.</summary>
		Reader GetNext()
		{
			Reader next = null;
			// A reader at DateTime.MaxValue has no frames left; on equal times the earlier reader
			// in the list wins.
			foreach (Reader r in Items)
				if (r.CurrentDateTime != DateTime.MaxValue
				&& (next == null || r.CurrentDateTime < next.CurrentDateTime))
					next = r;
			return next;
		}

		void Run(object start)
		{
			DateTime startDateTime = (DateTime)start;
			try
			{
				lock (sync)
					foreach (Reader r in Items)
						r.Reset();

				while (!stopping)
				{
					int sleep;
					lock (sync)
					{
						Reader next = GetNext();
						if (next == null)
							break;
						if (initializing)
						{
							if (next.CurrentDateTime < startDateTime)
							{
								next.Read(false);
								continue;
							}
							initializing = false;
							if (!paused)
								clock.Continue();
						}
						// At zero the frame is read at once; otherwise the wait runs outside the
						// lock and wakeUp can cut it short.
						sleep = clock.GetSleepTo(next.CurrentDateTime);
						if (sleep == 0)
						{
							next.Read(true);
							continue;
						}
					}
					wakeUp.WaitOne(sleep);
				}
			}
			finally
			{
				initializing = false;
				playing = false;
			}
		}

		protected override void InsertItem(int index, Reader item)
		{
			lock (sync)
				base.InsertItem(index, item);
		}

		protected override void SetItem(int index, Reader item)
		{
			lock (sync)
			{
				this[index].Dispose();
				base.SetItem(index, item);
			}
		}

		protected override void RemoveItem(int index)
		{
			lock (sync)
			{
				this[index].Dispose();
				base.RemoveItem(index);
			}
		}

		protected override void ClearItems()
		{
			lock (sync)
			{
				foreach (Reader r in Items)
					r.Dispose();
				base.ClearItems();
			}
		}

		public void Dispose()
		{
			Stop();
			// Stopping first keeps the thread from reading readers that Clear disposes.
			Clear();
			wakeUp.Close();
		}
	}
}
