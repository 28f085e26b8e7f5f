// A stand-in for a Rithmic system behind the R|API engine (this stand-in's REngine), in the test's
// process: its domain server at an address and the connection points it serves (admin, market data,
// trading system, history). A test gives it users and their accounts, trade routes, instruments, and
// feeds it books, quotes and trades; it answers the engines' logins and requests from that, and keeps
// the orders the engines send: accepted, cancelled, filled by a fed trade that crosses them, stop
// orders turned into limit orders by a fed trade that reaches their trigger price. Each instrument is
// its own underlying.
using System;
using System.Collections.Generic;
using System.Linq;
using com.omnesys.omne.om;

namespace com.omnesys.rapi
{
    public sealed class RServer : IDisposable
    {
        static readonly Dictionary<string, RServer> running = new Dictionary<string, RServer>();
        static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        sealed class Instrument
        {
            public string Symbol, Exchange, Description;
            public double[] Incrs;
            public readonly SortedDictionary<double, int> Asks = new SortedDictionary<double, int>();
            public readonly SortedDictionary<double, int> Bids = new SortedDictionary<double, int>();
            public readonly List<TradeInfo> Trades = new List<TradeInfo>();
        }

        sealed class Order
        {
            public REngine Sender;
            public AccountInfo Account;
            public string Symbol, Exchange, BuySell, Tag, UserMsg, Type, Status;
            public double Price, Trigger;
            public int Qty, Filled;
            public long Num;
        }

        readonly object sync = new object();
        readonly string address;
        readonly string[] points = new string[Enum.GetValues(typeof(ConnectionId)).Length];
        readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        readonly Dictionary<string, List<AccountInfo>> accounts = new Dictionary<string, List<AccountInfo>>();
        readonly List<TradeRouteInfo> routes = new List<TradeRouteInfo>();
        readonly List<Instrument> instruments = new List<Instrument>();
        readonly List<Order> orders = new List<Order>();
        readonly List<REngine> engines = new List<REngine>();
        long lastOrderNum;

        /// <summary>Starts listening at address (one system per address) with these connection points.</summary>
        public RServer(string address, string admCnnctPt, string mdCnnctPt, string tsCnnctPt, string ihCnnctPt)
        {
            this.address = address;
            points[(int)ConnectionId.Admin] = admCnnctPt;
            points[(int)ConnectionId.MarketData] = mdCnnctPt;
            points[(int)ConnectionId.TradingSystem] = tsCnnctPt;
            points[(int)ConnectionId.History] = ihCnnctPt;
            lock (running) running.Add(address, this);
        }

        public void Dispose()
        {
            lock (running) running.Remove(address);
        }

        internal static RServer Find(string address)
        {
            RServer s;
            lock (running) running.TryGetValue(address ?? string.Empty, out s);
            return s;
        }

        internal static string Key(string exchange, string symbol) { return exchange + "\n" + symbol; }

        #region What a test gives and feeds
        public void AddUser(string user, string password, params AccountInfo[] userAccounts)
        {
            lock (sync)
            {
                passwords[user] = password;
                accounts[user] = userAccounts.ToList();
            }
        }

        public void AddRoute(string fcmId, string ibId, string exchange, string route)
        {
            lock (sync) routes.Add(new TradeRouteInfo { FcmId = fcmId, IbId = ibId, Exchange = exchange, TradeRoute = route });
        }

        /// <summary>More than one price increment: the step depends on the price.</summary>
        public void AddInstrument(string symbol, string exchange, string description, params double[] priceIncrs)
        {
            lock (sync) instruments.Add(new Instrument { Symbol = symbol, Exchange = exchange, Description = description, Incrs = priceIncrs });
        }

        /// <summary>Replaces the book; subscribers to quotes get it whole.</summary>
        public void SetBook(string symbol, string exchange, (double Price, int Size)[] asks, (double Price, int Size)[] bids)
        {
            lock (sync)
            {
                Instrument ins = Need(exchange, symbol);
                ins.Asks.Clear();
                ins.Bids.Clear();
                foreach (var a in asks) ins.Asks[a.Price] = a.Size;
                foreach (var b in bids) ins.Bids[b.Price] = b.Size;
                OrderBookInfo book = Book(ins);
                ToSubscribers(ins, SubscriptionFlags.Quotes, c => c.LimitOrderBook(book));
            }
        }

