using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using TaldaNix;
using TaldaNix.Data;
using TaldaNix.Connector;
using TaldaNix.Shared;

using TXml;

namespace qsc.Transaq {
	/// <summary>
	/// TRANSAQ trader
	/// </summary>
	sealed class Trader : IConnectionConsumer, ITrader, IDisposable, IStopOrderTrader {
		/// <summary>
		/// Broker reference tag sent with every order and stop order.
		/// </summary>
		private static readonly string brokerref = "Q";
		/// <summary>
		/// Internal connector
		/// </summary>
		private readonly ConnectorCore core;

		/// <summary>
		/// Trader context
		/// </summary>
		private readonly ITraderContext context;

		/// <summary>
		/// Security
		/// </summary>
		private readonly Security s;

		/// <summary>
		/// Client field value
		/// </summary>
		private readonly string client;

		/// <summary>
		/// Broker params
		/// </summary>
		private readonly string extraTag;

		/// <summary>
		/// Active flag
		/// </summary>
		private bool isActive;

		/// <summary>
		/// Connected flag
		/// </summary>
		private bool isConnected;

		/// <summary>
		/// Order list
		/// </summary>
		private readonly OrderList orders = new OrderList();

		/// <summary>
		/// Some object for locking
		/// </summary>
		private readonly object sync = new object();

		/// <summary>
		/// Last transaction id
		/// </summary>
		private static int lastTId = 1000;

		/// <summary>
		/// Trader reply event
		/// </summary>
		public event TraderReplyHandler TraderReplyHandler;

		/// <summary>
		/// Initializes a new instance of Trader class with specified parameters
		/// </summary>
		/// <param name="core">Internal connector</param>
		/// <param name="context">Trader context</param>
		public Trader(ConnectorCore core, ITraderContext context) {
			this.core = core;
			this.context = context;
			s = context.Security;
			client = context.Account.ToString();
			if (string.IsNullOrWhiteSpace(client)) {
				throw new EmptyAccountException();
			}
			// Securities with an odd Id get the usecredit tag added to each order.
			if ((s.Id & 1) != 0) {
				extraTag = "<usecredit/>";
			}
			else {
				extraTag = string.Empty;
			}
			isActive = true;
			core.Messenger.OwnOrderHandler += OwnOrderHandler;
			core.Messenger.OwnTradeHandler += OwnTradeHandler;
			// Handlers are hooked before Attach, so updates that arrive once connected are not
			// missed.
			core.Attach(this);
		}

		#region IDisposable Members

		/// <summary>
		/// Disposes the Trader object, cancels remaining trader orders
		/// </summary>
		public void Dispose() {
			if (isActive) {
				isActive = false;
				core.Detach(this);
				core.Messenger.OwnOrderHandler -= OwnOrderHandler;
				core.Messenger.OwnTradeHandler -= OwnTradeHandler;
				lock (orders) orders.Clear();
			}
		}

		#endregion

		#region IConnectionConsumer Members

		/// <summary>
		/// Called on connect to TRANSAQ server
		/// </summary>
		void IConnectionConsumer.OnConnected() {
			if (!isConnected) {
				isConnected = true;
				context.PutStatus(StatusType.Connected, "Исполнение заявок активировано");
			}
		}

		/// <summary>
		/// Called on disconnect from TRANSAQ server
		/// </summary>
		/// <param name="cleanup">From TaldaNix.Connector cleanup flag</param>
		void IConnectionConsumer.OnDisconnected(bool cleanup) {
			if (isConnected) {
				isConnected = false;
				context.PutStatus(StatusType.Disconnected, "Исполнение заявок остановлено");
			}
		}

		/// <summary>
		/// Called on error from core
		/// </summary>
		/// <param name="text">Error text</param>
		void IConnectionConsumer.OnError(string text) { }

		#endregion

