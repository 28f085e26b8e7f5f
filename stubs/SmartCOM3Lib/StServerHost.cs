// Stand-in for a SmartCOM server, the side StServerClass (the stand-in client library) talks to,
// running in the test's process and registered under its address and port. Written from what
// qsc.SmartCom asks and handles: it checks the login, keeps the symbols, portfolios, books, ticks and
// quote data a test feeds it, sends them to the clients that listen, and keeps the orders it accepted:
// limit orders rest until cancelled or filled by a fed tick that crosses them, stop-limit orders wait
// until a fed tick reaches the stop price and then become limit orders. Every event is computed from
// what it was fed or sent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartCOM3Lib
{
	public sealed class StServerHost : IDisposable
	{
		static readonly Dictionary<string, StServerHost> hosts = new Dictionary<string, StServerHost>();

		internal static StServerHost Find(string address, ushort port)
		{
			lock(hosts) {
				StServerHost h;
				return hosts.TryGetValue(address + ":" + port, out h) ? h : null;
			}
		}

		public sealed class Symbol
		{
			public string Name, ShortName, LongName, Type, Exchange;
			public int Decimals, LotSize;
			public double Step;
			public DateTime? Expiry;
			// Book, best first on each side: (price, size).
			internal (double Price, double Size)[] Asks = new (double, double)[0], Bids = new (double, double)[0];
			// Session data from the fed ticks and what SetInfo gave.
			internal double Open, High, Low, Last, Volume, Size, OpenInt, HighLimit, LowLimit;
			internal DateTime Time;
		}

		/// <summary>An order or stop-limit order the server accepted.</summary>
		public sealed class Order
		{
			public long Id, No;
			public int Cookie;
			public string Portfolio, Symbol;
			public StOrder_Action Action;
			public StOrder_Type Type;
			public StOrder_Validity Validity;
			public double Price, Amount, Stop, Balance;
			public bool Active;
			/// <summary>For a stop-limit order that was triggered: the limit order it became.</summary>
			public Order Limit;

			internal bool Buy { get { return Action == StOrder_Action.StOrder_Action_Buy || Action == StOrder_Action.StOrder_Action_Cover; } }
		}

		readonly string key, login, password;
		readonly List<StServerClass> clients = new List<StServerClass>();
		readonly Dictionary<string, Symbol> symbols = new Dictionary<string, Symbol>();
		readonly List<(string Name, string Exchange, StPortfolioStatus Status)> portfolios =
			new List<(string, string, StPortfolioStatus)>();
		readonly List<Order> orders = new List<Order>();
		long lastId, lastNo, lastTradeNo;

		/// <summary>A server at address:port that lets in the given login and password.</summary>
		public StServerHost(string address, ushort port, string login, string password)
		{
			key = address + ":" + port;
			this.login = login;
			this.password = password;
			lock(hosts) hosts.Add(key, this);
		}

		/// <summary>The server goes away: its clients are disconnected.</summary>
		public void Dispose()
		{
			lock(hosts) if(hosts.TryGetValue(key, out var h) && h == this) hosts.Remove(key);
			StServerClass[] cs;
			lock(clients) cs = clients.ToArray();
			foreach(var c in cs) c.Post(() => c.Drop("Server stopped"));
		}

		internal string Login(StServerClass client, string login, string password)
		{
			if(login != this.login || password != this.password) return "Bad user name or password";
			lock(clients) clients.Add(client);
			return null;
		}

		internal void Logout(StServerClass client)
		{
			lock(clients) clients.Remove(client);
		}

		StServerClass[] Clients()
		{
			lock(clients) return clients.ToArray();
		}

		/// <summary>Orders accepted so far (stop-limit orders and the limit orders they became too).</summary>
		public Order[] Orders
		{
			get { lock(orders) return orders.ToArray(); }
		}

		#region Feeding

		public void AddSymbol(string name, string shortName, string longName, string type,
			string exchange, int decimals, double step, int lotSize, DateTime? expiry = null)
		{
			lock(symbols) symbols[name] = new Symbol { Name = name, ShortName = shortName,
				LongName = longName, Type = type, Exchange = exchange, Decimals = decimals,
				Step = step, LotSize = lotSize, Expiry = expiry };
		}

		public void AddPortfolio(string name, string exchange,
			StPortfolioStatus status = StPortfolioStatus.StPortfolioStatus_Broker)
		{
			lock(portfolios) portfolios.Add((name, exchange, status));
		}

		Symbol Get(string name)
		{
			lock(symbols) {
				Symbol s;
				if(!symbols.TryGetValue(name, out s))
					throw new ArgumentException("Unknown symbol " + name);
				return s;
			}
		}

		/// <summary>The book of a symbol: each side best first, (price, size).</summary>
		public void SetBook(string symbol, (double Price, double Size)[] asks,
			(double Price, double Size)[] bids)
		{
			var s = Get(symbol);
			lock(s) { s.Asks = asks; s.Bids = bids; }
			foreach(var c in Clients()) {
				if(c.Listens(c.BidAsks, symbol)) SendBook(c, symbol);
				if(c.Listens(c.Quotes, symbol)) SendQuote(c, symbol);
			}
		}

		/// <summary>Open interest and price limits of a symbol.</summary>
		public void SetInfo(string symbol, double openInt, double highLimit, double lowLimit)
		{
			var s = Get(symbol);
			lock(s) { s.OpenInt = openInt; s.HighLimit = highLimit; s.LowLimit = lowLimit; }
			foreach(var c in Clients())
				if(c.Listens(c.Quotes, symbol)) SendQuote(c, symbol);
		}

		/// <summary>A tick (exchange deal) of a symbol: sent to its listeners, fills the resting
		/// orders it crosses and triggers the stop orders it reaches. Returns its trade number.</summary>
		public long AddTick(string symbol, DateTime time, double price, double volume,
			StOrder_Action action)
		{
			var s = Get(symbol);
			long tradeno;
			lock(orders) tradeno = ++lastTradeNo;
			lock(s) {
				if(s.Volume == 0) s.Open = s.High = s.Low = price;
				s.High = Math.Max(s.High, price);
				s.Low = Math.Min(s.Low, price);
				s.Last = price;
				s.Size = volume;
				s.Volume += volume;
				s.Time = time;
			}
			foreach(var c in Clients()) {
				if(c.Listens(c.Ticks, symbol)) c.RaiseTick(symbol, time, price, volume, tradeno, action);
				if(c.Listens(c.Quotes, symbol)) SendQuote(c, symbol);
			}
			Match(symbol, time, price, volume);
			return tradeno;
		}

		#endregion

		#region Sending

		internal void SendBook(StServerClass c, string symbol)
		{
			Symbol s;
			lock(symbols) if(!symbols.TryGetValue(symbol, out s)) return;
			(double Price, double Size)[] asks, bids;
			lock(s) { asks = s.Asks; bids = s.Bids; }
			// Row i holds the i-th level of both sides; the shorter side is padded with zeros.
			int n = Math.Max(asks.Length, bids.Length);
			if(n == 0) c.RaiseBidAsk(symbol, 0, 0, 0, 0, 0, 0);
			for(int i = 0; i < n; i++) {
				var a = i < asks.Length ? asks[i] : (0, 0);
				var b = i < bids.Length ? bids[i] : (0, 0);
				c.RaiseBidAsk(symbol, i, n, b.Price, b.Size, a.Price, a.Size);
			}
		}

		internal void SendQuote(StServerClass c, string symbol)
		{
			Symbol s;
			lock(symbols) if(!symbols.TryGetValue(symbol, out s)) return;
			lock(s) {
				// Best prices and the sizes standing on each side of the book.
				double bid = s.Bids.Length > 0 ? s.Bids[0].Price : 0, ask = s.Asks.Length > 0 ? s.Asks[0].Price : 0;
				c.RaiseQuote(symbol, s.Time, s.Open, s.High, s.Low, s.Last, s.Volume, s.Size,
					bid, ask, s.Bids.Sum(q => q.Size), s.Asks.Sum(q => q.Size), s.OpenInt,
					s.HighLimit, s.LowLimit);
			}
		}

		internal void SendSymbols(StServerClass c)
		{
			Symbol[] all;
			lock(symbols) all = symbols.Values.ToArray();
			for(int i = 0; i < all.Length; i++) c.RaiseSymbol(i, all.Length, all[i]);
		}

		internal void SendPortfolios(StServerClass c)
		{
			(string Name, string Exchange, StPortfolioStatus Status)[] all;
			lock(portfolios) all = portfolios.ToArray();
			for(int i = 0; i < all.Length; i++)
				c.RaisePortfolio(i, all.Length, all[i].Name, all[i].Exchange, all[i].Status);
		}

		/// <summary>Order updates go to the clients that listen to the order's portfolio.</summary>
		void SendOrder(Order o, StOrder_State state, DateTime time)
		{
			foreach(var c in Clients())
				if(c.Listens(c.Portfolios, o.Portfolio)) c.RaiseOrder(o, state, time);
		}

		#endregion

		#region Orders

		internal void PlaceOrder(StServerClass c, string portfolio, string symbol,
			StOrder_Action action, StOrder_Type type, StOrder_Validity validity, double price,
			double amount, double stop, int cookie)
		{
			string error = null;
			lock(portfolios) if(!portfolios.Any(p => p.Name == portfolio)) error = "Unknown portfolio " + portfolio;
			lock(symbols) if(error == null && !symbols.ContainsKey(symbol)) error = "Unknown symbol " + symbol;
			if(error == null && (amount <= 0 || price <= 0 || type == StOrder_Type.StOrder_Type_StopLimit && stop <= 0))
				error = "Invalid price or amount";
			if(error != null) { c.RaiseOrderFailed(cookie, string.Empty, error); return; }

			var o = new Order { Cookie = cookie, Portfolio = portfolio, Symbol = symbol,
				Action = action, Type = type, Validity = validity, Price = price, Amount = amount,
				Stop = stop, Balance = amount, Active = true };
			lock(orders) {
				o.Id = ++lastId;
				// A limit order gets its exchange number at once; a stop-limit order has none.
				if(type == StOrder_Type.StOrder_Type_Limit) o.No = ++lastNo;
				orders.Add(o);
				SendOrder(o, type == StOrder_Type.StOrder_Type_Limit ? StOrder_State.StOrder_State_Open
					: StOrder_State.StOrder_State_Pending, DateTime.Now);
			}
		}

		internal void CancelOrder(StServerClass c, string portfolio, string symbol, string orderid)
		{
			lock(orders) {
				var o = orders.FirstOrDefault(x => x.Active && x.Id.ToString() == orderid &&
					x.Portfolio == portfolio && x.Symbol == symbol);
				if(o == null) { c.RaiseOrderCancelFailed(orderid); return; }
				o.Active = false;
				SendOrder(o, StOrder_State.StOrder_State_Cancel, DateTime.Now);
			}
		}

		/// <summary>A tick at price fills the resting orders it crosses, up to its volume, in the order
		/// they came; then the stop orders it reaches become limit orders.</summary>
		void Match(string symbol, DateTime time, double price, double volume)
		{
			lock(orders) {
				foreach(var o in orders.ToArray()) {
					if(!o.Active || o.Symbol != symbol) continue;
					if(o.Type == StOrder_Type.StOrder_Type_Limit) {
						if(volume <= 0 || (o.Buy ? price > o.Price : price < o.Price)) continue;
						double q = Math.Min(o.Balance, volume);
						volume -= q;
						o.Balance -= q;
						o.Active = o.Balance > 0;
						SendOrder(o, o.Active ? StOrder_State.StOrder_State_Partial
							: StOrder_State.StOrder_State_Filled, time);
						long tradeno = ++lastTradeNo;
						foreach(var c in Clients())
							if(c.Listens(c.Portfolios, o.Portfolio))
								c.RaiseTrade(o, price, o.Buy ? q : -q, time, tradeno);
					}
					else if(o.Buy ? price >= o.Stop : price <= o.Stop) {
						o.Active = false;
						SendOrder(o, StOrder_State.StOrder_State_Filled, time);
						o.Limit = new Order { Id = ++lastId, No = ++lastNo, Cookie = o.Cookie,
							Portfolio = o.Portfolio, Symbol = o.Symbol, Action = o.Action,
							Type = StOrder_Type.StOrder_Type_Limit, Validity = o.Validity,
							Price = o.Price, Amount = o.Amount, Balance = o.Amount, Active = true };
						orders.Add(o.Limit);
						SendOrder(o.Limit, StOrder_State.StOrder_State_Open, time);
					}
				}
			}
		}

		#endregion
	}
}