        /// <summary>Changes levels of the book (size 0 removes one); subscribers get each as an ask or bid
        /// update, several as one batch (Begin ... End).</summary>
        public void PutQuotes(string symbol, string exchange, (double Price, int Size)[] asks, (double Price, int Size)[] bids)
        {
            lock (sync)
            {
                Instrument ins = Need(exchange, symbol);
                int n = asks.Length + bids.Length, i = 0;
                foreach (var a in asks)
                {
                    Level(ins.Asks, a.Price, a.Size);
                    AskInfo info = Quote(new AskInfo(), ins, a.Price, a.Size, i++, n);
                    ToSubscribers(ins, SubscriptionFlags.Quotes, c => c.AskQuote(info));
                }
                foreach (var b in bids)
                {
                    Level(ins.Bids, b.Price, b.Size);
                    BidInfo info = Quote(new BidInfo(), ins, b.Price, b.Size, i++, n);
                    ToSubscribers(ins, SubscriptionFlags.Quotes, c => c.BidQuote(info));
                }
            }
        }

        /// <summary>A trade (time in UTC; aggressor "B", "S" or ""): printed to subscribers, kept for replays,
        /// then it fills the resting orders it crosses (its size in their order) and triggers stop orders.</summary>
        public void AddTrade(string symbol, string exchange, DateTime time, double price, int size, string aggressorSide)
        {
            lock (sync)
            {
                Instrument ins = Need(exchange, symbol);
                long ticks = (time.ToUniversalTime() - epoch).Ticks;
                TradeInfo trade = new TradeInfo
                {
                    Symbol = symbol, Exchange = exchange, Price = price, Size = size, AggressorSide = aggressorSide,
                    Ssboe = (int)(ticks / TimeSpan.TicksPerSecond), Usecs = (int)(ticks % TimeSpan.TicksPerSecond / 10),
                    CallbackType = CallbackType.Normal
                };
                ins.Trades.Add(trade);
                ToSubscribers(ins, SubscriptionFlags.Prints, c => c.TradePrint(trade));
                Match(trade);
            }
        }
        #endregion

        #region Helpers
        Instrument Get(string exchange, string symbol)
        {
            return instruments.Find(i => i.Symbol == symbol && i.Exchange == exchange);
        }

        Instrument Need(string exchange, string symbol)
        {
            Instrument ins = Get(exchange, symbol);
            if (ins == null) throw new ArgumentException("no instrument " + symbol + "." + exchange);
            return ins;
        }

        string User(REngine e, ConnectionId id)
        {
            string user = e.Users[(int)id];
            if (user == null) throw new OmneException(OMErrors.NOT_LOGGED_IN, id.ToString());
            return user;
        }

        static void Level(SortedDictionary<double, int> side, double price, int size)
        {
            if (size > 0) side[price] = size;
            else side.Remove(price);
        }

        static T Quote<T>(T q, Instrument ins, double price, int size, int i, int n) where T : QuoteInfo
        {
            q.Symbol = ins.Symbol;
            q.Exchange = ins.Exchange;
            q.Price = price;
            q.Size = size;
            q.UpdateType = n == 1 ? UpdateType.Solo : i == 0 ? UpdateType.Begin : i == n - 1 ? UpdateType.End : UpdateType.Middle;
            return q;
        }

        static OrderBookInfo Book(Instrument ins)
        {
            return new OrderBookInfo
            {
                Symbol = ins.Symbol, Exchange = ins.Exchange,
                Asks = ins.Asks.Select(a => Quote(new AskInfo(), ins, a.Key, a.Value, 0, 1)).ToList(),
                Bids = ins.Bids.Select(b => Quote(new BidInfo(), ins, b.Key, b.Value, 0, 1)).ToList()
            };
        }

        void ToSubscribers(Instrument ins, SubscriptionFlags flag, Action<RCallbacks> a)
        {
            string key = Key(ins.Exchange, ins.Symbol);
            SubscriptionFlags f;
            foreach (REngine e in engines)
                if (e.Subscriptions.TryGetValue(key, out f) && (f & flag) != 0) e.Call(a);
        }

        AccountListInfo AccountList(string user)
        {
            return new AccountListInfo { Accounts = accounts[user].ToList() };
        }

        bool OwnAccount(string user, AccountInfo a)
        {
            return a != null && accounts[user].Exists(x => x.Key == a.Key);
        }

        /// <summary>An order's reports go to the engine that sent it and to those subscribed to its account.</summary>
        void Report(Order o, Action<RCallbacks> a)
        {
            foreach (REngine e in engines)
                if (e == o.Sender || e.OrderAccounts.Contains(o.Account.Key)) e.Call(a);
        }

