/*
 * Runs one fixed-data query synchronously. ProcessRequest attaches, waits up to 30 s for a
 * connection, adds handlers, requests data and waits up to 60 s for Done. A disconnect or error
 * also sets Done, with an error text. The error, or null, is returned and cleared after detaching.
 */
using System;
using System.Threading;
using TaldaNix.Shared;

namespace qsc.Rithmic
{
	abstract class TnChannel : IConnectionConsumer
	{
		const int
			waitForOpen = 30000,
			waitForDone = 60 * 1000;

		protected readonly AutoResetEvent Done = new AutoResetEvent(false);
		protected string Error;

		protected TnChannel()
		{
		}

		protected abstract void AddHandler();
		protected abstract void RmvHandler();
		protected abstract void RequestData();

		#region IConnectionConsumer

		void IConnectionConsumer.OnConnected()
		{
			Done.Set();
		}

		void IConnectionConsumer.OnDisconnected(bool cleanup)
		{
			Error = "Соединение потеряно";
			Done.Set();
		}

		void IConnectionConsumer.OnError(string text)
		{
			Error = text;
			Done.Set();
		}

		#endregion

		public string ProcessRequest()
		{
			Rithmic.Attach(this);
			// Done auto-resets, so this wait consumes the connect signal and the second wait needs
			// a fresh Set.
			if (!Done.WaitOne(waitForOpen))
			{
				Error = "Истекло время ожидания подключения";
			}
			// Здесь Error может быть установлен обработчиком OnError
			else if (Error == null)
			{
				AddHandler();
				try
				{
					RequestData();
					if (!Done.WaitOne(waitForDone))
					{
						Error = "Истекло время ожидания данных";
					}
				}
				catch (Exception ex)
				{
					Error = ex.Message;
				}
				RmvHandler();
			}
			string returnValue = Error;
			Rithmic.Detach(this);
			Error = null;
			return returnValue;
		}
	}
}
