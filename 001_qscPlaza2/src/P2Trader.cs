/*
 * Posts transactions through the shared publisher loop and listens on a reply stream that is tied
 * to the same publisher by name. It turns each reply into an AcceptanceReply or a RejectionReply
 * for every subscribed Trader. The first subscriber attaches this connector to Plaza2 and the last
 * one to leave detaches it. Once connected, OnConnected builds both settings strings and starts
 * the loop. MSG_OPEN resolves the field indexes, and data messages are decoded only while that
 * resolution succeeded. Sync exposes connectionLock, so code that posts through Publisher is
 * serialized with the loop.
 */
using System;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using TaldaNix.Data;
using TaldaNix.Shared;
// TaldaNix.Data has a Message and a MessageType of its own.
using Message = ru.micexrts.cgate.message.Message;
using MessageType = ru.micexrts.cgate.message.MessageType;

namespace qsc.Plaza2
{
	internal sealed class P2Trader : P2Publisher, IConnectionConsumer
	{
		private readonly Plaza2 plaza2;
		private string pubSettings, rplSettings;

		/// <summary>
		/// Starts empty rather than null, so broadcasting loops work before anyone subscribes;
		/// ArrayUtils replaces the array through ref.
		/// </summary>
		private Trader[] traders = new Trader[0];
		
		#region Идентификаторы сообщений reply потока

		/// <summary>
		/// Guards MSG_DATA decoding: field indexes are valid only when the last MSG_OPEN resolved
		/// all of them.
		/// </summary>
		private bool isSchemeOk;

		// Проведение транзакции
		const int msgIdAdd = 101;
		const string fnAddCode = "code";
		const string fnAddMessage = "message";
		const string fnAddOrderId = "order_id";

		// Отмена транзакции
		const int msgIdRmv = 102;
		const string fnRmvCode = "code";
		const string fnRmvMessage = "message";

		// Отказ из-за флуда
		const int msgIdFlood = 99;
		const string fnFloodQueue = "queue_size";
		const string fnFloodPenalty = "penalty_remain";
		const string fnFloodMessage = "message";

		// Ошибка
		const int msgIdErr = 100;
		const string fnErrMessage = "message";

		#endregion

		#region Переопределения

		protected override string PubSettings
		{
			get { return pubSettings; }
		}

		protected override string LsnSettings
		{
			get { return rplSettings; }
		}

		protected override Listener.MessageHandler LsnMsgHandler
		{
			get { return MessageHandler; }
		}

		/// <summary>
		/// Wait passed to IsWorking between loop passes, in milliseconds if IsWorking takes it that
		/// way; it is shorter than the 250 used by Plaza2.
		/// </summary>
		protected override int ProcessInterval { get { return 50; } }

		#endregion

		#region Вспомогательные реализации

		/// <summary>
		/// Lets outside callers take the same lock as the connection loop before they post a
		/// message.
		/// </summary>
		public object Sync
		{
			get { return connectionLock; }
		}

		/// <summary>
		/// Hides the protected base property with a public read-only one, so traders can build and
		/// post messages themselves.
		/// </summary>
		public new Publisher Publisher { get { return base.Publisher; } }

		#endregion

		// -------------------------------

		public P2Trader(Plaza2 plaza2)
		{
			this.plaza2 = plaza2;
		}


		public void Dispose()
		{
			plaza2.Detach(this);
		}

		void IConnectionConsumer.OnConnected()
		{
			// The publisher name is the app prefix plus "Pub". The reply listener below refers to
			// that same name, which is how replies reach this connector.
			pubSettings = "p2mq://FORTS_SRV;category=FORTS_MSG;name=" +
				plaza2.Settings.AppNamePrefix + "Pub;" +
				"timeout=600000;scheme=|FILE|" + Plaza2.SchemeFilePath + "|message";

			rplSettings = "p2mqreply://;ref=" +
				plaza2.Settings.AppNamePrefix + "Pub";

			// Protocol and Address come from Plaza2 and are filled in its OnStarting before
			// consumers are told of the connection.
			Start(plaza2.Protocol, plaza2.Address,
				plaza2.Settings.AppNamePrefix, "Trader", plaza2.Settings.AuxParameters);
		}

