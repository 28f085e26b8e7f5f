/*
 * Exercises the Plaza2 connector's channels over a local test router. A class fixture provides one
 * router holding two futures, a client and a user, plus one logged-in connection shared by most
 * tests. Tests that must drop or reconfigure a connection open their own router on a separate
 * port. Each test inserts rows into router streams, subscribes a provider with a recording
 * request, and waits on its Log for the expected data or status. The helper classes at the end are
 * context and request implementations that append everything they receive to a Log, whose WaitFor
 * blocks until a matching item arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using qsc.Plaza2;
using qsc.Plaza2.Indices;
using qsc.Plaza2.Micex;
using ru.micexrts.cgate;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using Xunit;
using P2 = qsc.Plaza2.Plaza2;
using Settings = qsc.Plaza2.Settings;

namespace Tests.Plaza2
{
    /// <summary>
    /// The stand-in router of stubs/CGate at router.ini's port, fed with two futures, a client and a
    /// user, and a Plaza2 connection logged in to it, shared by the tests of <see cref="Plaza2Tests"/>.
    /// </summary>
    public sealed class P2Session : IDisposable
    {
        /// <summary>
        /// The stream names are shared so tests can add rows to the same instrument and deal
        /// streams the session fills.
        /// </summary>
        internal const string Info = "FORTS_FUTINFO_REPL", Deals = "FORTS_DEALS_REPL";
        internal readonly Router Router;
        internal readonly Log Log = new Log();
        internal readonly P2 Plaza2;

        public P2Session()
        {
            // The router listens at the address in the connector's own router.ini, so the session
            // connection finds it through its settings.
            Router = Router.FromIni(P2.RouterIniFilePath);
            Router.AddUser("trader", "secret");
            // The instrument row with isin_id 101 and min_step 10 is the one Ri refers to. Prices
            // of 101 divide by 10 to give ticks, so 100200 becomes 10020.
            Router.Insert(Info, "fut_instruments", ("isin_id", 101), ("isin", "RTS-12.26"),
                ("name", "Фьючерс RTS"), ("min_step", 10.0), ("signs", 0));
            Router.Insert(Info, "fut_instruments", ("isin_id", 102), ("isin", "RUB-12.26"),
                ("name", "Репо"), ("min_step", 0.001), ("signs", 0x108));
            Router.Insert(Info, "investr", ("client_code", "A1230A1"), ("name", "Иванов"));
            // The constructor returns only once the connection reports it is established, so every
            // test starts connected.
            Plaza2 = Connect(Log, "secret");
            Log.WaitFor(StatusType.Connected, "Соединение установлено");
        }

        internal P2 Connect(Log log, string password)
        {
            var p = new P2(new Ctx(log));
            // Assigning Settings is what starts the connection.
            p.Settings = new Settings {
                UsePrivateRouter = false, Address = Router.Address, Login = "trader",
                Password = password, UseTestKey = true };
            return p;
        }

        public void Dispose()
        {
            Plaza2.Dispose();
            // The connector must report that it stopped before the router goes away.
            Log.WaitFor(StatusType.Information, "Коннектор остановлен");
            Router.Dispose();
        }
    }

    /// <summary>
    /// qsc.Plaza2's own classes below Plaza2Connector (Mono can't load it: IConfigurable names a WPF
    /// type), over the CGate stand-in.
    /// </summary>
    public sealed class Plaza2Tests : IClassFixture<P2Session>
    {
        /// <summary>
        /// Id 101 and step 10 match the first future the session inserts.
        /// </summary>
        private static readonly Security Ri = new Security("RTS-12.26", "RTS-12.26", "", 101, 10);
        private readonly P2Session s;

        public Plaza2Tests(P2Session session)
        {
            s = session;
        }

        [Fact]
        public void LogsInThroughTheRouterAndStopsOnAWrongPassword()
        {
            // These statuses come from the shared session's login, which has already happened, so
            // the waits return at once.
            s.Log.WaitFor(StatusType.Information, "Инициализация CGate с тестовым ключом...");
            s.Log.WaitFor(StatusType.Information, "Аутентификация...");

            var log = new Log();
            // A second connection with a bad password must fail without affecting the shared one.
            var p = s.Connect(log, "wrong");
            log.WaitFor(StatusType.Error, "Ошибка аутентификации");
            Assert.DoesNotContain(log.All<Status>(), x => x.Type == StatusType.Connected);
            p.Dispose();
        }

        [Fact]
        public void ReconnectsWhenTheRouterComesBack()
        {
            // Uses its own port, so stopping this router leaves the shared session running.
            var router = new Router("127.0.0.1:4002");
            router.AddUser("trader", "secret");
            var log = new Log();
            var p = new P2(new Ctx(log));
            p.Settings = new Settings { UsePrivateRouter = false, Address = router.Address, Login = "trader", Password = "secret" };
            log.WaitFor(StatusType.Connected, "Соединение установлено");

            router.Dispose();
            log.WaitFor(StatusType.Disconnected, "Соединение с роутером закрыто");
            // A new router on the same address lets the connector reconnect by itself.
            router = new Router("127.0.0.1:4002");
            router.AddUser("trader", "secret");
            // Passes only after a second Connected status, which proves a reconnect rather than
            // the original connect.
            log.WaitFor<Status>(x => x.Type == StatusType.Connected && log.All<Status>().Count(y => y.Type == StatusType.Connected) == 2);

            p.Dispose();
            log.WaitFor(StatusType.Information, "Коннектор остановлен");
            router.Dispose();
        }

        [Fact]
        public void BuildsTheBookFromTheAggregatedStream()
        {
            const string aggr = "FORTS_FUTAGGR50_REPL";
            // Direction 2 rows become asks and direction 1 rows become bids. The book comes out
            // highest price first, so the two asks lead and the best ask sits just above the best
            // bid.
            var ask = s.Router.Insert(aggr, "orders_aggr", ("isin_id", 101), ("price", 100100.0), ("volume", 5L), ("dir", 2));
            s.Router.Insert(aggr, "orders_aggr", ("isin_id", 101), ("price", 100200.0), ("volume", 7L), ("dir", 2));
            var bid = s.Router.Insert(aggr, "orders_aggr", ("isin_id", 101), ("price", 100000.0), ("volume", 3L), ("dir", 1));
            s.Router.Insert(aggr, "orders_aggr", ("isin_id", 101), ("price", 99900.0), ("volume", 4L), ("dir", 1));
            // A row of the other future must not reach Ri's book.
            s.Router.Insert(aggr, "orders_aggr", ("isin_id", 102), ("price", 1.5), ("volume", 9L), ("dir", 2));

            var qp = new QuotesProvider(s.Plaza2);
            var r = new Req(StreamDataRequestType.Quotes, Ri);
            qp.Subscribe(r);
            // WaitFor returns the first snapshot with four levels. Its prices are the rows' prices
            // divided by the step of 10.
            var q = r.Log.WaitFor<Quotes>(x => x.Count == 4);
            Assert.Equal(new[] { 10020, 10010, 10000, 9990 }, Enumerable.Range(0, 4).Select(i => q[i].Price));
            Assert.Equal(new[] { 7, 5, 3, 4 }, Enumerable.Range(0, 4).Select(i => q[i].Volume));
            Assert.Equal(QuoteType.BestAsk, q[1].Type);
            Assert.Equal(QuoteType.BestBid, q[2].Type);

            // A row moves its price, another is deleted: their old levels go.
            s.Router.Update(aggr, ask, ("price", 100150.0));
            s.Router.Delete(aggr, bid);
            // After the update, the ask at 100100 becomes 10015. After the delete, the best bid
            // falls to 9990. Waiting on both conditions skips any snapshot taken between the two
            // changes.
            q = r.Log.WaitFor<Quotes>(x => x.Count == 3 && x.Bid == 9990);
            Assert.Equal(10015, q.Ask);
            Assert.Equal(new[] { 10020, 10015, 9990 }, Enumerable.Range(0, 3).Select(i => q[i].Price));

            qp.Unsubscribe(r);
            r.Log.WaitFor(StatusType.Disconnected, "Подписка отменена");
            // A second unsubscribe of the same request is refused.
            Assert.Throws<NotSubscribedException>(() => qp.Unsubscribe(r));
            qp.Dispose();
        }

        [Fact]
        public void BuildsTheBookFromTheOrderLogUpToItsLastTransaction()
        {
            // Uses its own router on its own port, because this connection needs UseOrdLog, which
            // the shared session does not set.
            var router = new Router("127.0.0.1:4003");
            router.AddUser("trader", "secret");
            // Each row a transaction of its own, at the ask of 91260.
            void Row(int action, int amount, int isinId = 103) => router.Insert("FORTS_ORDLOG_REPL", "orders_log",
                ("sess_id", 7), ("status", 4096), ("action", action), ("isin_id", isinId), ("dir", 2), ("price", 91260.0), ("amount", amount));
            // The log's history: 10 added, then 4 of it dealt, within the push interval of the first.
            Row(1, 10);
            // The book should show 10 − 4 = 6 at the ask price once it has caught up with the
            // log's history.
            Row(2, 4);
            var log = new Log();
            var p = new P2(new Ctx(log));
            p.Settings = new Settings { UsePrivateRouter = false, Address = router.Address, Login = "trader", Password = "secret", UseOrdLog = true };
            log.WaitFor(StatusType.Connected, "Соединение установлено");

            var qp = new QuotesProvider(p);
            var r = new Req(StreamDataRequestType.Quotes, new Security("Si-12.26", "Si-12.26", "", 103, 1));
            qp.Subscribe(r);
            var q = r.Log.WaitFor<Quotes>(x => x.Count == 1 && x[0].Volume == 6);
            Assert.Equal((91260, QuoteType.BestAsk), (q[0].Price, q[0].Type));

            // Online too: 5 added and 6 cancelled at once; the book ends at 5 with the stream's next commit.
            Row(1, 5);
            // Action 1 adds 5 and action 0 removes 6, taking the level from 6 to 6 + 5 − 6 = 5.
            Row(0, 6);
            Thread.Sleep(50);
            // A row for another instrument moves the stream on, and the expected volume of 5 is
            // asserted only once it has arrived.
            Row(1, 1, 104);
            r.Log.WaitFor<Quotes>(x => x.Count == 1 && x[0].Volume == 5);

            qp.Dispose();
            p.Dispose();
            log.WaitFor(StatusType.Information, "Коннектор остановлен");
            router.Dispose();
        }

        [Fact]
        public void AStockBookStreamRestartsForANewSubscription()
        {
            const string mx = "MCXSPOT_AGGR_REPL";
            // The stock book rows are keyed by board and code. Prices convert with the 0.01 step,
            // so 150.25 becomes 15025.
            Order(mx, "GAZP", 150.25, 10, "S");
            Order(mx, "GAZP", 150.20, 4, "B");
            Order(mx, "SBER", 300.5, 7, "S");

            var mp = new MxQuotesProvider(s.Plaza2);
            var gazp = new Req(StreamDataRequestType.Quotes, new Security("Газпром", "GAZP", "TQBR", 0, 0.01));
            var sber = new Req(StreamDataRequestType.Quotes, new Security("Сбербанк", "SBER", "TQBR", 0, 0.01));
            mp.Subscribe(gazp);
            gazp.Log.WaitFor<Quotes>(x => x.Ask == 15025 && x.Bid == 15020);
            // A second security subscribed after the first must still receive its book.
            mp.Subscribe(sber);
            sber.Log.WaitFor<Quotes>(x => x.Ask == 30050 && x.Count == 1);
            Order(mx, "GAZP", 150.22, 2, "B");
            // The new bid of 150.22 sits above 150.20 and gives three levels.
            gazp.Log.WaitFor<Quotes>(x => x.Bid == 15022 && x.Count == 3);

            mp.Unsubscribe(gazp);
            mp.Unsubscribe(sber);
            mp.Dispose();
        }

        /// <summary>
        /// Adds one row to the stock order book stream on the TQBR board.
        /// </summary>
        private void Order(string stream, string code, double price, long quantity, string side)
        {
            s.Router.Insert(stream, "ORDERBOOK", ("SECBOARD", "TQBR"), ("SECCODE", code), ("PRICE", price),
                ("QUANTITY", quantity), ("BUYSELL", side));
        }

        [Fact]
        public void PassesNewDealsOfTheFutureAndKeepsThemForHistory()
        {
            // Deals are passed only to a subscription, and only after the data stream reports it
            // is open.
            var dp = new DealsProvider(s.Plaza2);
            var r = new Req(StreamDataRequestType.Deals, Ri);
            dp.Subscribe(r);
            r.Log.WaitFor(StatusType.Connected, "Поток данных открыт");

            var t = new DateTime(2026, 12, 14, 10, 0, 1);
            // This row belongs to the other future and must be skipped.
            Deal(711, 102, 1.5, 0, t);            // another future
            // A non-zero nosystem flag marks a deal that is not passed on.
            Deal(712, 101, 100000, 1, t);         // off-system deal
            // Expected as a Sell, with sell order 5 after buy order 4. Deal 714, with buy 7 after
            // sell 6, is expected as a Buy.
            Deal(713, 101, 100050, 0, t, buy: 4, sell: 5);
            Deal(714, 101, 100040, 0, t, buy: 7, sell: 6);
            // WaitFor returns at 714. All<Deal> then shows that only 713 and 714 arrived, in that
            // order.
            var d = r.Log.WaitFor<Deal>(x => x.Id == 714);
            Assert.Equal(new long[] { 713, 714 }, r.Log.All<Deal>().Select(x => x.Id));
            Assert.Equal(DealType.Buy, d.Type);
            d = r.Log.All<Deal>()[0];
            // Price 100050 / 10 = 10005. Volume is the row's amount of 3, and OI is its pos of
            // 1000.
            Assert.Equal((10005, 3, DealType.Sell, 1000, t), (d.Price, d.Volume, d.Type, d.OI, d.DateTime));
            dp.Unsubscribe(r);
            dp.Dispose();

            var h = new HistReq(new Req(StreamDataRequestType.Deals, Ri));
            // A null result means success. The history request then receives the same filtered
            // deals, now from the deals kept earlier.
            Assert.Null(new History(s.Plaza2, h).ProcessRequest());
            var ids = h.Requests[0].Log.All<Deal>().Select(x => x.Id).ToList();
            Assert.Contains(713L, ids);
            Assert.Contains(714L, ids);
            Assert.DoesNotContain(711L, ids);
            Assert.DoesNotContain(712L, ids);
        }

        private void Deal(long id, int isinId, double price, int nosystem, DateTime t, long buy = 0, long sell = 0)
        {
            // Every deal has amount 3 and pos 1000. The remaining fields come from the caller.
            s.Router.Insert(P2Session.Deals, "deal", ("id_deal", id), ("isin_id", isinId), ("price", price),
                ("amount", 3), ("nosystem", nosystem), ("moment", t), ("id_ord_buy", buy),
                ("id_ord_sell", sell), ("pos", 1000));
        }

        [Fact]
        public void JoinsTotalsAndLimitsIntoAuxInfo()
        {
            // The expected limits equal (last close ± limit) / step: (100000 + 5000) / 10 = 10500
            // and (100000 − 4000) / 10 = 9600.
            s.Router.Insert(P2Session.Info, "fut_sess_contents", ("isin_id", 101), ("is_limited", 1),
                ("last_cl_quote", 100000.0), ("limit_up", 5000.0), ("limit_down", 4000.0));
            // Totals come from a second stream. The aux info waited for must carry values from
            // both streams.
            s.Router.Insert("FORTS_FUTCOMMON_REPL", "common", ("isin_id", 101),
                ("orders_sell_amount", 30), ("orders_buy_amount", 20));
            s.Router.Insert(P2Session.Info, "fut_sess_contents", ("isin_id", 102), ("is_limited", 1),
                ("last_cl_quote", 10.0), ("limit_up", 0.5), ("limit_down", 0.25));
            s.Router.Insert("FORTS_FUTCOMMON_REPL", "common", ("isin_id", 102),
                ("orders_sell_amount", 7), ("orders_buy_amount", 8));

            var ap = new AuxInfoProvider(s.Plaza2);
            var r = new Req(StreamDataRequestType.AuxInfo, Ri);
            ap.Subscribe(r);
            r.Log.WaitFor<AuxInfo>(x => x.AskTotal == 30 && x.BidTotal == 20 && x.HiLimit == 10500 && x.LoLimit == 9600);
            // Both streams opened, the request hears it once.
            Assert.Single(r.Log.All<Status>(), x => x.Type == StatusType.Connected);

            // A security subscribed later gets the current values too (the limits are set once a session).
            var r2 = new Req(StreamDataRequestType.AuxInfo, new Security("RUB-12.26", "RUB-12.26", "", 102, 0.001));
            ap.Subscribe(r2);
            // With step 0.001, (10 + 0.5) / 0.001 = 10500 and (10 − 0.25) / 0.001 = 9750. This
            // second security is served from rows already received.
            r2.Log.WaitFor<AuxInfo>(x => x.AskTotal == 7 && x.BidTotal == 8 && x.HiLimit == 10500 && x.LoLimit == 9750);
            ap.Unsubscribe(r);
            ap.Unsubscribe(r2);
            ap.Dispose();
        }

        [Fact]
        public void AStockAuxInfoStreamRestartsForANewSubscription()
        {
            const string mx = "MCXSPOT_MDCOMMON_REPL";
            // The offer depth becomes AskTotal and the bid depth becomes BidTotal.
            s.Router.Insert(mx, "COMMON", ("SECBOARD", "TQBR"), ("SECCODE", "LKOH"), ("BIDDEPTHT", 40L), ("OFFERDEPTHT", 50L));
            s.Router.Insert(mx, "COMMON", ("SECBOARD", "TQBR"), ("SECCODE", "ROSN"), ("BIDDEPTHT", 60L), ("OFFERDEPTHT", 70L));

            var mp = new MxAuxInfoProvider(s.Plaza2);
            var lkoh = new Req(StreamDataRequestType.AuxInfo, new Security("Лукойл", "LKOH", "TQBR", 0, 0.5));
            var rosn = new Req(StreamDataRequestType.AuxInfo, new Security("Роснефть", "ROSN", "TQBR", 0, 0.05));
            mp.Subscribe(lkoh);
            lkoh.Log.WaitFor<AuxInfo>(x => x.AskTotal == 50 && x.BidTotal == 40);
            mp.Subscribe(rosn);
            rosn.Log.WaitFor<AuxInfo>(x => x.AskTotal == 70 && x.BidTotal == 60);

            mp.Unsubscribe(lkoh);
            mp.Unsubscribe(rosn);
            mp.Dispose();
        }

        [Fact]
        public void IndexValuesReachTheirRequestAsDealsWithoutVolume()
        {
            var ip = new IdxProvider(s.Plaza2);
            // The subscription uses IdxSecurities.AuxCode as its board, which is how index
            // securities are identified.
            var r = new Req(StreamDataRequestType.Deals, new Security("RTSI", "RTSI", IdxSecurities.AuxCode, 0, 0.01));
            ip.Subscribe(r);
            r.Log.WaitFor(StatusType.Connected, "Поток данных открыт");
            // The padded name is expected to reach the request for the ticker RTSI. With step
            // 0.01, 1101.25 becomes price 110125.
            var row = s.Router.Insert("RTS_INDEX_REPL", "rts_index", ("name", "RTSI   "), ("moment", DateTime.Now), ("value", 1101.25));
            try
            {
                // Index values arrive as deals, and this one must have zero volume.
                Assert.Equal(0, r.Log.WaitFor<Deal>(x => x.Price == 110125).Volume);
                ip.Unsubscribe(r);
                ip.Dispose();
            }
            finally
            {
                s.Router.Delete("RTS_INDEX_REPL", row);  // the index list of ListsFuturesIndicesAndAccounts holds one RTSI
            }
        }

        [Fact]
        public void ListsFuturesIndicesAndAccounts()
        {
            // This row gives the index listing below its RTSI entry.
            s.Router.Insert("RTS_INDEX_REPL", "rts_index", ("name", "RTSI   "), ("moment", DateTime.Now), ("value", 1100.5));

            var sr = new SecReq();
            // Both listings append to the same request, futures first, which fixes the order of
            // the three entries.
            Assert.Null(new Securities(s.Plaza2, sr).ProcessRequest());
            Assert.Null(new IdxSecurities(s.Plaza2, sr).ProcessRequest());
            Assert.Equal(new[] { "FORTS|RTS-12.26|101|10", "РЕПО|RUB-12.26|102|0.001", "Индексы|RTSI|0|0.01" },
                sr.List.Select(x => x.Group + "|" + x.Ticker + "|" + x.Id + "|" + x.Step));
            // The index entry carries the board that routes its subscriptions to the index
            // provider.
            Assert.Equal(IdxSecurities.AuxCode, sr.List[2].AuxCode);

            var ar = new AccReq(Ri);
            Assert.Null(new Accounts(s.Plaza2, ar).ProcessRequest());
            Assert.Equal(new Account("A1230A1", "Иванов"), Assert.Single(ar.List));
        }

        [Fact]
        public void OrderIsAcceptedFilledByACrossingDealAndAnotherCancelled()
        {
            var p2t = new P2Trader(s.Plaza2);
            var own = new OwnOrders(s.Plaza2);
            var ctx = new Ctx(new Log());
            var tc = new TraderCtx(Ri, new Account("A1230A1"));
            // An account the session does not know is refused when the trader is built.
            Assert.Throws<InvalidAccountException>(() => new Trader(s.Plaza2, p2t, own, new TraderCtx(Ri, new Account("A123")), ctx));
            var t = new Trader(s.Plaza2, p2t, own, tc, ctx);
            var replies = new Log();
            t.TraderReplyHandler += replies.Add;
            // Orders are sent only after the trader reports that execution is active.
            tc.Log.WaitFor(StatusType.Connected, "Исполнение заявок активировано");

            // A price of 10000 ticks is 100000 in the router's prices.
            var buy = t.SendBuyOrder(10000, 3);
            var id = replies.WaitFor<AcceptanceReply>(x => x.TransactionId == buy).OrderId;
            // The acceptance carries the exchange order id that every later reply refers to.
            replies.WaitFor<OrderUpdateReply>(x => x.TransactionId == buy && x.OrderId == id && x.Rest == 3 && x.Filled == 0);
            // Sold at 99990, under the bid of 100000: the order fills at its price.
            Deal(720, 101, 99990, 0, DateTime.Now);
            // The order moves from rest 3 to rest 0, with 3 filled, after the crossing deal.
            replies.WaitFor<OrderUpdateReply>(x => x.OrderId == id && x.Rest == 0 && x.Filled == 3);
            var trade = replies.WaitFor<OwnTradeReply>(x => x.OrderId == id);
            Assert.Equal((10000, 3, OwnTradeSource.Feed), (trade.Price, trade.Quantity, trade.Source));

            var sell = t.SendSellOrder(10100, 2);
            var id2 = replies.WaitFor<AcceptanceReply>(x => x.TransactionId == sell).OrderId;
            // The sell order appears with a negative rest of −2, so the sign marks the side.
            replies.WaitFor<OrderUpdateReply>(x => x.OrderId == id2 && x.Rest == -2);
            t.KillOrder(id2);
            // The kill is acknowledged as a transaction of its own, with order id 0.
            replies.WaitFor<AcceptanceReply>(x => x.TransactionId > sell && x.OrderId == 0);
            replies.WaitFor<OrderUpdateReply>(x => x.OrderId == id2 && x.Rest == 0 && x.Filled == 0);
            // Killed once more: the exchange no longer has it.
            t.KillOrder(id2);
            replies.WaitFor<RejectionReply>(x => x.TransactionId > sell && x.Text.StartsWith("Заявка не найдена"));
            // Only the buy produced a trade.
            Assert.Single(replies.All<OwnTradeReply>());

            t.Dispose();
            // Disposing the trader reports that execution stopped before the shared objects are
            // disposed.
            tc.Log.WaitFor(StatusType.Disconnected, "Исполнение заявок остановлено");
            p2t.Dispose();
            own.Dispose();
        }
    }

    internal sealed class Status
    {
        public StatusType Type;
        public string Text;
        /// <summary>
        /// Used when a timed-out WaitFor lists what it saw.
        /// </summary>
        public override string ToString() { return Type + ": " + Text; }
    }

    /// <summary>What a test was sent, in order; waits for an item a few seconds at most.</summary>
    internal sealed class Log
    {
        private readonly List<object> items = new List<object>();

        /// <summary>
        /// PulseAll wakes every WaitFor so each can check the new item against its condition.
        /// </summary>
        public void Add(object o)
        {
            lock (items)
            {
                items.Add(o);
                Monitor.PulseAll(items);
            }
        }

        public List<T> All<T>()
        {
            // Returns a copy, so callers can enumerate it while items keep arriving.
            lock (items) return items.OfType<T>().ToList();
        }

        /// <summary>
        /// Items are scanned in arrival order, so the earliest match is returned. Each wait lasts
        /// only the time left before the 10-second deadline. A timeout or an expired deadline
        /// throws, listing every item seen.
        /// </summary>
        public T WaitFor<T>(Func<T, bool> match)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            lock (items)
            {
                while (true)
                {
                    foreach (var x in items.OfType<T>())
                        if (match(x)) return x;
                    var left = end - DateTime.UtcNow;
                    // Monitor.Wait releases the lock while waiting and reacquires it before the
                    // list is scanned again.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(items, left))
                        throw new TimeoutException("Not seen among: " + string.Join("; ", items));
                }
            }
        }

        public void WaitFor(StatusType type, string text)
        {
            WaitFor<Status>(x => x.Type == type && x.Text == text);
        }
    }

    /// <summary>
    /// The connector context writes every status into the given Log. Logs go to the temp folder.
    /// </summary>
    internal sealed class Ctx : IConnectorContext
    {
        private readonly Log log;
        public Ctx(Log log) { this.log = log; }
        public int InstanceId { get { return 1; } }
        public string AppName { get { return "TaldaNix"; } }
        public Version AppVersion { get { return new Version(1, 0); } }
        public string WorkPath { get { return Path.GetTempPath(); } }
        public string LogPath { get { return Path.GetTempPath(); } }
        public int LogFilesTtl { get { return 1; } }
        public void PutStatus(StatusType type, string text) { log.Add(new Status { Type = type, Text = text }); }
    }

    internal sealed class TraderCtx : ITraderContext
    {
        public readonly Log Log = new Log();
        public TraderCtx(Security s, Account a) { Security = s; Account = a; }
        public Security Security { get; private set; }
        public Account Account { get; private set; }
        /// <summary>
        /// Trader statuses go to the context's own Log, apart from the order replies.
        /// </summary>
        public void PutStatus(StatusType type, string text) { Log.Add(new Status { Type = type, Text = text }); }
    }

    internal sealed class Req : StreamDataRequest
    {
        public readonly Log Log = new Log();
        public Req(StreamDataRequestType type, Security s) : base(type, s) { }
        /// <summary>
        /// Data and statuses share one Log, so tests can wait for either in arrival order.
        /// </summary>
        public override void PutData(StreamData data) { Log.Add(data); }
        public override void PutStatus(StatusType type, string text) { Log.Add(new Status { Type = type, Text = text }); }
    }

    internal sealed class SecReq : SecuritiesRequest
    {
        public readonly List<SecurityInfo> List = new List<SecurityInfo>();
        public override void PutInfo(SecurityInfo info) { List.Add(info); }
        public override void Complete() { }
        /// <summary>
        /// Errors are ignored here. The tests check ProcessRequest's return value instead.
        /// </summary>
        public override void SetError(string text) { }
    }

    internal sealed class AccReq : AccountsRequest
    {
        public readonly List<Account> List = new List<Account>();
        public AccReq(Security s) : base(s) { }
        public override void PutAccount(Account account) { List.Add(account); }
        public override void Complete() { }
        public override void SetError(string text) { }
    }

    internal sealed class HistReq : DealHistoryRequest
    {
        public readonly List<Req> Requests;
        public HistReq(params Req[] requests) { Requests = requests.ToList(); }
        /// <summary>
        /// The cast lets List&lt;Req&gt; supply an enumerator of the base request type.
        /// </summary>
        public override IEnumerator<StreamDataRequest> GetEnumerator() { return ((IEnumerable<StreamDataRequest>)Requests).GetEnumerator(); }
        public override void Complete() { }
        public override void SetError(string text) { }
    }
}
