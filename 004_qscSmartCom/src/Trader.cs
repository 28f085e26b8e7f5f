/*
 * Order executor for one security and portfolio over SmartCOM. On connect it hooks order, trade
 * and failure events and subscribes the portfolio, sharing that subscription with other Traders
 * through a static per-portfolio reference count. Orders sent here carry a process-wide increasing
 * cookie; server updates are matched to local Order nodes by cookie and translated into
 * acceptance, update, rejection, stop and trade replies raised through TraderReplyHandler. A node
 * is dropped once neither its stop part nor its regular part is active.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using StringUtils = TaldaNix.Shared.StringUtils;
using Password = TaldaNix.Shared.Password;

using SmartCOM3Lib;
using StOrder_Action = SmartCOM3Lib.StOrder_Action;
using StOrder_State = SmartCOM3Lib.StOrder_State;
using StOrder_Type = SmartCOM3Lib.StOrder_Type;
using StOrder_Validity = SmartCOM3Lib.StOrder_Validity;

namespace qsc.SmartCom {
	// Исполнитель
	internal sealed class Trader: TaldaNix.Shared.IConnectionConsumer, ITrader, IStopOrderTrader {
		private const string noConnectionText = "Нет соединения с сервером";

		private readonly ITraderContext context;

		private readonly Security s = Security.Empty;
		private readonly string portfolio = string.Empty;
		private readonly OrderList orders = new OrderList();

		private StServerClass server;
		private bool isActive, isListening, isDisposed;
		/// <summary>
		/// Highest trade number reported so far; AddTrade skips trades at or below it.
		/// </summary>
		private long lastTradeNo;

		/// <summary>
		/// Seeded from UTC seconds modulo 172800 (two days of seconds), so a process starts below
		/// 172800, and Interlocked increments keep cookies increasing across all Traders.
		/// </summary>
		private static int lastCookie = (int)(DateTime.UtcNow.Ticks /
			TimeSpan.TicksPerSecond % 172800);

		// Back-end
		public Trader(ITraderContext context) {
			this.context = context;

			s = context.Security;
			portfolio = context.Account.ToString();
			// A blank account throws EmptyAccountException before the Trader attaches to the
			// connection.
			if(string.IsNullOrWhiteSpace(portfolio))
				throw new EmptyAccountException();

			SmartCom.Attach(this);
		}
		public void Dispose() {
			if(!isDisposed) {
				isDisposed = true;
				SmartCom.Detach(this);
				isActive = false;
			}
		}

		private void StopListen() {
			// isListening lets this instance take and give back its share of the reference count
			// at most once.
			if(!isListening) return;

			try {
				isListening = false;
				int refcount;

				lock(listening) {
					listening.TryGetValue(portfolio, out refcount);

					// The last listener cancels the server subscription; a count of 0 means no
					// entry and nothing is reported; higher counts are decremented.
					switch(refcount) {
					case 1:
						listening.Remove(portfolio);
						server.CancelPortfolio(portfolio);

						break;
					case 0:
						return;
					default:
						listening[portfolio] = refcount - 1;
						break;
					}
				}

				context.PutStatus(StatusType.Disconnected, "Исполнение заявок остановлено");
			}
			catch(Exception exc) { context.PutStatus(StatusType.Error, exc.Message); }
		}

		private void StartListen() {
			if(isListening) return;

			try {
				int refcount;

				lock(listening) {
					listening.TryGetValue(portfolio, out refcount);
					// Only the first trader of a portfolio subscribes it on the server.
					if(refcount == 0) server.ListenPortfolio(portfolio);
					listening[portfolio] = refcount + 1;
				}
				isListening = true;

				context.PutStatus(StatusType.Connected, "Исполнение заявок активировано");
			}
			catch(Exception exc) { context.PutStatus(StatusType.Error, exc.Message); }
		}

		void TaldaNix.Shared.IConnectionConsumer.OnConnected() {
			// A repeated connect is ignored while a server is held; on success the four handlers
			// are added before listening starts.
			if(server != null) return;

			server = SmartCom.Server;
			if(server == null) {
				context.PutStatus(StatusType.Error, "Нет экземпляра SmartCOM"); return;
			}

			server.UpdateOrder += UpdateOrder;
			server.AddTrade += AddTrade;
			server.OrderFailed += OrderFailed;
			server.OrderCancelFailed += OrderCancelFailed;
			StartListen();
		}
		void TaldaNix.Shared.IConnectionConsumer.OnDisconnected(bool cleanup) {
			if(server == null) return;

			// Handlers are removed and the server cleared regardless of the cleanup flag.
			StopListen();
			server.UpdateOrder -= UpdateOrder;
			server.AddTrade -= AddTrade;
			server.OrderFailed -= OrderFailed;
			server.OrderCancelFailed -= OrderCancelFailed;
			server = null;
		}
		void TaldaNix.Shared.IConnectionConsumer.OnError(string text) {
		}

		private void OrderFailed(int cookie, string orderid, string reason) {
			if(TraderReplyHandler != null) TraderReplyHandler(
				new RejectionReply(cookie, reason));
		}
		private void OrderCancelFailed(string orderid) {
			Order order;
			// Cancel failures carry the server order id, so lookup uses Id and the reply names the
			// order by its cookie.
			lock(orders) order = orders.GetByOrderId(StringUtils.ToInt64(orderid));
			if(order == null) return;

			if(TraderReplyHandler != null) TraderReplyHandler(
				new RejectionReply(-1, "Ошибка снятия заявки от T" + order.Cookie));
		}
		private void UpdateOrder(string portfolio, string symbol, StOrder_State state,
			StOrder_Action action, StOrder_Type type, StOrder_Validity validity,
			double price, double amount, double stop, double balance,
			DateTime datetime, string orderid, string orderno, int status_mask, int cookie)
		{
			// Updates are ignored until this Trader has sent an order, and for other portfolios or
			// tickers.
			if(!isActive || portfolio != this.portfolio || symbol != s.Ticker) return;
			if(TraderReplyHandler == null) return;

			Order order;
			lock(orders) {
				order = orders.GetByCookie(cookie);
				if(order == null) {
					// Nodes are created on the first update for a cookie, since sending does not
					// add them; updates with cookie 0 are ignored.
					if(cookie == 0) return;

					order = new Order(cookie);
					orders.AddLast(order);
				}
			}

			// Stop-limit updates drive the stop part of the node; every other type drives the
			// regular part.
			if(type == StOrder_Type.StOrder_Type_StopLimit) ProcessUpdateStopOrder(order,
				state, orderid, orderno);
			else {
				int filled;

				// For sells, the balance is sent as a negative quantity and the filled count is
				// taken as balance minus amount. For example, amount 10 and balance 4 give active
				// -4 and 6 passed as filled... after the sign swap the parameters are passed in
				// (balance, filled) order.
				if(action == StOrder_Action.StOrder_Action_Sell || action == StOrder_Action.StOrder_Action_Short)
				{
					filled = (int)(balance - amount);
					balance = -balance;
				}
				else filled = (int)(amount - balance);

				// A buy with amount 10 and balance 4 passes active 4 and filled 6; a sell with the
				// same values passes -4 and -6.
				ProcessUpdateOrder(order, state, (int)balance, filled, orderid, orderno);
			}

			// A node stays listed until both parts are inactive, so a triggered stop can still be
			// matched to its regular order.
			if(!order.StopIsActive && !order.IsActive) {
				lock(orders) orders.Remove(order);
			}
		}

		private void ProcessUpdateStopOrder(Order order, StOrder_State state,
			string orderid, string orderno)
		{
			// The first stop update records the id that AcceptanceReply returns to the caller.
			if(order.StopId == 0) {
				order.StopId = StringUtils.ToInt64(orderid);
				order.StopIsActive = true;
			}

			switch(state) {
			case StOrder_State.StOrder_State_ContragentReject:
			case StOrder_State.StOrder_State_ContragentCancel:
			case StOrder_State.StOrder_State_SystemReject:
			case StOrder_State.StOrder_State_SystemCancel:
				{
					TraderReplyHandler(new RejectionReply(order.Cookie, state.ToString()));
					order.StopIsActive = false;
					break;
				}
			case StOrder_State.StOrder_State_Pending:
				{
					TraderReplyHandler(new AcceptanceReply(order.Cookie, order.StopId));
					break;
				}
			case StOrder_State.StOrder_State_Expired:
				{
					TraderReplyHandler(new RejectionReply(order.Cookie,
						"Срок действия стоп-заявки истек"));
					order.StopIsActive = false;
					break;
				}
			case StOrder_State.StOrder_State_Cancel:
				{
					TraderReplyHandler(new StopOrderReply(order.Cookie, order.StopId, 0, 0));
					order.StopIsActive = false;
					break;
				}
			case StOrder_State.StOrder_State_Filled:	// Переведена в обычную заявку
				{
					// The stop is closed here only if the resulting order number is known;
					// otherwise ProcessUpdateOrder sends the same StopOrderReply when the number
					// arrives.
					if(order.No != 0) {
						TraderReplyHandler(new StopOrderReply(order.Cookie, order.StopId,
							0, order.No));
						order.StopIsActive = false;
					}

					break;
				}
			}
		}
		private void ProcessUpdateOrder(Order order, StOrder_State state,
			int active, int filled, string orderid, string orderno)
		{
			// The first regular update records the server order id that KillOrder cancels by.
			if(order.Id == 0) {
				order.Id = StringUtils.ToInt64(orderid);
				order.IsActive = true;
			}

			if(order.No == 0) {
				order.No = StringUtils.ToInt64(orderno);
				// When the exchange number first appears for an order that began as a stop, the
				// stop is reported as triggered into order No.
				if(order.No != 0 && order.StopId != 0) {
					TraderReplyHandler(new StopOrderReply(order.Cookie, order.StopId,
						0, order.No));
					order.StopIsActive = false;
				}
			}

			switch(state) {
			case StOrder_State.StOrder_State_ContragentReject:
			case StOrder_State.StOrder_State_Expired:
			case StOrder_State.StOrder_State_ContragentCancel:
			case StOrder_State.StOrder_State_SystemReject:
			case StOrder_State.StOrder_State_SystemCancel:
				{
					// Any filled quantity is reported before the rejection.
					if(filled != 0) TraderReplyHandler(
						new OrderUpdateReply(order.Cookie, order.No, 0, filled, false));
					if(state == StOrder_State.StOrder_State_Expired)
						TraderReplyHandler(new RejectionReply(order.Cookie,
							"Срок действия заявки истек"));
					else
						TraderReplyHandler(new RejectionReply(order.Cookie, state.ToString()));

					order.IsActive = false;
					break;
				}
			case StOrder_State.StOrder_State_Submited:
			case StOrder_State.StOrder_State_Open:
			case StOrder_State.StOrder_State_Partial:
				{
					TraderReplyHandler(new OrderUpdateReply(order.Cookie, order.No,
						active, filled, false));
					break;
				}
			// Cancel and Filled close the order with zero remaining.
			case StOrder_State.StOrder_State_Cancel:
			case StOrder_State.StOrder_State_Filled:
				{
					TraderReplyHandler(new OrderUpdateReply(order.Cookie, order.No,
						0, filled, false));
					order.IsActive = false;
					break;
				}
			}
		}
		private void AddTrade(string portfolio, string symbol, string orderno,
			double price, double amount, DateTime datetime, string tradeno)
		{
			// Trade numbers must increase; repeats and older trades are dropped. lastTradeNo
			// advances even while inactive, so trades before the first order are never reported
			// later.
			long itradeno = StringUtils.ToInt64(tradeno);
			if(itradeno <= lastTradeNo || portfolio != this.portfolio || symbol != s.Ticker)
				return;

			lastTradeNo = itradeno;

			if(isActive && TraderReplyHandler != null) TraderReplyHandler(
				new OwnTradeReply(OwnTradeSource.Behind,
					datetime, itradeno, StringUtils.ToInt64(orderno),
					s.GetTicks(price), (int)amount));
		}

		// ITrader

		private int SendOrder(StOrder_Action action, int price, int quantity) {
			// Sending marks the Trader active so updates start being processed; the returned
			// cookie is the key later updates carry.
			if(server == null) throw new ConnectorException(noConnectionText);

			isActive = true;
			int cookie = Interlocked.Increment(ref lastCookie);

			server.PlaceOrder(portfolio, s.Ticker, action,
				StOrder_Type.StOrder_Type_Limit, StOrder_Validity.StOrder_Validity_Day,
				s.GetPrice(price), quantity, 0.0, cookie);

			return cookie;
		}
		public int SendBuyOrder(int price, int quantity) {
			return SendOrder(StOrder_Action.StOrder_Action_Buy, price, quantity);
		}
		public int SendSellOrder(int price, int quantity) {
			return SendOrder(StOrder_Action.StOrder_Action_Sell, price, quantity);
		}
		/// <summary>
		/// Looks up by exchange number No and cancels by server id Id; an order not yet known
		/// locally throws.
		/// </summary>
		public void KillOrder(long oid) {
			if(server == null) throw new ConnectorException(noConnectionText);

			Order order;
			lock(orders) order = orders.GetByOrderNo(oid);
			if(order == null) throw new ConnectorException("Заявка " + oid +
				" в локальном списке не найдена");

			server.CancelOrder(portfolio, s.Ticker, order.Id.ToString());
		}

		// IStopOrderTrader

		private int SendStopOrder(StOrder_Action action, int stopPrice, int price, int quantity) {
			if(server == null) throw new ConnectorException(noConnectionText);

			isActive = true;
			int cookie = Interlocked.Increment(ref lastCookie);

			server.PlaceOrder(portfolio, s.Ticker, action,
				StOrder_Type.StOrder_Type_StopLimit, StOrder_Validity.StOrder_Validity_Day,
				s.GetPrice(price), quantity, s.GetPrice(stopPrice), cookie);

			return cookie;
		}
		public int SendBuyStopOrder(int stopPrice, int price, int quantity) {
			return SendStopOrder(StOrder_Action.StOrder_Action_Buy, stopPrice, price, quantity);
		}
		public int SendSellStopOrder(int stopPrice, int price, int quantity) {
			return SendStopOrder(StOrder_Action.StOrder_Action_Sell, stopPrice, price, quantity);
		}
		/// <summary>
		/// The id goes to the server unchanged, with no local lookup.
		/// </summary>
		public void KillStopOrder(long oid) {
			if(server == null) throw new ConnectorException(noConnectionText);

			server.CancelOrder(portfolio, s.Ticker, oid.ToString());
		}

		// Implementation
		private static readonly Dictionary<string, int> listening =
			new Dictionary<string, int>();

		public event TraderReplyHandler TraderReplyHandler;
	}
	/// <summary>
	/// Local record for one cookie: StopId and StopIsActive track the stop-limit part, Id, No and
	/// IsActive the regular order.
	/// </summary>
	internal sealed class Order: TaldaNix.Lists.TwoWayNode<Order> {
		public readonly int Cookie;
		public long StopId, Id, No;

		public bool StopIsActive;
		public bool IsActive;
		
		// Implementation
		public Order(int cookie) { Cookie = cookie; }
	}

	/// <summary>
	/// Linear lookups over the list, each returning the first match or null; callers hold
	/// lock(orders).
	/// </summary>
	internal sealed class OrderList: TaldaNix.Lists.TwoWayNode<Order>.List {
		public Order GetByCookie(int cookie) {
			for(Order node = First; node != null; node = node.Next)
				if(node.Cookie == cookie) return node;
			
			return null;
		}
		public Order GetByOrderId(long orderId) {
			for(Order node = First; node != null; node = node.Next)
				if(node.Id == orderId) return node;
			
			return null;
		}
		public Order GetByOrderNo(long orderNo) {
			for(Order node = First; node != null; node = node.Next)
				if(node.No == orderNo) return node;
			
			return null;
		}
	}
}
