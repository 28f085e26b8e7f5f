// Stand-in for the SmartCOM COM library (namespace SmartCOM3Lib): the client object StServerClass with
// its events and the StOrder_* enums, only the members qsc.SmartCom calls, written from those calls.
// It talks to an in-process server (StServerHost, fed by the tests) found by the address and port
// given to connect. As with the library, every event comes later, from the object's own thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace SmartCOM3Lib
{
	public enum StOrder_Action
	{
		StOrder_Action_Buy = 1,
		StOrder_Action_Sell,
		StOrder_Action_Short,
		StOrder_Action_Cover
	}

	public enum StOrder_Type
	{
		StOrder_Type_Limit = 1,
		StOrder_Type_StopLimit
	}

	public enum StOrder_Validity
	{
		StOrder_Validity_Day = 1
	}

	public enum StOrder_State
	{
		StOrder_State_ContragentReject = 1,
		StOrder_State_Submited,
		StOrder_State_Pending,
		StOrder_State_Open,
		StOrder_State_Expired,
		StOrder_State_Cancel,
		StOrder_State_Filled,
		StOrder_State_Partial,
		StOrder_State_ContragentCancel,
		StOrder_State_SystemReject,
		StOrder_State_SystemCancel
	}

	public enum StPortfolioStatus
	{
		StPortfolioStatus_Broker = 1
	}

	public delegate void ConnectedHandler();
	public delegate void DisconnectedHandler(string reason);
	public delegate void UpdateBidAskHandler(string symbol, int row, int nrows,
		double bid, double bidsize, double ask, double asksize);
	public delegate void AddTickHandler(string symbol, DateTime datetime, double price,
		double volume, string tradeno, StOrder_Action action);
	public delegate void UpdateQuoteHandler(string symbol, DateTime datetime, double open,
		double high, double low, double close, double last, double volume, double size,
		double bid, double ask, double bidsize, double asksize, double open_int,
		double go_buy, double go_sell, double go_base, double go_base_backed,
		double high_limit, double low_limit, int trading_status, double volat, double theor_price);
	public delegate void AddSymbolHandler(int row, int nrows, string symbol, string short_name,
		string long_name, string type, int decimals, int lot_size, double punkt, double step,
		string sec_ext_id, string sec_exch_name, DateTime expiry_date, double days_before_expiry,
		double strike);
	public delegate void AddPortfolioHandler(int row, int nrows, string portfolioName,
		string portfolioExch, StPortfolioStatus portfolioStatus);
	public delegate void UpdateOrderHandler(string portfolio, string symbol, StOrder_State state,
		StOrder_Action action, StOrder_Type type, StOrder_Validity validity, double price,
		double amount, double stop, double balance, DateTime datetime, string orderid,
		string orderno, int status_mask, int cookie);
	public delegate void AddTradeHandler(string portfolio, string symbol, string orderno,
		double price, double amount, DateTime datetime, string tradeno);
	public delegate void OrderFailedHandler(int cookie, string orderid, string reason);
	public delegate void OrderCancelFailedHandler(string orderid);

	/// <summary>Client object of a SmartCOM server: requests go to the server, its answers come back
	/// as events raised on this object's own thread.</summary>
	public class StServerClass
	{
		readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
		StServerHost host;

		internal readonly HashSet<string> BidAsks = new HashSet<string>(),
			Ticks = new HashSet<string>(), Quotes = new HashSet<string>(),
			Portfolios = new HashSet<string>();

		public event ConnectedHandler Connected;
		public event DisconnectedHandler Disconnected;
		public event UpdateBidAskHandler UpdateBidAsk;
		public event AddTickHandler AddTick;
		public event UpdateQuoteHandler UpdateQuote;
		public event AddSymbolHandler AddSymbol;
		public event AddPortfolioHandler AddPortfolio;
		public event UpdateOrderHandler UpdateOrder;
		public event AddTradeHandler AddTrade;
		public event OrderFailedHandler OrderFailed;
		public event OrderCancelFailedHandler OrderCancelFailed;

		public StServerClass()
		{
			var t = new Thread(() => { foreach(var e in events.GetConsumingEnumerable()) e(); });
			t.IsBackground = true;
			t.Name = "SmartCOM events";
			t.Start();
		}

		#region Connection

		/// <summary>Connects to the server at ip:port; Connected or Disconnected(reason) tells the outcome.</summary>
		public void connect(string ip, ushort port, string login, string password)
		{
			Post(() => {
				if(host != null) return;
				var h = StServerHost.Find(ip, port);
				string error = h == null ? "Server " + ip + ":" + port + " is unreachable"
					: h.Login(this, login, password);
				if(error != null) { var d = Disconnected; if(d != null) d(error); return; }
				host = h;
				var c = Connected; if(c != null) c();
			});
		}

		public void disconnect()
		{
			Post(() => Drop(null));
		}

		/// <summary>Called on this object's thread when the link ends (disconnect or the server going away).</summary>
		internal void Drop(string reason)
		{
			var h = host;
			if(h == null) return;
			host = null;
			h.Logout(this);
			lock(BidAsks) { BidAsks.Clear(); Ticks.Clear(); Quotes.Clear(); Portfolios.Clear(); }
			var d = Disconnected; if(d != null) d(reason ?? string.Empty);
		}

		#endregion

		#region Subscriptions and lists

		public void ListenBidAsks(string symbol) { Listen(BidAsks, symbol, true); }
		public void CancelBidAsks(string symbol) { Listen(BidAsks, symbol, false); }
		public void ListenTicks(string symbol) { Listen(Ticks, symbol, true); }
		public void CancelTicks(string symbol) { Listen(Ticks, symbol, false); }
		public void ListenQuotes(string symbol) { Listen(Quotes, symbol, true); }
		public void CancelQuotes(string symbol) { Listen(Quotes, symbol, false); }
		public void ListenPortfolio(string portfolio) { Listen(Portfolios, portfolio, true); }
		public void CancelPortfolio(string portfolio) { Listen(Portfolios, portfolio, false); }

		void Listen(HashSet<string> set, string name, bool on)
		{
			// Cancelling needs no link: without one nothing is sent anyway.
			var h = on ? Host() : null;
			lock(BidAsks) { if(on) set.Add(name); else set.Remove(name); }
			// What the server holds now comes first: the book and the quote of the symbol.
			if(on && set == BidAsks) h.SendBook(this, name);
			else if(on && set == Quotes) h.SendQuote(this, name);
		}

		internal bool Listens(HashSet<string> set, string name)
		{
			lock(BidAsks) return set.Contains(name);
		}

		public void GetSymbols() { Host().SendSymbols(this); }

		// The name is the library's, as the connector calls it.
		public void GetPrortfolioList() { Host().SendPortfolios(this); }

		#endregion

		#region Orders

		public void PlaceOrder(string portfolio, string symbol, StOrder_Action action,
			StOrder_Type type, StOrder_Validity validity, double price, double amount,
			double stop, int cookie)
		{
			Host().PlaceOrder(this, portfolio, symbol, action, type, validity, price, amount,
				stop, cookie);
		}

		public void CancelOrder(string portfolio, string symbol, string orderid)
		{
			Host().CancelOrder(this, portfolio, symbol, orderid);
		}

		#endregion

		StServerHost Host()
		{
			var h = host;
			if(h == null) throw new InvalidOperationException("Not connected");
			return h;
		}

		internal void Post(Action a)
		{
			events.Add(a);
		}

		#region Raising events (on this object's thread)

		internal void RaiseBidAsk(string symbol, int row, int nrows, double bid, double bidsize,
			double ask, double asksize)
		{
			Post(() => { var h = UpdateBidAsk; if(h != null) h(symbol, row, nrows, bid, bidsize, ask, asksize); });
		}

		internal void RaiseTick(string symbol, DateTime datetime, double price, double volume,
			long tradeno, StOrder_Action action)
		{
			Post(() => { var h = AddTick; if(h != null) h(symbol, datetime, price, volume, tradeno.ToString(), action); });
		}

		internal void RaiseQuote(string symbol, DateTime datetime, double open, double high,
			double low, double last, double volume, double size, double bid, double ask,
			double bidsize, double asksize, double open_int, double high_limit, double low_limit)
		{
			// Close, the four go_* guarantee values, trading_status, volat and theor_price always
			// arrive as 0 from this stub, while the library passes the values the server sends.
			Post(() => { var h = UpdateQuote; if(h != null) h(symbol, datetime, open, high, low, 0,
				last, volume, size, bid, ask, bidsize, asksize, open_int, 0, 0, 0, 0,
				high_limit, low_limit, 0, 0, 0); });
		}

		internal void RaiseSymbol(int row, int nrows, StServerHost.Symbol s)
		{
			// This stub sets punkt to the step, always leaves sec_ext_id empty and sets strike to
			// 0, whereas the library fills each from the server's symbol data.
			Post(() => { var h = AddSymbol; if(h != null) h(row, nrows, s.Name, s.ShortName,
				s.LongName, s.Type, s.Decimals, s.LotSize, s.Step, s.Step, string.Empty,
				s.Exchange, s.Expiry ?? DateTime.MinValue,
				s.Expiry.HasValue ? Math.Floor((s.Expiry.Value - DateTime.Today).TotalDays) : -1, 0); });
		}

		internal void RaisePortfolio(int row, int nrows, string name, string exch,
			StPortfolioStatus status)
		{
			Post(() => { var h = AddPortfolio; if(h != null) h(row, nrows, name, exch, status); });
		}

		internal void RaiseOrder(StServerHost.Order o, StOrder_State state, DateTime datetime)
		{
			double balance = o.Balance;
			// The status_mask argument is always 0 in this stub; the library passes the mask the
			// server reports for the order.
			Post(() => { var h = UpdateOrder; if(h != null) h(o.Portfolio, o.Symbol, state,
				o.Action, o.Type, o.Validity, o.Price, o.Amount, o.Stop, balance, datetime,
				o.Id.ToString(), o.No == 0 ? string.Empty : o.No.ToString(), 0, o.Cookie); });
		}

		internal void RaiseTrade(StServerHost.Order o, double price, double amount,
			DateTime datetime, long tradeno)
		{
			Post(() => { var h = AddTrade; if(h != null) h(o.Portfolio, o.Symbol, o.No.ToString(),
				price, amount, datetime, tradeno.ToString()); });
		}

		internal void RaiseOrderFailed(int cookie, string orderid, string reason)
		{
			Post(() => { var h = OrderFailed; if(h != null) h(cookie, orderid, reason); });
		}

		internal void RaiseOrderCancelFailed(string orderid)
		{
			Post(() => { var h = OrderCancelFailed; if(h != null) h(orderid); });
		}

		#endregion
	}
}
