/*
 * Base for channels that talk to the agent over the command channel held by AgentManager.
 * SendRequest locks that channel, writes the request code at offset 0 followed by subclass data
 * from WriteRequestData, then signals the agent and waits. The reply is read from offset 0 again:
 * a success code hands the rest to ReadReplyData, while an error code or any other value becomes a
 * ConnectorException. Subclasses receive connect and disconnect notices through
 * IConnectionConsumer.
 */
using System.Threading;
using TaldaNix.Shared;
using TaldaNix.Connector;

namespace qsc.Quik
{
	internal abstract class DataChannel : IConnectionConsumer
	{
		protected const int REQUEST_LISTENQUOTES = 16;
		protected const int REQUEST_LISTENDEALS = 32;
		protected const int REQUEST_LISTENAUXINFO = 48;
		protected const int REQUEST_SUBSCRIBEDEALS = 33;
		protected const int REQUEST_UNSUBSCRIBEDEALS = 34;
		protected const int REQUEST_TRADER = 128;
		protected const int REQUEST_ACCOUNTS = 257;
		protected const int REQUEST_SECURITIES = 258;
		protected const int REQUEST_HISTORY = 259;
		
		private const int REPLY_SUCCESS = 0x101_00;
		private const int REPLY_ERROR = 0x101_01;
		
		private const int cmdLockTimeout = 30000;

		protected readonly AgentManager amgr;

		public abstract void OnConnected();
		public abstract void OnDisconnected(bool detached);

		void IConnectionConsumer.OnError(string text) { }

		protected DataChannel(AgentManager amgr)
		{
			this.amgr = amgr;
		}

		// Запись дополнительных параметров запроса
		protected virtual void WriteRequestData(ShMemory cmd) { }

		// Чтение дополнительных параметров ответа
		protected virtual void ReadReplyData(ShMemory cmd) { }

		protected void SendRequest(int request)
		{
			CmdChannel ch = amgr.CmdChannel;
			if (ch == null)
				throw new ConnectorException("Канал управления не подключен");

			// If the previous owner of the mutex ended without releasing it, WaitOne throws
			// AbandonedMutexException but this thread still gets ownership. The exception is
			// swallowed so the request goes ahead, and the finally block releases the lock.
			try
			{
				if (!ch.TryLock(cmdLockTimeout))
					throw new ConnectorException("Истекло время ожидания доступа к каналу управления");
			}
			catch (AbandonedMutexException) {/* eat */ }

			try
			{
				ch.Offset = 0;
				ch.Write(request);
				WriteRequestData(ch);

				// Clears any earlier reply signal before the request is sent, so the wait below
				// only answers this request.
				ch.DlgEvents.ResetReply();
				if (ch.DlgEvents.RequestAndWaitReply())
				{
					ch.Offset = 0;
					int reply = ch.ReadInt32();
					switch (reply)
					{
						case REPLY_SUCCESS:
							ReadReplyData(ch);
							break;
						case REPLY_ERROR:
							throw new ConnectorException(ch.ReadString());
						default:
							throw new ConnectorException("Неожиданный ответ агента: " + reply.ToString("X8"));
					}
				}
				else
				{
					throw new ConnectorException("Истекло время ожидания ответа на запрос");
				}
			}
			finally
			{
				// Releases the lock on every exit, including the exceptions thrown for error
				// replies and timeouts.
				ch.Unlock();
			}
		}
	}
}
