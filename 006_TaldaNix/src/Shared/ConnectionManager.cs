/*
 * Serializes all control and status requests for one connector through a queue. Public methods
 * only enqueue an action, and at most one thread-pool work item at a time drains the queue, so the
 * handlers run one after another in call order. Start creates a dedicated loop thread that calls
 * the state-check callback and then waits on an auto-reset event for the current interval. Stop
 * clears the thread reference, wakes the loop and joins it, aborting the thread after the stop
 * timeout. Connection state, the last fatal error and the consumer array live here and are
 * replayed to each consumer as it attaches.
 */
using System;
using System.Threading;
using TaldaNix.Connector;
using TaldaNix.AppService;
using TaldaNix.Data;

namespace TaldaNix.Shared
	{
	public sealed class ConnectionManager
		{
		private enum MgrActionType
			{
			None,
			Start,
			Stop,
			Restart,
			Attach,
			Detach,
			Connected,
			Disconnected,
			PutError,
			FatalError
			}

		/// <summary>
		/// Data holds the consumer for Attach and Detach, and the message text for Disconnected,
		/// PutError and FatalError; for the other kinds it stays null.
		/// </summary>
		private struct MgrAction
			{
			public readonly MgrActionType Type;
			public readonly object Data;

			public MgrAction(MgrActionType type, object data=null)
				{
				Type=type;
				Data=data;
				}
			}

		private readonly IConnectorContext context;
		/// <summary>
		/// Both values are in milliseconds. checkInterval goes to WaitOne and stopTimeout goes to
		/// Join.
		/// </summary>
		private readonly int checkInterval;
		private readonly int stopTimeout;
		/// <summary>
		/// When true, the loop stops its periodic checks once a connection is reported, until a
		/// disconnection wakes it again.
		/// </summary>
		private readonly bool pauseOnConnected;
		private readonly Action onStateCheck;
		private readonly Action onStarting;
		private readonly Action onStopped;
		private readonly System.Collections.Generic.Queue<MgrAction> actions;
		/// <summary>
		/// True while a ManageActions work item is queued or running; it is read and written only
		/// under the lock on actions.
		/// </summary>
		private bool manageQueued;
		private Thread loopThread;
		private AutoResetEvent forceLoop;
		/// <summary>
		/// Written on the manager's thread and read by the loop thread before each wait; the new
		/// value applies from the next wait onward.
		/// </summary>
		private int currentLoopInterval;
		/// <summary>
		/// Set by the loop thread when it is aborted, and read by StopLoop after the join returns.
		/// </summary>
		private volatile string abortStackTrace;

		/// <summary>
		/// Grows and shrinks by reallocation, and is touched only from manager actions, so the
		/// handlers see a consistent list.
		/// </summary>
		private IConnectionConsumer[] consumers;
		private volatile bool isConnected;
		/// <summary>
		/// Non-null from a FatalError until the next StartLoop. While set, it suppresses PutInfo
		/// and is sent to each newly attached consumer.
		/// </summary>
		private string fatalErrorText;

		/// <summary>
		/// Initialised with empty delegates, so InternalAttach and InternalDetach can invoke them
		/// without a null check.
		/// </summary>
		public event Action FirstAttached=delegate{};
		public event Action LastDetached=delegate{};

		public ConnectionManager(IConnectorContext context,
			int checkInterval, int stopTimeout, bool pauseOnConnected,
			Action onStateCheck, Action onStarting=null, Action onStopped=null)
			{
			if(context==null) throw new ArgumentNullException("context");
			if(onStateCheck==null) throw new ArgumentNullException("onStateCheck");
			this.context=context;
			this.checkInterval=checkInterval;
			this.stopTimeout=stopTimeout;
			this.pauseOnConnected=pauseOnConnected;
			this.onStateCheck=onStateCheck;
			this.onStarting=onStarting;
			this.onStopped=onStopped;
			actions=new System.Collections.Generic.Queue<MgrAction>();
			consumers=new IConnectionConsumer[0];
			}

		#region Управляющие методы
		/// <summary>
		/// Like every control method below, this returns at once; the effect happens later in
		/// ManageActions, in the order the calls were made.
		/// </summary>
		public void Start()
			{
			EnqueueAction(new MgrAction(MgrActionType.Start));
			}

		public void Stop()
			{
			EnqueueAction(new MgrAction(MgrActionType.Stop));
			}

		public void Restart()
			{
			EnqueueAction(new MgrAction(MgrActionType.Restart));
			}

		public void Attach(IConnectionConsumer c)
			{
			EnqueueAction(new MgrAction(MgrActionType.Attach,c));
			}

		public void Detach(IConnectionConsumer c)
			{
			EnqueueAction(new MgrAction(MgrActionType.Detach,c));
			}
		#endregion

		#region Методы для информирования потребителей
		/// <summary>
		/// A repeated Connected is ignored by InternalSetConnected, so callers may report it on
		/// every check.
		/// </summary>
		public void SetConnected()
			{
			EnqueueAction(new MgrAction(MgrActionType.Connected));
			}

		public void SetDisconnected(string text=null)
			{
			EnqueueAction(new MgrAction(MgrActionType.Disconnected,text));
			}

		public void PutError(string text)
			{
			EnqueueAction(new MgrAction(MgrActionType.PutError,text));
			}

		public void FatalError(string text)
			{
			EnqueueAction(new MgrAction(MgrActionType.FatalError,text));
			}

		// Не является действием менеджера, т.к. является терминальным вызовом
		// из цикла, а значит, уже в контексте менеджера
		public void PutInfo(string text)
			{
			// Информационные сообщения не информируют потребителей и подавляются
			// после фатальной ошибки
			if(fatalErrorText==null) context.PutStatus(StatusType.Information,text);
			}
		#endregion

		#region Действия менеджера
		/// <summary>
		/// Enqueuing and testing the flag under one lock means a drain that is just finding the
		/// queue empty cannot miss the new item. Either the drain dequeues it, or the flag was
		/// already cleared and a new work item is queued here.
		/// </summary>
		private void EnqueueAction(MgrAction a)
			{
			lock(actions)
				{
				actions.Enqueue(a);
				if(!manageQueued)
					{
					ThreadPool.QueueUserWorkItem(ManageActions);
					manageQueued=true;
					}
				}
			}

		/// <summary>
		/// Each action runs outside the lock, so handlers and other threads can enqueue without
		/// blocking. The loop exits only after clearing manageQueued while holding the lock.
		/// </summary>
		private void ManageActions(object obj)
			{
			MgrAction a;
			while(true)
				{
				lock(actions)
					{
					if(actions.Count==0)
						{
						manageQueued=false;
						break;
						}
					a=actions.Dequeue();
					}
				switch(a.Type)
					{
					case MgrActionType.Start:
						StartLoop();
						break;
					case MgrActionType.Stop:
						StopLoop();
						break;
					case MgrActionType.Restart:
						StopLoop();
						// Start only enqueues, so the loop restarts after any actions already
						// waiting in the queue, and this same drain picks it up.
						Start();
						break;
					case MgrActionType.Attach:
						InternalAttach((IConnectionConsumer)a.Data);
						break;
					case MgrActionType.Detach:
						InternalDetach((IConnectionConsumer)a.Data);
						break;
					case MgrActionType.Connected:
						InternalSetConnected();
						break;
					case MgrActionType.Disconnected:
						InternalSetDisconnected((string)a.Data);
						break;
					case MgrActionType.PutError:
						InternalPutError((string)a.Data);
						break;
					case MgrActionType.FatalError:
						// The text is stored before StopLoop, so PutInfo drops StopLoop's stopping
						// messages and later attachers still receive the error.
						fatalErrorText=(string)a.Data;
						InternalPutError(fatalErrorText);
						StopLoop();
						break;
					}
				}
			}

		/// <summary>
		/// The current state is replayed even to a consumer that is already attached, but the
		/// consumer is added only once. FirstAttached fires on the change from zero consumers to
		/// one.
		/// </summary>
		private void InternalAttach(IConnectionConsumer c)
			{
			if(isConnected) c.OnConnected();
			if(fatalErrorText!=null) c.OnError(fatalErrorText);
			if(Array.Exists(consumers,item=>(item==c))) return;
			Array.Resize(ref consumers,consumers.Length+1);
			consumers[consumers.Length-1]=c;
			if(consumers.Length==1) FirstAttached();
			}

		/// <summary>
		/// The count is taken before removal, so LastDetached fires only when the last consumer
		/// leaves, not when detaching from an already empty list.
		/// </summary>
		private void InternalDetach(IConnectionConsumer c)
			{
			int count=consumers.Length;
			ArrayUtils.RemoveItem(ref consumers,c);
			if(isConnected) c.OnDisconnected(true);
			if(consumers.Length==0 && count>0) LastDetached();
			}

		private void InternalSetConnected()
			{
			// isConnected is set only after the consumers have been notified.
			if(isConnected) return;
			context.PutStatus(StatusType.Connected,"Соединение установлено");
			for(int i=0; i<consumers.Length; ++i) consumers[i].OnConnected();
			// Timeout.Infinite makes WaitOne in Loop wait with no timeout, pausing checks until
			// forceLoop is set.
			if(pauseOnConnected) currentLoopInterval=Timeout.Infinite;
			isConnected=true;
			}

		private void InternalSetDisconnected(string text)
			{
			if(!isConnected) return;
			if(text==null) text="Соединение разорвано";
			context.PutStatus(StatusType.Disconnected,text);
			for(int i=0; i<consumers.Length; ++i) consumers[i].OnDisconnected(false);
			// forceLoop exists only while the loop runs. Resetting the interval undoes an Infinite
			// pause, and Set wakes the loop so it checks at once.
			if(loopThread!=null)
				{
				currentLoopInterval=checkInterval;
				forceLoop.Set();
				}
			isConnected=false;
			}

		private void InternalPutError(string text)
			{
			context.PutStatus(StatusType.Error,text);
			for(int i=0; i<consumers.Length; ++i) consumers[i].OnError(text);
			}
		#endregion

		#region Управление циклом
		private void StartLoop()
			{
			if(loopThread!=null) return;
			// Сбрасываем ошибку при запуске, чтобы новые потребители её не получали
			fatalErrorText=null;
			PutInfo("Активация коннектора...");
			forceLoop=new AutoResetEvent(false);
			// Example: if pauseOnConnected is set and the manager is already connected, the loop
			// runs one check and then waits with no timeout until a disconnection sets forceLoop.
			if(pauseOnConnected && isConnected) currentLoopInterval=Timeout.Infinite;
			else currentLoopInterval=checkInterval;
			loopThread=new Thread(Loop);
			loopThread.Name="CntrManager";
			loopThread.Start();
			}

		private void StopLoop()
			{
			if(loopThread==null) return;
			PutInfo("Остановка коннектора...");
			Thread toJoin=loopThread;
			// The reference is cleared before Set, so the woken loop sees null in its while
			// condition and exits instead of waiting again.
			loopThread=null;
			forceLoop.Set();
			// If the thread does not end within stopTimeout, it is aborted and joined without a
			// limit. The error then reports the stack trace that Loop saved in its catch block.
			if(!toJoin.Join(stopTimeout))
				{
				try
					{
					toJoin.Abort();
					toJoin.Join();
					}
				catch
					{
					}
				string errorText=toJoin.Name+" thread has been aborted forcibly";
				InternalPutError(errorText);
				AppServiceRequest.Send(RequestType.Error,errorText+"\n"+abortStackTrace,null);
				abortStackTrace=null;
				}
			// The event is disposed only after the join, once the loop thread can no longer wait
			// on it.
			forceLoop.Dispose();
			forceLoop=null;
			PutInfo("Коннектор остановлен");
			}

		/// <summary>
		/// On a normal exit the loop reports disconnection (a no-op when not connected) and calls
		/// onStopped. Catching ThreadAbortException only records the trace, because the runtime
		/// rethrows the abort when the catch block ends.
		/// </summary>
		private void Loop()
			{
			try
				{
				if(onStarting!=null) onStarting();
				while(loopThread!=null)
					{
					onStateCheck();
					forceLoop.WaitOne(currentLoopInterval);
					}
				InternalSetDisconnected(null);
				if(onStopped!=null) onStopped();
				}
			catch(ThreadAbortException ex)
				{
				abortStackTrace=ex.StackTrace;
				}
			}
		#endregion
		}
	}
