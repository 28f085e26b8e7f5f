/*
 * Places and cancels orders for one instrument and a 7-character account, and turns the two feeds
 * it subscribes to into a trading status. It listens to the order-entry publisher and to the
 * own-orders stream. Connected is reported only while both feeds are connected and the add and
 * delete messages are built. The messages are built once per publisher connection and reused for
 * every order, and own-orders replies are forwarded to TraderReplyHandler.
 */
using System;
using System.Globalization;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
	sealed class Trader : ITrader
	{
		readonly Plaza2 plaza2;
		readonly P2Trader p2t;
		readonly OwnOrders ownOrders;
		readonly ITraderContext context;
		readonly string comment;

		/// <summary>
		/// fullConnected records whether Connected was reported, so Connected and Disconnected are
		/// each reported once per change.
		/// </summary>
		bool p2traderConnected, ownOrdersConnected, fullConnected;

		DataMessage msgAddOrder;
		Value mvDir, mvPrice, mvAmount, mvExtId;

		DataMessage msgDelOrder;
		Value mvOrderId;

		static readonly NumberFormatInfo numFmt = NumberFormatInfo.InvariantInfo;
		/// <summary>
		/// Transaction counter shared by all traders. It is seeded from the current UTC seconds
		/// modulo 172800, so numbering starts at a different value on each run.
		/// </summary>
		static int lastTId = (int)(DateTime.UtcNow.Ticks / 10000000L % 172800L);

		public event TraderReplyHandler TraderReplyHandler;

		public readonly Security Security;
		public readonly string ClientCode;

		public Trader(Plaza2 plaza2, P2Trader p2t, OwnOrders ownOrders, ITraderContext tc, IConnectorContext cc)
		{
			this.plaza2 = plaza2;
			this.p2t = p2t;
			this.ownOrders = ownOrders;
			context = tc;
			Security = tc.Security;
			ClientCode = tc.Account.ToString();
			if (string.IsNullOrEmpty(ClientCode))
				throw new EmptyAccountException();
			// The code is split below into a four-character broker code and a three-character
			// client code.
			if (ClientCode.Length != 7)
				throw new InvalidAccountException(tc.Account);
			comment = cc.AppName + " " + cc.AppVersion.ToString(2);
			// Security and ClientCode are set before subscribing, because OwnOrders matches rows
			// against them and may report status during Subscribe.
			p2t.Subscribe(this);
			ownOrders.Subscribe(this);
		}

		public void Dispose()
		{
			p2t.Unsubscribe(this);
			ownOrders.Unsubscribe(this);
		}

		/// <summary>
		/// Reports Connected only once, on the transition to fully connected; repeated Connected statuses from
		/// either source do not repeat the message.
		/// </summary>
		void TryNotifyConnect()
		{
			if (!fullConnected &&
				p2traderConnected && ownOrdersConnected &&
				msgAddOrder != null && msgDelOrder != null)
			{
				fullConnected = true;
				context.PutStatus(StatusType.Connected, @"Исполнение заявок активировано");
			}
		}

		void NotifyDisconnect()
		{
			if (fullConnected)
			{
				fullConnected = false;
				context.PutStatus(StatusType.Disconnected, @"Исполнение заявок остановлено");
			}
		}

		public void PutP2TraderStatus(StatusType type, string text)
		{
			// Every status text is shown as information; the type only drives the connection
			// flags.
			context.PutStatus(StatusType.Information, text);
			switch (type)
			{
				case StatusType.Connected:
					p2traderConnected = true;
					try
					{
						// If NewMessage fails the message stays null, so TryNotifyConnect does not
						// report Connected and sends throw until the next Connected.
						msgAddOrder = (DataMessage)p2t.Publisher.NewMessage(ru.micexrts.cgate.MessageKeyType.KeyName, "FutAddOrder");
						msgAddOrder["broker_code"].set(ClientCode.Substring(0, 4));
						msgAddOrder["client_code"].set(ClientCode.Substring(4, 3));
						msgAddOrder["isin"].set(Security.Ticker);
						msgAddOrder["comment"].set(comment);
						msgAddOrder["type"].set(1);
						mvDir = msgAddOrder["dir"];
						mvPrice = msgAddOrder["price"];
						mvAmount = msgAddOrder["amount"];
						mvExtId = msgAddOrder["ext_id"];
					}
					catch (Exception ex) { OnError("Ошибка инициализации сообщения постановки: " + ex.Message); }

					try
					{
						msgDelOrder = (DataMessage)p2t.Publisher.NewMessage(ru.micexrts.cgate.MessageKeyType.KeyName, "FutDelOrder");
						mvOrderId = msgDelOrder["order_id"];
					}
					catch (Exception ex) { OnError("Ошибка инициализации сообщения снятия: " + ex.Message); }

					TryNotifyConnect();
					break;

				case StatusType.Disconnected:
					p2traderConnected = false;
					// Messages belong to the publisher of the lost connection, so they are
					// disposed and rebuilt on the next Connected.
					if (msgAddOrder != null)
					{
						msgAddOrder.Dispose(); msgAddOrder = null;
					}
					if (msgDelOrder != null)
					{ 
						msgDelOrder.Dispose(); msgDelOrder = null;
					}
					NotifyDisconnect();
					break;
			}
		}

		public void PutOwnOrdersStatus(StatusType type, string text)
		{
			context.PutStatus(StatusType.Information, text);
			switch (type)
			{
				case StatusType.Connected:
					ownOrdersConnected = true;
					TryNotifyConnect();
					break;

				case StatusType.Disconnected:
					ownOrdersConnected = false;
					NotifyDisconnect();
					break;
			}
		}

		void OnError(string text)
		{
			context.PutStatus(StatusType.Error, text);
		}

		public void PutTraderReply(TraderReply reply)
		{
			var handler = TraderReplyHandler;
			if (handler != null)
				handler(reply);
		}

		int SendOrder(int dir, int price, int quantity)
		{
			int n;
			// The lock on the publisher's Sync serializes sends from all traders, which share the
			// publisher and the static counter.
			lock (p2t.Sync)
			{
				if (msgAddOrder == null)
					throw new ConnectorException("Сообщение поставноки неподготовлено");
				// The same number becomes the message UserId and the order's ext_id, which comes
				// back in order updates, so callers can match replies to the returned value.
				n = ++lastTId;
				msgAddOrder.UserId = (uint)n;
				mvDir.set(dir);
				// The price is converted from ticks and written with invariant formatting, so the
				// decimal separator does not depend on culture.
				mvPrice.set(Security.GetPrice(price).ToString(numFmt));
				mvAmount.set(quantity);
				mvExtId.set(n);
				p2t.Publisher.Post(msgAddOrder, ru.micexrts.cgate.PublishFlag.NeedReply);
			}
			return n;
		}

		public int SendBuyOrder(int price, int quantity)
		{
			return SendOrder(1, price, quantity);
		}

		public int SendSellOrder(int price, int quantity)
		{
			return SendOrder(Enums.Dir.Sell, price, quantity);
		}

		public void KillOrder(long oid)
		{
			lock (p2t.Sync)
			{
				if (msgDelOrder == null)
					throw new ConnectorException("Сообщение снятия неподготовлено");
				// Cancels draw their UserId from the same counter as new orders.
				msgDelOrder.UserId = (uint)(++lastTId);
				mvOrderId.set(oid);
				p2t.Publisher.Post(msgDelOrder, ru.micexrts.cgate.PublishFlag.NeedReply);
			}
		}
	}
}
