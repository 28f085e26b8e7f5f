/*
 * Base for one-shot data requests. GetData attaches to the shared connection and waits for a
 * connect callback to signal Done. It then requests data and waits again for the derived class to
 * signal Done. It returns either the Error string or List, then detaches and clears both.
 */
using System.Collections.Generic;
using System.Threading;

namespace qsc.SmartCom
{
	using TaldaNix.Shared;

	abstract class TnChannel<T> : IChannel
	{
		const int waitForOpen = 10000; // 10 sec
		const int waitForDone = 25000; // 25 sec

		protected SmartCOM3Lib.StServerClass Server;
		protected List<T> List;
		protected string Error;
		protected AutoResetEvent Done = new AutoResetEvent(false);

		protected abstract void AddHandler();
		protected abstract void RmvHandler();
		protected abstract void RequestData();

		public void OnConnected()
		{
			Server = SmartCom.Server;
			if(Server == null)
				Error = "Нет экземпляра SmartCOM";
			Done.Set();
		}
		public void OnDisconnected(string text)
		{
			if(Error == null)
				Error = (text ?? "Соединение потеряно");
			Done.Set();
		}
		public void OnError(string text)
		{
			Error = text;
			Done.Set();
		}
		public object GetData()
		{
			SmartCom.Attach(this);
			// Done auto-resets after releasing a wait, so the second wait needs a fresh Set.
			if(!Done.WaitOne(waitForOpen))
				Error = "Истекло время ожидания подключения";
			else if(Error == null)
			{
				try
				{
					AddHandler();
					try
					{
						RequestData();
						if(!Done.WaitOne(waitForDone))
							Error = "Истекло время ожидания данных";
					}
					catch(System.Exception x)
					{
						Error = x.Message;
					}
					// Runs even if RequestData throws, because the inner catch absorbs that
					// exception.
					RmvHandler();
				}
				catch(System.Exception x)
				{
					Error = "Ошибка доступа к SmartCOM: " + x.Message;
				}
			}
			object r = Error != null ? (object)Error : List;
			SmartCom.Detach(this);
			List = null;
			Error = null;
			return r;
		}
	}
}