		/// <summary>
		/// Own order event handler
		/// </summary>
		/// <param name="order">Object, containing order information</param>
		private void OwnOrderHandler(TXmlOwnOrder order) {
			if (TraderReplyHandler == null) return;
			// Only updates for this trader's ticker, board and client are handled. Unknown
			// transaction ids are ignored below.
			if (order.SecCode != s.Ticker || order.Board != s.AuxCode || order.Client != client) return;
			Order o;
			lock (orders) {
				o = orders.GetByExtTId(order.TransactionId);
				if (o == null) return;
				// The exchange order number is recorded the first time a non-zero value arrives.
				// KillOrder looks orders up by it.
				if (o.Number == 0 && order.OrderNo != 0) o.Number = order.OrderNo;
			}
			// filled is the signed filled amount and rest the signed remaining amount; both are
			// negative for sells. Example: sell 10 with balance 4 gives filled -6 and rest -4.
			int filled, rest;
			if (order.BuySell == "S") {
				filled = order.Balance - order.Quantity;
				rest = -order.Balance;
			}
			else {
				filled = order.Quantity - order.Balance;
				rest = order.Balance;
			}
			switch (order.Status) {
			case "watching":
				TraderReplyHandler(new StopOrderReply(o.IntTId, order.TransactionId, rest, 0));
				break;
			case "disabled":
				TraderReplyHandler(new StopOrderReply(o.IntTId, order.TransactionId, 0, 0));
				lock (orders) orders.Remove(o);
				break;
			case "active":
				// An active status without an order number carries nothing to report yet.
				if (order.OrderNo == 0)
					break;
				// A triggered stop order gets its activation reply first, then the update for the
				// resulting order.
				if (o.WaitingForActivation) {
					TraderReplyHandler(new StopOrderReply(o.IntTId, order.TransactionId, 0, order.OrderNo));
					o.WaitingForActivation = false;
				}
				TraderReplyHandler(new OrderUpdateReply(o.IntTId, order.OrderNo, rest, filled, false));
				break;
			case "matched":
			case "cancelled":
				if (o.WaitingForActivation) {
					TraderReplyHandler(new StopOrderReply(o.IntTId, order.TransactionId, 0, order.OrderNo));
					o.WaitingForActivation = false;
				}
				TraderReplyHandler(new OrderUpdateReply(o.IntTId, order.OrderNo, 0, filled, false));
				lock (orders) orders.Remove(o);
				break;
			case "denied":
			case "expired":
			case "failed":
			case "refused":
			case "rejected":
			case "removed":
				// A partial fill is reported before the rejection, so the filled volume is not
				// lost.
				if (filled != 0) {
					TraderReplyHandler(new OrderUpdateReply(o.IntTId, order.OrderNo, rest, filled, false));
				}
				// Falls back to the status name when the server gives no result text.
				TraderReplyHandler(new RejectionReply(o.IntTId, string.IsNullOrWhiteSpace(order.Result) ? order.Status : order.Result));
				lock (orders) orders.Remove(o);
				break;
			}
		}

		/// <summary>
		/// Own trade event handler
		/// </summary>
		/// <param name="t">Object, containing trade information</param>
		private void OwnTradeHandler(TXmlOwnTrade t) {
			if (TraderReplyHandler == null) return;
			// Trades arriving while disconnected are dropped.
			if (!isConnected) return;
			if (t.SecCode != s.Ticker || t.Board != s.AuxCode || t.Client != client) return;
			TraderReplyHandler(new OwnTradeReply(
				OwnTradeSource.Own,
				TXmlMessage.ParseDateTime(t.Time),
				t.TradeNo,
				t.OrderNo,
				s.GetTicks(t.Price),
				(t.BuySell == "S") ? -t.Quantity : t.Quantity
			));
		}

		/// <summary>
		/// Send order
		/// </summary>
		/// <param name="state">Requested order</param>
		private void SendOrder(object state) {
			Order o = (Order)state;
			try {
				// sync serializes all commands sent through the commander by this trader. The
				// order is listed only once its ExtTId is known.
				lock (sync) {
					o.ExtTId = core.Commander.SendOrder(s.AuxCode, s.Ticker, client,
						s.GetPrice(o.Price), o.Quantity, o.Op, brokerref, extraTag);
					lock (orders) orders.AddLast(o);
				}
			}
			catch (Exception exc) {
				if (TraderReplyHandler != null) {
					TraderReplyHandler(new RejectionReply(o.IntTId, exc.Message));
				}
			}
		}

		/// <summary>
		/// Send order request to TRANSAQ
		/// </summary>
		/// <param name="op">Operation</param>
		/// <param name="price">Price, in ticks</param>
		/// <param name="quantity">Volume, in lots</param>
		private int SendOrder(string op, int price, int quantity) {
			// The counter is static, so ids are unique across all Trader instances. The id is
			// returned before the order is actually sent.
			int id = Interlocked.Increment(ref lastTId);
			Order o = new Order(id, op, price, quantity);
			ThreadPool.QueueUserWorkItem(new WaitCallback(SendOrder), o);
			return id;
		}