        static T Rep<T>(Order o, string type, string text) where T : OrderReport, new()
        {
            return new T
            {
                Account = o.Account, Symbol = o.Symbol, Exchange = o.Exchange, OrderNum = o.Num.ToString(),
                Tag = o.Tag, UserMsg = o.UserMsg, ReportType = type, Text = text
            };
        }

        static LineInfo Line(Order o)
        {
            return new LineInfo
            {
                Account = o.Account, Symbol = o.Symbol, Exchange = o.Exchange, OrderNum = o.Num.ToString(),
                Tag = o.Tag, UserMsg = o.UserMsg, Status = o.Status, OrderType = o.Type, BuySellType = o.BuySell,
                Filled = o.Filled, Unfilled = o.Status == Constants.LINE_STATUS_COMPLETE ? 0 : o.Qty - o.Filled
            };
        }

        void Match(TradeInfo trade)
        {
            int left = trade.Size;
            foreach (Order o in orders.Where(x => x.Status == Constants.LINE_STATUS_OPEN && x.Symbol == trade.Symbol && x.Exchange == trade.Exchange).ToList())
            {
                if (left == 0) break;
                // A resting order fills when a trade prints at or through its limit, at the
                // trade's price rather than its own, and open orders share the trade's size in the
                // order they were sent, not by price. A real exchange matches by price and time
                // against its book and fills a resting limit at the limit price. There, a print at
                // the limit does not by itself fill an order.
                if (o.BuySell == Constants.BUY_SELL_TYPE_BUY ? trade.Price > o.Price : trade.Price < o.Price) continue;
                int n = Math.Min(left, o.Qty - o.Filled);
                left -= n;
                o.Filled += n;
                if (o.Filled == o.Qty) o.Status = Constants.LINE_STATUS_COMPLETE;
                OrderFillReport fill = Rep<OrderFillReport>(o, Constants.REPORT_TYPE_FILL, null);
                fill.BuySellType = o.BuySell;
                fill.FillPrice = trade.Price;
                fill.FillSize = n;
                fill.TotalUnfilled = o.Qty - o.Filled;
                fill.Ssboe = trade.Ssboe;
                fill.Usecs = trade.Usecs;
                LineInfo line = Line(o);
                Report(o, c => c.FillReport(fill));
                Report(o, c => c.LineUpdate(line));
            }
            // Stop orders are triggered only after the fill loop above. So one that this trade
            // triggers rests as a limit order and can fill only on a later trade.
            foreach (Order o in orders.Where(x => x.Status == Constants.LINE_STATUS_TRIGGER_PENDING && x.Symbol == trade.Symbol && x.Exchange == trade.Exchange).ToList())
            {
                if (o.BuySell == Constants.BUY_SELL_TYPE_BUY ? trade.Price < o.Trigger : trade.Price > o.Trigger) continue;
                o.Status = Constants.LINE_STATUS_OPEN;
                o.Type = Constants.ORDER_TYPE_LIMIT;
                OrderTriggerReport trig = Rep<OrderTriggerReport>(o, Constants.REPORT_TYPE_TRIGGER, null);
                LineInfo line = Line(o);
                Report(o, c => c.TriggerReport(trig));
                Report(o, c => c.LineUpdate(line));
            }
        }
        #endregion

        #region What the engines call
        internal void Open(REngine e, string admCnnctPt)
        {
            lock (sync)
            {
                if (admCnnctPt != points[(int)ConnectionId.Admin])
                    throw new OmneException(OMErrors.NO_SERVICE, "admin connection point " + admCnnctPt);
                engines.Add(e);
                e.Alert(ConnectionId.Admin, AlertType.ConnectionOpened, OMErrors.OK, "connection opened");
            }
        }

        internal void Login(REngine e, ConnectionId id, string point, string user, string password)
        {
            if (string.IsNullOrEmpty(point)) return;
            lock (sync)
            {
                string pw;
                if (point != points[(int)id])
                    e.Alert(id, AlertType.LoginFailed, OMErrors.NO_SERVICE, "login failed");
                else
                {
                    e.Alert(id, AlertType.ConnectionOpened, OMErrors.OK, "connection opened");
                    if (user != null && passwords.TryGetValue(user, out pw) && pw == password)
                    {
                        e.Users[(int)id] = user;
                        e.Alert(id, AlertType.LoginComplete, OMErrors.OK, "login complete");
                        if (id == ConnectionId.TradingSystem)
                        {
                            AccountListInfo list = AccountList(user);
                            e.Call(c => c.AccountList(list));
                        }
                    }
                    else
                        e.Alert(id, AlertType.LoginFailed, OMErrors.PERMISSION_DENIED, "login failed");
                }
            }
        }