		void IConnectionConsumer.OnDisconnected(bool cleanup)
		{
			Stop();
		}

		// Ничего делать не надо, т.к. обязательно OnDisconnected
		void IConnectionConsumer.OnError(string text) { }


		/// <summary>
		/// Errors go to every trader rather than to the connector status.
		/// </summary>
		protected override void OnError(string text)
		{
			foreach (var trader in traders)
				trader.PutP2TraderStatus(StatusType.Error, text);
		}


		/// <summary>
		/// A late subscriber gets the current Connected status at once. The first subscriber
		/// attaches this connector to Plaza2.
		/// </summary>
		public void Subscribe(Trader trader)
		{
			ArrayUtils.AddItem(ref traders, trader);

			if (connectedText != null)
				trader.PutP2TraderStatus(StatusType.Connected, connectedText);

			if (traders.Length == 1)
				plaza2.Attach(this);
		}

		/// <summary>
		/// Only the trader that leaves is told of the disconnection, and only if the reply stream
		/// is open. Removing the last trader detaches the connector.
		/// </summary>
		public void Unsubscribe(Trader trader)
		{
			ArrayUtils.RemoveItem(ref traders, trader);

			if (connectedText != null)
				trader.PutP2TraderStatus(StatusType.Disconnected, "Reply-поток отключен");

			if (traders.Length == 0)
				plaza2.Detach(this);
		}


		/// <summary>
		/// Non-null exactly while the reply stream is open; it is the flag as well as the status
		/// text given to new subscribers.
		/// </summary>
		private string connectedText;

		private int
			fAddCode, fAddMessage, fAddOrderId,
			fRmvCode, fRmvMessage,
			fFloodQueue, fFloodPenalty, fFloodMessage,
			fErrMessage;

		/// <summary>
		/// Fields are looked up by message id and name. Any field missing from the scheme, or a
		/// null scheme, leaves an index at -1 and makes the result false.
		/// </summary>
		private bool OnOpen(SchemeDesc schemeDesc)
		{
			fAddCode = fAddMessage = fAddOrderId =
				fRmvCode = fRmvMessage =
				fFloodQueue = fFloodPenalty = fFloodMessage =
				fErrMessage = -1;

			if (schemeDesc != null)
			{
				foreach (var mDesc in schemeDesc.Messages)
				{
					switch (mDesc.Id)
					{
						case msgIdAdd:
							for (var i = 0; i < mDesc.Fields.Length; i++)
								switch (mDesc.Fields[i].Name)
								{
									case fnAddCode: fAddCode = i; break;
									case fnAddMessage: fAddMessage = i; break;
									case fnAddOrderId: fAddOrderId = i; break;
								}
							break;

						case msgIdRmv:
							for (var i = 0; i < mDesc.Fields.Length; i++)
								switch (mDesc.Fields[i].Name)
								{
									case fnRmvCode: fRmvCode = i; break;
									case fnRmvMessage: fRmvMessage = i; break;
								}
							break;

						case msgIdFlood:
							for (var i = 0; i < mDesc.Fields.Length; i++)
								switch (mDesc.Fields[i].Name)
								{
									case fnFloodQueue: fFloodQueue = i; break;
									case fnFloodPenalty: fFloodPenalty = i; break;
									case fnFloodMessage: fFloodMessage = i; break;
								}
							break;

						case msgIdErr:
							for (var i = 0; i < mDesc.Fields.Length; i++)
								switch (mDesc.Fields[i].Name)
								{
									case fnErrMessage: fErrMessage = i; break;
								}
							break;
					}
				}
			}

			return fAddCode != -1 && fAddMessage != -1 && fAddOrderId != -1 &&
				fRmvCode != -1 && fRmvMessage != -1 &&
				fFloodQueue != -1 && fFloodPenalty != -1 && fFloodMessage != -1 &&
				fErrMessage != -1;
		}

