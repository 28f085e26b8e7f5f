/*
 * Base for one-shot request/response exchanges over SmartCOM. Process attaches to the connection,
 * waits up to 10 seconds for a connect, disconnect or error notice to set Done, installs the
 * derived handlers, calls RequestData and waits up to 25 seconds for Done again, then detaches and
 * returns the error text, or null on success.
 */
using System;
using System.Threading;

using SmartCOM3Lib;

using TaldaNix.Shared;
using TaldaNix.Data;

namespace qsc.SmartCom {
	internal abstract class TnChannel: IConnectionConsumer {
		private const int waitForOpen = 1000 * 10, waitForDone = 1000 * 25;

		/// <summary>
		/// Auto-reset, so each Set releases a single WaitOne and then resets.
		/// </summary>
		protected AutoResetEvent Done = new AutoResetEvent(false);
		protected string Error;
		protected StServerClass Server;

		public string Process() {
			SmartCom.Attach(this);

			if(!Done.WaitOne(waitForOpen)) Error = "Истекло время ожидания подключения";
			else if(Error == null) try {
				AddHandler();

				try {
					RequestData();
					if(!Done.WaitOne(waitForDone)) Error = "Истекло время ожидания данных";
				}
				catch(Exception exc) { Error = exc.Message; }

				RmvHandler();
			}
			catch(Exception exc) { Error = "Ошибка доступа к SmartCOM: " + exc.Message; }

			string text = Error;
			SmartCom.Detach(this);
			// Error is cleared so the next Process call does not see an earlier error.
			Error = null;

			return text;
		}

		public void OnConnected() {
			Server = SmartCom.Server;
			if(Server == null) Error = "Нет экземпляра SmartCOM";

			Done.Set();
		}
		public void OnDisconnected(bool cleanup) {
			// A disconnect keeps an earlier error text and otherwise records a lost connection.
			if(Error == null) Error = "Соединение потеряно";
			Done.Set();
		}
		public void OnError(string text) {
			Error = text;
			Done.Set();
		}

		protected abstract void AddHandler();
		protected abstract void RmvHandler();
		protected abstract void RequestData();
	}
}