        internal void Close(REngine e)
        {
            lock (sync)
            {
                engines.Remove(e);
                for (int id = 0; id < e.Users.Length; id++)
                    if (e.Users[id] != null)
                    {
                        e.Users[id] = null;
                        e.Alert((ConnectionId)id, AlertType.ConnectionClosed, OMErrors.OK, "connection closed");
                    }
                e.Subscriptions.Clear();
                e.OrderAccounts.Clear();
            }
        }

        internal void Subscribe(REngine e, string exchange, string symbol, SubscriptionFlags flags)
        {
            lock (sync)
            {
                User(e, ConnectionId.MarketData);
                Instrument ins = Get(exchange, symbol);
                if (ins == null) throw new OmneException(OMErrors.NOT_FOUND, symbol + "." + exchange);
                e.Subscriptions[Key(exchange, symbol)] = flags;
                if ((flags & SubscriptionFlags.Quotes) != 0)
                {
                    OrderBookInfo book = Book(ins);
                    e.Call(c => c.LimitOrderBook(book));
                }
            }
        }

        internal void Unsubscribe(REngine e, string exchange, string symbol)
        {
            lock (sync)
            {
                User(e, ConnectionId.MarketData);
                e.Subscriptions.Remove(Key(exchange, symbol));
            }
        }

        /// <summary>The trades in range, the latest first, then the end of the replay.</summary>
        internal void ReplayTrades(REngine e, string exchange, string symbol, int start, int end)
        {
            lock (sync)
            {
                User(e, ConnectionId.History);
                Instrument ins = Get(exchange, symbol);
                if (ins == null) throw new OmneException(OMErrors.NOT_FOUND, symbol + "." + exchange);
                for (int i = ins.Trades.Count - 1; i >= 0; i--)
                {
                    TradeInfo t = ins.Trades[i];
                    if (t.Ssboe < start || end != 0 && t.Ssboe > end) continue;
                    TradeInfo r = new TradeInfo
                    {
                        Symbol = t.Symbol, Exchange = t.Exchange, Price = t.Price, Size = t.Size, AggressorSide = t.AggressorSide,
                        Ssboe = t.Ssboe, Usecs = t.Usecs, CallbackType = CallbackType.LastTradeReplay
                    };
                    e.Call(c => c.TradePrint(r));
                }
                TradeReplayInfo done = new TradeReplayInfo { Symbol = symbol, Exchange = exchange };
                e.Call(c => c.TradeReplay(done));
            }
        }

        /// <summary>No underlying: the list of underlyings; one: the exchanges it is traded on.</summary>
        internal void InstrumentByUnderlying(REngine e, string underlying, string exchange, object context)
        {
            lock (sync)
            {
                User(e, ConnectionId.MarketData);
                InstrumentByUnderlyingInfo info = new InstrumentByUnderlyingInfo { Context = context };
                if (underlying == null)
                {
                    info.Underlyings = instruments.Select(i => i.Symbol).Distinct().ToList();
                    info.Exchanges = new List<string>();
                }
                else
                {
                    info.Underlyings = new List<string> { underlying };
                    info.Exchanges = instruments.Where(i => i.Symbol == underlying && (exchange == null || i.Exchange == exchange))
                        .Select(i => i.Exchange).Distinct().ToList();
                }
                e.Call(c => c.InstrumentByUnderlying(info));
            }
        }

        internal void RefData(REngine e, string exchange, string symbol, object context)
        {
            lock (sync)
            {
                User(e, ConnectionId.MarketData);
                Instrument ins = Get(exchange, symbol);
                RefDataInfo info = new RefDataInfo { Context = context, Description = ins == null ? null : ins.Description };
                e.Call(c => c.RefData(info));
            }
        }

        internal void PriceIncr(REngine e, string exchange, string symbol, object context)
        {
            lock (sync)
            {
                User(e, ConnectionId.MarketData);
                Instrument ins = Get(exchange, symbol);
                PriceIncrInfo info = new PriceIncrInfo
                {
                    Context = context,
                    Rows = ins == null ? new List<PriceIncrRow>() : ins.Incrs.Select(x => new PriceIncrRow { PriceIncr = x }).ToList()
                };
                e.Call(c => c.PriceIncrUpdate(info));
            }
        }

        internal void GetAccounts(REngine e)
        {
            lock (sync)
            {
                AccountListInfo list = AccountList(User(e, ConnectionId.TradingSystem));
                e.Call(c => c.AccountList(list));
            }
        }