		/// <summary>
		/// Send stop order
		/// </summary>
		/// <param name="state">Requested order</param>
		private void SendCondOrder(object state) {
			Order o = (Order)state;
			try {
				lock (sync) {
					o.ExtTId = core.Commander.SendCondOrder(s.AuxCode, s.Ticker, client,
						s.GetPrice(o.Price), o.Quantity, o.Op, brokerref, o.CondType, s.GetPrice(o.CondValue), extraTag);
					lock (orders) orders.AddLast(o);
				}
			}
			catch (Exception exc) {
				if (TraderReplyHandler != null) {
					TraderReplyHandler(new RejectionReply(o.IntTId, exc.Message));
				}
			}
		}

		/// <summary>
		/// Send stop order request to TRANSAQ
		/// </summary>
		/// <param name="op">Operation</param>
		/// <param name="price">Price, in ticks</param>
		/// <param name="quantity">Volume, in lots</param>
		/// <param name="condType">Type of stop order (stoploss|close_position)</param>
		/// <param name="condValue">Value of stop order (in ticks)</param>
		private int SendCondOrder(string op, int price, int quantity, string condType, int condValue) {
			int id = Interlocked.Increment(ref lastTId);
			Order o = new Order(id, op, price, quantity, condType, condValue);
			ThreadPool.QueueUserWorkItem(new WaitCallback(SendCondOrder), o);
			return id;
		}

		#region ITrader Members

		/// <summary>
		/// Sends an order to buy
		/// </summary>
		/// <param name="price">Price, in ticks</param>
		/// <param name="quantity">Number of lots, always positive</param>
		/// <returns>Order TRANSACTION_ID tag value</returns>
		public int SendBuyOrder(int price, int quantity) {
			return SendOrder("B", price, quantity);
		}

		/// <summary>
		/// Sends an order to sell
		/// </summary>
		/// <param name="price">Price, in ticks</param>
		/// <param name="quantity">Number of lots, always positive</param>
		/// <returns>Order TRANSACTION_ID tag value</returns>
		public int SendSellOrder(int price, int quantity) {
			return SendOrder("S", price, quantity);
		}

		/// <summary>
		/// Cancels the specified order in TRANSAQ
		/// </summary>
		/// <param name="oid">Order TRANSACTION_ID tag value</param>
		private void CancelOrder(object oid) {
			try {
				lock (sync) core.Commander.CancelOrder((int)oid);
			}
			catch (Exception exc) {
				if (TraderReplyHandler != null)
					TraderReplyHandler(new RejectionReply(-1, exc.Message));
			}
		}

		/// <summary>
		/// Kill an order
		/// </summary>
		/// <param name="oid">Order ID</param>
		/// <remarks>It is the TaldaNix's internal ID specified in OrderUpdateReply or StopOrderReply replies</remarks>
		public void KillOrder(long oid) {
			Monitor.Enter(orders);
			// Lookup is by exchange order number. An order with no number yet is not found.
			Order o = orders.GetByNumber(oid);
			Monitor.Exit(orders);
			if (o == null) throw new ConnectorException("Заявка " + oid.ToString() + " в локальном списке не найдена");
			// Cancellation is sent by the external transaction id on a pool thread.
			ThreadPool.QueueUserWorkItem(new WaitCallback(CancelOrder), o.ExtTId);
		}

		#endregion

		#region IStopOrderTrader Members

		/// <summary>
		/// Sends a stop order to buy
		/// </summary>
		/// <param name="stopPrice">Stop price, in ticks</param>
		/// <param name="price">Price, in ticks</param>
		/// <param name="quantity">Number of lots</param>
		public int SendBuyStopOrder(int stopPrice, int price, int quantity) {
			// The buy stop triggers on a last price rising to stopPrice; the sell stop triggers on
			// a fall.
			return SendCondOrder("B", price, quantity, "LastUp", stopPrice);
		}

		/// <summary>
		/// Sends a stop order to sell
		/// </summary>
		/// <param name="stopPrice">Stop price, in ticks</param>
		/// <param name="price">Price, in ticks</param>
		/// <param name="quantity">Number of lots</param>
		public int SendSellStopOrder(int stopPrice, int price, int quantity) {
			return SendCondOrder("S", price, quantity, "LastDown", stopPrice);
		}

		/// <summary>
		/// Kills stop order
		/// </summary>
		/// <param name="oid">Stop order Id</param>
		public void KillStopOrder(long oid) {
			// oid is the transaction id given in StopOrderReply, so it goes to the commander
			// without a local lookup.
			ThreadPool.QueueUserWorkItem(new WaitCallback(CancelOrder), (int)oid);
		}

		#endregion
	}
}
