/*
 * Runs one Plaza2 connection on its own background thread and gives subclasses the pieces to drive
 * it. Start builds the connection string and launches the thread. The thread creates the
 * connection, hands it to the subclass loop, and closes and disposes it when that loop returns.
 * Stop clears the thread reference, wakes any pending wait and joins; the loop helpers poll that
 * reference to know when to quit. Failures are turned into text and passed to OnError rather than
 * thrown.
 */
using System;
using System.Threading;
using ru.micexrts.cgate;

namespace qsc.Plaza2
{
	abstract class P2Connection
	{
		const int loopPauseDuration = 500;

		Thread pThread;
		AutoResetEvent stop;
		/// <summary>
		/// Pause in milliseconds to apply before the next loop iteration; 0 means none is pending.
		/// </summary>
		int nextIterationDelay;

		protected abstract void OnError(string text);
		protected abstract void ConnectionProcessLoop(Connection conn);

		protected bool IsStarted
		{
			get { return pThread != null; }
		}

		protected void Start(string protocol, string address, string appNamePrefix, string appName, string auxParameters)
		{
			if (pThread == null)
			{
				stop = new AutoResetEvent(false);
				pThread = new Thread(ProcessLoop);
				pThread.IsBackground = true;
				pThread.Name = appName;
				pThread.Start(protocol + "://" + address +
					";app_name=" + appNamePrefix + appName +
					";" + auxParameters);
			}
		}

		protected void Stop()
		{
			if (pThread != null)
			{
				// The reference is cleared before signalling, so the loop sees the stop on its
				// next check. Join then waits until the connection has been closed and disposed,
				// and only after that is the event disposed.
				var thread = pThread; pThread = null;
				stop.Set(); thread.Join();
				stop.Dispose(); stop = null;
			}
		}

		void ProcessLoop(object state)
		{
			Connection conn = null;
			// If the connection cannot be created, the error is reported and the thread ends
			// without running the subclass loop.
			try { conn = new Connection((string)state); }
			catch (Exception ex) { OnException(@"Ошибка инициализации соединения", ex); }

			if (conn != null)
			{
				ConnectionProcessLoop(conn);

				try
				{
					if (conn.State != State.Closed)
						conn.Close();
				}
				catch (Exception ex) { OnException(@"Ошибка закрытия соединения", ex); }

				try { conn.Dispose(); }
				catch (Exception ex) { OnException(@"Ошибка ликвидации соединения", ex); }
			}
		}

		protected bool IsWorking()
		{
			// Returns at once when no pause is pending. Otherwise it waits on the stop event, so
			// Stop cuts the pause short, and then clears the pause.
			if (nextIterationDelay == 0)
				return pThread != null;

			stop.WaitOne(nextIterationDelay);
			nextIterationDelay = 0;

			return pThread != null;
		}

		protected bool IsWorking(int auxDelay)
		{
			// Always waits: for the pending pause if one is set, else for auxDelay.
			if (nextIterationDelay == 0)
				stop.WaitOne(auxDelay);
			else
			{
				stop.WaitOne(nextIterationDelay);
				nextIterationDelay = 0;
			}
			return pThread != null;
		}

		protected void DelayNextIteration()
		{
			nextIterationDelay = loopPauseDuration;
		}

		protected void ProcessMessages(Connection conn, uint timeout)
		{
			// Keeps processing while calls return Ok; a timeout or an error ends the call, and an
			// error also schedules a pause. The break after the switch is what leaves the loop in
			// every case but Ok.
			while (pThread != null)
			{
				var errCode = conn.Process(timeout);
				switch (errCode)
				{
					case ErrorCode.Ok:
						continue;

					case ErrorCode.TimeOut:
						break;

					default:
						OnError(@"Ошибка обработки очереди: " + errCode);
						DelayNextIteration();
						break;
				}
				break;
			}
		}

		protected Listener CreateListener(Connection conn, string settings, Listener.MessageHandler handler)
		{
			Listener listener = null;

			try
			{
				listener = new Listener(conn, settings);
				listener.Handler = new Listener.MessageHandler(handler);
				return listener;
			}
			catch (MissingMethodException ex)
			{
				OnError(@"Для работы библиотек Plaza2 необходим Microsoft .NET Framework 4.5 (" + ex.Message + ")");
			}
			catch (Exception ex) { OnException(@"Ошибка инициализации слушателя", ex); }

			// A listener that was built but failed during handler setup is disposed before null is
			// returned.
			if (listener != null)
				KillListener(listener);
			return null;
		}

		protected void KillListener(Listener listener)
		{
			try
			{
				if (listener.State != State.Closed)
					listener.Close();
			}
			catch (Exception ex) { OnException(@"Ошибка закрытия слушателя", ex); }

			try { listener.Dispose(); }
			catch (Exception ex) { OnException(@"Ошибка ликвидации слушателя", ex); }
		}

		protected Publisher CreatePublisher(Connection conn, string settings)
		{
			try { return new Publisher(conn, settings); }
			catch (Exception ex) { OnException(@"Ошибка инициализации публикатора", ex); }
			return null;
		}

		protected void KillPublisher(Publisher publisher)
		{
			try
			{
				if (publisher.State != State.Closed)
					publisher.Close();
			}
			catch (Exception ex) { OnException(@"Ошибка закрытия публикатора", ex); }

			try { publisher.Dispose(); }
			catch (Exception ex) { OnException(@"Ошибка ликвидации публикатора", ex); }
		}

		protected void OnException(string text, Exception e)
		{
			// Gate errors also carry their error code in the reported text.
			var ex = e as CGateException;
			OnError(text + @": " + (ex == null ? e.Message : ex.Message + @", " + ex.ErrCode));
		}
	}
}