        /// <summary>The routes of the user's accounts' FCMs and IBs.</summary>
        internal void ListTradeRoutes(REngine e)
        {
            lock (sync)
            {
                List<AccountInfo> own = accounts[User(e, ConnectionId.TradingSystem)];
                TradeRouteListInfo list = new TradeRouteListInfo
                {
                    TradeRoutes = routes.Where(r => own.Exists(a => a.FcmId == r.FcmId && a.IbId == r.IbId)).ToList()
                };
                e.Call(c => c.TradeRouteList(list));
            }
        }

        internal void SubscribeOrder(REngine e, AccountInfo account, bool on)
        {
            lock (sync)
            {
                if (!OwnAccount(User(e, ConnectionId.TradingSystem), account))
                    throw new OmneException(OMErrors.PERMISSION_DENIED, "account " + (account == null ? null : account.AccountId));
                if (on) e.OrderAccounts.Add(account.Key);
                else e.OrderAccounts.Remove(account.Key);
            }
        }

        /// <summary>Rejects an order of another user's account, of an unknown instrument or route, or of no
        /// quantity; else it is received and rests (a stop order waits for its trigger).</summary>
        internal void SendOrder(REngine e, OrderParams p, double? trigger)
        {
            lock (sync)
            {
                string user = User(e, ConnectionId.TradingSystem), error = null;
                Order o = new Order
                {
                    Sender = e, Account = p.Account, Symbol = p.Symbol, Exchange = p.Exchange, BuySell = p.BuySellType,
                    Tag = p.Tag, UserMsg = p.UserMsg, Price = p.Price, Trigger = trigger ?? 0, Qty = p.Qty,
                    Type = trigger.HasValue ? Constants.ORDER_TYPE_STOP_LIMIT : Constants.ORDER_TYPE_LIMIT,
                    Status = Constants.LINE_STATUS_ORDER_RECEIVED, Num = ++lastOrderNum
                };
                if (!OwnAccount(user, p.Account)) error = "account not permitted";
                else if (Get(p.Exchange, p.Symbol) == null) error = "no instrument " + p.Symbol + "." + p.Exchange;
                else if (!routes.Exists(r => r.TradeRoute == p.TradeRoute && r.Exchange == p.Exchange &&
                                             r.FcmId == p.Account.FcmId && r.IbId == p.Account.IbId))
                    error = "no trade route " + p.TradeRoute + " to " + p.Exchange;
                else if (p.Qty <= 0) error = "bad quantity " + p.Qty;
                if (error != null)
                {
                    OrderRejectReport rej = Rep<OrderRejectReport>(o, Constants.REPORT_TYPE_REJECT, error);
                    e.Call(c => c.RejectReport(rej));
                    return;
                }
                orders.Add(o);
                LineInfo received = Line(o);
                Report(o, c => c.LineUpdate(received));
                // The new order rests whatever the book holds, because SetBook and PutQuotes never
                // match orders. A limit priced through the book fills only when a later trade
                // crosses it, unlike a real market, where it would execute at once against the
                // book.
                o.Status = trigger.HasValue ? Constants.LINE_STATUS_TRIGGER_PENDING : Constants.LINE_STATUS_OPEN;
                LineInfo line = Line(o);
                Report(o, c => c.LineUpdate(line));
            }
        }

        internal void CancelOrder(REngine e, AccountInfo account, string orderNum, string userTag, string userMsg)
        {
            lock (sync)
            {
                User(e, ConnectionId.TradingSystem);
                Order o = orders.Find(x => x.Num.ToString() == orderNum && account != null && x.Account.Key == account.Key);
                if (o == null || o.Status == Constants.LINE_STATUS_COMPLETE)
                {
                    OrderNotCancelledReport rep = o != null
                        ? Rep<OrderNotCancelledReport>(o, Constants.REPORT_TYPE_NOT_CANCELLED, "order is complete")
                        : new OrderNotCancelledReport
                        {
                            Account = account, OrderNum = orderNum, Tag = userTag, UserMsg = userMsg,
                            ReportType = Constants.REPORT_TYPE_NOT_CANCELLED, Text = "no such order"
                        };
                    e.Call(c => c.NotCancelledReport(rep));
                    return;
                }
                o.Status = Constants.LINE_STATUS_COMPLETE;
                OrderCancelReport cancel = Rep<OrderCancelReport>(o, Constants.REPORT_TYPE_CANCEL, null);
                LineInfo line = Line(o);
                Report(o, c => c.CancelReport(cancel));
                Report(o, c => c.LineUpdate(line));
            }
        }
        #endregion
    }
}
