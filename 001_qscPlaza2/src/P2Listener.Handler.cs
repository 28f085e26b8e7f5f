using System;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
	abstract partial class P2Listener
	{
		/// <summary>
		/// Hands the listener's messages to the overridables; stream data, commits, online and life
		/// number changes go on only while the scheme is agreed.
		/// </summary>
		int MessageHandler(Connection conn, Listener listener, Message msg)
		{
			try
			{
				switch (msg.Type)
				{
					case MessageType.MSG_OPEN:
						isSchemeOk = OnOpen(listener.Scheme);
						if (isSchemeOk)
							OnConnected(@"Поток данных открыт");
						else
							OnError(@"Ошибка согласования схемы");
						break;

					case MessageType.MSG_CLOSE:
						isSchemeOk = false;
						OnDisconnected(@"Поток данных закрыт");
						break;

					case MessageType.MSG_STREAM_DATA:
						if (isSchemeOk) OnStreamData((StreamDataMessage)msg);
						break;

					case MessageType.MSG_TN_COMMIT:
						if (isSchemeOk) OnTnCommit();
						break;

					case MessageType.MSG_P2REPL_ONLINE:
						if (isSchemeOk) OnOnline();
						break;

					case MessageType.MSG_P2REPL_LIFENUM:
						if (isSchemeOk) OnReplLifeNum();
						break;

					case MessageType.MSG_DATA:
						OnMsgData((DataMessage)msg);
						break;

					case MessageType.MSG_P2MQ_TIMEOUT:
						OnReplyTimeout((P2MQTimeOutMessage)msg);
						break;
				}
			}
			catch (Exception ex)
			{
				OnException(@"Ошибка обработки сообщения", ex);
			}

			// Errors are reported, never returned, so the listener keeps running.
			return 0;
		}
	}
}
