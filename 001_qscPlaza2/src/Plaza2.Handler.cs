using System;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
	internal sealed partial class Plaza2
	{
		/// <summary>
		/// Results of the router's system stream: once the router is reached the login is sent, the
		/// connection to the trading system reaches the manager as connected or disconnected, and a
		/// failed login stops the connector until new settings are given.
		/// </summary>
		private int MessageHandler(Connection conn, Listener listener, Message msg)
		{
			try
			{
				switch (msg.Type)
				{
					case MessageType.MSG_DATA:
						switch ((ResultMsgId)((DataMessage)msg).MsgId)
						{
							case ResultMsgId.RouterConnected:
								SendLoginMessage();
								break;

							case ResultMsgId.RouterDisconnected:
								TryDisconnect("Соединение с роутером разорвано");
								break;

							case ResultMsgId.ConnectionConnected:
								if (!isConnected)
								{
									isConnected = true;
									cmgr.SetConnected();
								}
								break;

							case ResultMsgId.ConnectionDisconnected:
								TryDisconnect("Соединение с торговой системой разорвано");
								break;

							case ResultMsgId.LoginFailed:
								// Nothing to log out of.
								logoutNeeded = false;
								cmgr.FatalError("Ошибка аутентификации");
								break;
						}
						break;

					case MessageType.MSG_CLOSE:
						TryDisconnect("Соединение с роутером закрыто");
						break;
				}
			}
			catch (Exception ex)
			{
				OnException("Ошибка обработки сообщения роутера", ex);
			}

			return 0;
		}
	}
}
