using System;
using System.Threading;

namespace qsc.Quik
{
	/// <summary>
	/// Streaming channel: a background thread requests the stream, reads it until the link drops,
	/// then retries every 2 s while still linked.
	/// </summary>
	internal abstract class StmChannel : DataChannel
	{
		private const int threadTickInterval = 2000;
		protected const int StateCheckInterval = 250;

		private int request;
		private Thread wThread;
		private EventWaitHandle urgent;

		private string mutexName;
		private string memName;
		private string pingMutexName;
		private string updatedEventName;

		// Состояние
		protected bool IsAttached { get; private set; }
		protected bool IsLinked { get; private set; }

		// События
		protected EventWaitHandle DataUpdated { get; private set; }

		protected int Size { get; private set; }

		protected string PingMutexName
		{
			get { return pingMutexName; }
		}

		// Абстрактные методы
		protected abstract void ProcessLoop(LckMemory mem);

		protected StmChannel(AgentManager amgr, int request)
			: base(amgr)
		{
			this.request = request;
			// Auto-reset event that wakes the worker early from its pause between attempts.
			urgent = new EventWaitHandle(false, EventResetMode.AutoReset);
		}

		// Находясь в состоянии подключения к агенту, можно
		// управлять состоянием подключения к потоку данных
		// с помощью этих методов (например, когда подключается
		// экземпляр биржевого коннектора).
		// Чтобы сразу установить связь с агентом, нужно просто
		// сигнализировать экземпляру менеджера агента (amgr)
		// о своем присутствии, передав ему ссылку this.
		// Соответственно, чтобы отключится, - убрать ссылку из
		// списка присутствия.
		protected void Attach()
		{
			if (!IsAttached)
			{
				amgr.Attach(this);
				IsAttached = true;
			}
		}

		protected void Detach()
		{
			if (IsAttached)
			{
				amgr.Detach(this);
				IsAttached = false;
			}
		}

		/// <summary>
		/// Guarded by IsLinked so repeated calls never start a second worker thread.
		/// </summary>
		public sealed override void OnConnected()
		{
			if (!IsLinked)
			{
				IsLinked = true;
				urgent.Reset();
				wThread = new Thread(ThreadProc);
				wThread.IsBackground = true;
				wThread.Name = "StmChannel";
				wThread.Start();
			}
		}

		/// <summary>
		/// Clearing IsLinked ends both the read loop and the retry loop. Setting urgent cuts the
		/// pause short so Join returns promptly.
		/// </summary>
		public sealed override void OnDisconnected(bool detached)
		{
			if (IsLinked)
			{
				IsLinked = false;
				urgent.Set();
				if (wThread != null)
				{
					wThread.Join();
					wThread = null;
				}
			}
		}

		/// <summary>
		/// Names of the objects created on this side, in the order the agent reads them.
		/// </summary>
		protected override void WriteRequestData(ShMemory cmd)
		{
			cmd.Write(pingMutexName);
			cmd.Write(updatedEventName);
		}

		protected override void ReadReplyData(ShMemory cmd)
		{
			// The reply carries the data mutex name, the section name and Size, in that order.
			mutexName = cmd.ReadString();
			memName = cmd.ReadString();
			Size = cmd.ReadInt32();
		}

		// Виртуальные методы, которые должны быть
		// переопределены в производных классах
		protected virtual void OnLoopStarting(string text) { }
		protected virtual void OnLoopStopped(string text) { }
		protected virtual void PutError(string text) { }

		private void ThreadProc()
		{
			while (IsLinked)
			{
				// Fresh names on every attempt, so objects from a failed attempt are never reused.
				pingMutexName = Guid.NewGuid().ToString();
				updatedEventName = Guid.NewGuid().ToString();

				Mutex pingMutex = null;
				try
				{
					// Owned from creation by this thread. It is released in finally on the same
					// thread, as a Mutex requires.
					pingMutex = new Mutex(true, pingMutexName);
					DataUpdated = new EventWaitHandle(
						false,
						EventResetMode.AutoReset,
						updatedEventName
					);

					SendRequest(request);

					using (LckMemory mem = new LckMemory(mutexName, memName))
					{
						// Внутренний цикл обработки запросов
						try
						{
							OnLoopStarting("Соединение установлено");
							ProcessLoop(mem);
						}
						catch (Exception ex)
						{
							PutError(ex.Message);
						}
						// Reported both after a normal end and after a loop error.
						OnLoopStopped("Соединение разорвано");
					}
				}
				catch (Exception ex)
				{
					PutError(ex.Message);
				}
				finally
				{
					if (pingMutex != null)
					{
						pingMutex.ReleaseMutex();
						pingMutex.Dispose();
					}
					if (DataUpdated != null)
					{
						DataUpdated.Dispose();
						DataUpdated = null;
					}
				}

				// Ожидаем указания о дальнейших действиях
				urgent.WaitOne(threadTickInterval);
			}
		}
	}
}