		/// <summary>
		/// Always returns 0. A failure while handling one message is reported through OnException
		/// and does not leave the listener callback.
		/// </summary>
		private int MessageHandler(Connection conn, Listener listener, Message msg)
		{
			try
			{
				switch (msg.Type)
				{
					case MessageType.MSG_OPEN:
						// The scheme is checked again on every open, because the listener's scheme
						// may differ after a reconnect.
						isSchemeOk = OnOpen(listener.Scheme);

						// Connected is sent once per open, even if MSG_OPEN arrives again before
						// MSG_CLOSE.
						if (connectedText == null)
						{
							connectedText = "Reply-поток открыт";

							foreach (var trader in traders)
								trader.PutP2TraderStatus(StatusType.Connected, connectedText);
						}

						if (!isSchemeOk)
							OnError("Ошибка согласования reply схемы");
						break;

					case MessageType.MSG_CLOSE:
						if (connectedText != null)
						{
							connectedText = null;

							foreach (var trader in traders)
								trader.PutP2TraderStatus(StatusType.Disconnected, "Reply-поток закрыт");
						}
						break;

					case MessageType.MSG_DATA:
						if (isSchemeOk)
						{
							var dataMsg = (DataMessage)msg;

							// UserId is the caller's transaction tag and is echoed in every reply
							// so that traders can match it to their request.
							switch (dataMsg.MsgId)
							{
								case msgIdAdd:
									// Code 0 means accepted, and the reply carries the new order
									// id; any other code gives a rejection with the server text.
									if (dataMsg.Fields[fAddCode].asInt() == 0)
									{
										var orderId = dataMsg.Fields[fAddOrderId].asLong();

										foreach (var trader in traders)
											trader.PutTraderReply(
												new AcceptanceReply((int)dataMsg.UserId, orderId));
									}
									else
									{
										var text = dataMsg.Fields[fAddMessage].asString();

										foreach (var trader in traders)
											trader.PutTraderReply(
												new RejectionReply((int)dataMsg.UserId, text));
									}
									break;

								case msgIdRmv:
									if (dataMsg.Fields[fRmvCode].asInt() == 0)
									{
										// An accepted cancel has no order id to report, so 0 is
										// passed.
										foreach (var trader in traders)
											trader.PutTraderReply(
												new AcceptanceReply((int)dataMsg.UserId, 0));
									}
									else
									{
										var text = dataMsg.Fields[fRmvMessage].asString();

										foreach (var trader in traders)
											trader.PutTraderReply(
												new RejectionReply((int)dataMsg.UserId, text));
									}
									break;

								case msgIdFlood:
									// For example a message "limit", queue 3 and penalty 10 give
									// "limit (queue: 3, penalty: 10)".
									var floodText = dataMsg.Fields[fFloodMessage].asString() +
										" (queue: " + dataMsg.Fields[fFloodQueue].asInt() +
										", penalty: " + dataMsg.Fields[fFloodPenalty].asInt() + ")";

									foreach (var trader in traders)
										trader.PutTraderReply(
											new RejectionReply((int)dataMsg.UserId, floodText));
									break;

								case msgIdErr:
									var errorText = dataMsg.Fields[fErrMessage].asString();

									foreach (var trader in traders)
										trader.PutTraderReply(
											new RejectionReply((int)dataMsg.UserId, errorText));
									break;

								default:
									OnError("Получен неожиданный Reply MsgId: " + dataMsg.MsgId);
									break;
							}
						}
						else
							OnError("Получены данные без схемы");
						break;

					// A timeout is sent to traders as a rejection of the transaction whose UserId
					// timed out.
					case MessageType.MSG_P2MQ_TIMEOUT:
						foreach (var trader in traders)
							trader.PutTraderReply(
								new RejectionReply(
									(int)((P2MQTimeOutMessage)msg).UserId,
									"Вышло время ожидания ответа на транзакцию"));
						break;
				}
			}
			catch (Exception ex)
			{
				OnException("Ошибка обработки сообщения (rpl)", ex);
			}

			return 0;
		}
	}
}
