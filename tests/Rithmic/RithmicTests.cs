/*
 * Tests the Rithmic connector classes end to end against an in-process RServer, set up once by
 * RithmicSystem and shared by every test of RithmicTests. The fixture fills the server with users,
 * routes and instruments, initializes the connector's static state with a Context that logs into
 * its Statuses, and then sets the login settings that connect. Each test drives a provider,
 * request or Trader against that server and reads what reaches the request objects or the reply
 * queue. Because connection state is static, any test that changes Settings has to end with a
 * working login again, or later tests lose their connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using com.omnesys.omne.om;
using com.omnesys.rapi;
using qsc.Rithmic;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using Xunit;
using Tests.Connectors;
using static Tests.Connectors.Waits;
using Settings = qsc.Rithmic.Settings;

namespace Tests.Rithmic
{
    /// <summary>
    /// The system of syslist.ini's default entry, played by the stand-in of stubs/RApi, with the
    /// connector's static connection (Rithmic) up to it for all tests of the class.
    /// </summary>
    public sealed class RithmicSystem : IDisposable
    {
        /// <summary>
        /// Kept public so tests can push books and trades into the server and watch the orders it
        /// holds.
        /// </summary>
        public readonly RServer Server;
        public readonly Statuses Log = new Statuses();
        /// <summary>
        /// The same Context given to Rithmic.Initialize; traders are built on it so they report
        /// through the shared connection.
        /// </summary>
        internal readonly Context Context;

        public RithmicSystem()
        {
            // The default Settings pick the system whose addresses the server listens on, so the
            // connector and the server meet at the same points.
            var cfg = new RConfig(new Settings().System);
            Server = new RServer(cfg.DmnSrvrAddr, cfg.AdmCnnctPt, cfg.MdCnnctPt, cfg.TsCnnctPt, cfg.IhCnnctPt);
            // Trader owns two accounts under different FCM/IB pairs; "other" exists only so its
            // FCM3 route can show that another user's routes are not offered.
            Server.AddUser("trader", "secret", new AccountInfo("FCM1", "IB1", "ACC1"), new AccountInfo("FCM2", "IB2", "ACC2"));
            Server.AddUser("other", "other", new AccountInfo("FCM3", "IB3", "ACC3"));
            Server.AddRoute("FCM1", "IB1", "CME", "Globex");
            Server.AddRoute("FCM1", "IB1", "EUREX", "T4");
            Server.AddRoute("FCM2", "IB2", "EUREX", "Eurex");
            Server.AddRoute("FCM3", "IB3", "CME", "Other");
            // Each CME future gets a 0.25 step, so a price in ticks is price / 0.25, e.g. 5001.25
            // becomes 20005.
            foreach (var s in new[] { "ESZ6", "NQZ6", "ZNZ6", "ZBZ6", "YMZ6" })
                Server.AddInstrument(s, "CME", s + " future", 0.25);
            Server.AddInstrument("FDAX", "EUREX", "DAX future", 0.5);
            Server.AddInstrument("OESX", "EUREX", "Euro Stoxx option", 0.1, 0.5);
            // No price step is given here, which is why this instrument never appears in the
            // securities list.
            Server.AddInstrument("IDX", "CME", "index, not traded");
            // Same symbol on a second exchange with its own step, so it becomes a separate
            // security.
            Server.AddInstrument("FDAX", "EUREXSIM", "DAX future (simulation)", 1);
            Context = new Context(Log);
            // Initialize has to run before any Settings are set, because setting them is what
            // starts the login.
            qsc.Rithmic.Rithmic.Initialize(Context);
            // Setting valid credentials last leaves the connection logging in while the first test
            // starts.
            Connect("trader", "secret");
        }

        /// <summary>
        /// Setting Settings replaces the connector's static credentials and makes it reconnect with
        /// them; tests watch Log to see the result.
        /// </summary>
        public void Connect(string user, string password)
        {
            qsc.Rithmic.Rithmic.Settings = new Settings { User = user, Password = password };
        }

        /// <summary>
        /// Stop comes before the server shuts down, so the connector closes its sessions while the
        /// server is still there to answer.
        /// </summary>
        public void Dispose()
        {
            qsc.Rithmic.Rithmic.Stop();
            Server.Dispose();
        }
    }

    /// <summary>
    /// qsc.Rithmic's own classes below RithmicConnector (Mono can't load RithmicConnector: IConfigurable
    /// names a WPF type), against the stand-in Rithmic system running in this process.
    /// </summary>
    public sealed class RithmicTests : IClassFixture<RithmicSystem>
    {
        /// <summary>
        /// These are the program's security objects; their 0.25 step turns server prices into the
        /// integer ticks the asserts expect.
        /// </summary>
        private static readonly Security Es = new Security("E-mini S&P", "ESZ6", "CME", 0, 0.25);
        private static readonly Security Nq = new Security("E-mini Nasdaq", "NQZ6", "CME", 0, 0.25);
        private static readonly Security Zn = new Security("10Y Note", "ZNZ6", "CME", 0, 0.25);
        private static readonly Security Zb = new Security("Bond", "ZBZ6", "CME", 0, 0.25);
        private static readonly Security Ym = new Security("E-mini Dow", "YMZ6", "CME", 0, 0.25);
        /// <summary>
        /// T is UTC, so deal times from the connector are compared with T.ToLocalTime().
        /// </summary>
        private static readonly DateTime T = new DateTime(2026, 12, 14, 14, 30, 1, 250, DateTimeKind.Utc);

        private readonly RithmicSystem system;
        private readonly RServer server;

        public RithmicTests(RithmicSystem system)
        {
            this.system = system;
            server = system.Server;
        }

        [Fact]
        public void ConnectsWithTheRightPasswordAndIsRefusedAWrongOne()
        {
            // Waits for the first login that the fixture started.
            system.Log.WaitFor(StatusType.Connected, "Соединение установлено");

            system.Log.Clear();
            system.Connect("trader", "wrong");
            system.Log.WaitFor(StatusType.Disconnected, "Соединение разорвано");
            // A wrong password gives both a disconnect and the server's permission error text.
            system.Log.WaitFor(StatusType.Error, OMErrors.OMgetErrorDesc(OMErrors.PERMISSION_DENIED));
            // No password given: no login is tried.
            system.Log.Clear();
            // With no password set, the connector reports it as not configured and does not reach
            // the server.
            qsc.Rithmic.Rithmic.Settings = new Settings { User = "trader" };
            system.Log.WaitFor(StatusType.Error, "Подключение не настроено");
            // An unknown system name fails while the configuration is looked up, before any
            // connect.
            qsc.Rithmic.Rithmic.Settings = new Settings { User = "trader", Password = "secret", System = "Nope" };
            system.Log.WaitFor(StatusType.Error, "Не найдена конфигурация для системы 'Nope'");

            // Aggregated quotes asked for, but the system has no such point: the plain one serves.
            qsc.Rithmic.Rithmic.Settings = new Settings { User = "trader", Password = "secret", AggrQuotes = true };
            // This also restores a good login for the tests that follow.
            system.Log.WaitFor(StatusType.Connected, "Соединение установлено");
        }

        [Fact]
        public void BookAndItsUpdatesReachQuotes()
        {
            // Asks 5001.25 and 5001.5, bids 5001.0 and 5000.75: in ticks 20005, 20006, 20004 and
            // 20003.
            server.SetBook("ESZ6", "CME", new[] { (5001.25, 3), (5001.5, 7) }, new[] { (5001.0, 4), (5000.75, 2) });
            var r = new Req(StreamDataRequestType.Quotes, Es);
            // An unknown symbol should fail only its own request, not the shared connection.
            var bad = new Req(StreamDataRequestType.Quotes, new Security("none", "XXZ6", "CME", 0, 1));
            var p = new QuotesProvider();
            try {
                p.Subscribe(r);
                p.Subscribe(bad);
                var q = r.Next<Quotes>();
                // Quotes run from the highest price down: asks above the best ask, then bids from
                // the best bid.
                Assert.Equal(new[] { 20006, 20005, 20004, 20003 }, Enumerable.Range(0, q.Count).Select(i => q[i].Price));
                Assert.Equal(new[] { 7, 3, 4, 2 }, Enumerable.Range(0, q.Count).Select(i => q[i].Volume));
                Assert.Equal(new[] { QuoteType.Ask, QuoteType.BestAsk, QuoteType.BestBid, QuoteType.Bid },
                    Enumerable.Range(0, q.Count).Select(i => q[i].Type).ToArray());
                // Ask and Bid are best prices in ticks; AskIndex 1 and BidIndex 2 point at the
                // BestAsk and BestBid rows.
                Assert.Equal(new[] { 20005, 20004, 1, 2 }, new[] { q.Ask, q.Bid, q.AskIndex, q.BidIndex });
                // The error for the bad request lands in its own Log, with the server's NOT_FOUND
                // text for XXZ6.CME.
                bad.Log.WaitFor(StatusType.Error, new OmneException(OMErrors.NOT_FOUND, "XXZ6.CME").Message);

                // A batch of changes gives one book, at its end.
                server.PutQuotes("ESZ6", "CME", new[] { (5001.25, 0) }, new[] { (5001.25, 5), (5000.75, 0) });
                // The batch removes ask 5001.25 (volume 0), adds bid 5001.25 with 5 and removes
                // bid 5000.75, leaving ask 20006 and bids 20005 and 20004.
                q = r.Next<Quotes>();
                Assert.Equal(new[] { 20006, 20005, 20004 }, Enumerable.Range(0, q.Count).Select(i => q[i].Price));
                // The best ask is now the first row (index 0) and the best bid the second (index
                // 1).
                Assert.Equal(new[] { 20006, 20005, 0, 1 }, new[] { q.Ask, q.Bid, q.AskIndex, q.BidIndex });
                // Only one Quotes arrives for the whole batch, so nothing else is queued.
                Assert.Empty(r.Data);

                // No bids left: the bid side is empty.
                server.PutQuotes("ESZ6", "CME", new (double, int)[0], new[] { (5001.25, 0), (5001.0, 0) });
                q = r.Next<Quotes>();
                // With only the 20006 ask left, Bid is int.MinValue and BidIndex is -1 to mark an
                // empty bid side.
                Assert.Equal(new[] { 1, 20006, int.MinValue, 0, -1 }, new[] { q.Count, q.Ask, q.Bid, q.AskIndex, q.BidIndex });

                p.Unsubscribe(r);
                r.Log.WaitFor(StatusType.Disconnected, "Подписка отменена");
                // A second Unsubscribe of the same request throws, since the provider no longer
                // holds it.
                Assert.Throws<NotSubscribedException>(() => p.Unsubscribe(r));
            }
            finally { p.Dispose(); }
        }

        [Fact]
        public void TradesReachTheDealsOfTheirSecurityAlsoWhenItsQuotesEnd()
        {
            var q = new Req(StreamDataRequestType.Quotes, Nq);
            var d = new Req(StreamDataRequestType.Deals, Nq);
            var zn = new Req(StreamDataRequestType.Deals, Zn);
            var qp = new QuotesProvider();
            var dp = new DealsProvider();
            try {
                qp.Subscribe(q);
                dp.Subscribe(d);
                dp.Subscribe(zn);
                // The deals subscription has to exist before quotes are dropped, to show the
                // shared subscription stays up for deals.
                d.Log.WaitFor(StatusType.Connected, "Подписка создана");
                q.Log.WaitFor(StatusType.Connected, "Подписка создана");
                // Quotes and deals share one subscription of the security: the deals outlive the quotes.
                qp.Unsubscribe(q);
                q.Log.WaitFor(StatusType.Disconnected, "Подписка отменена");

                // 21000.25 / 0.25 = 84001 ticks, and the "S" aggressor side maps to DealType.Sell.
                server.AddTrade("NQZ6", "CME", T, 21000.25, 2, "S");
                // One in summer time (the test run's zone has it): local at that time's offset.
                var summer = new DateTime(2026, 7, 15, 15, 0, 2, 500, DateTimeKind.Utc);
                // An empty side string gives DealType.Unknown.
                server.AddTrade("NQZ6", "CME", summer, 21000.5, 1, "");
                var deal = d.Next<Deal>();
                // Deal ids put whole Unix seconds in the high 32 bits and the microseconds of the
                // time in the low bits: 250 ms gives 250000.
                long sec = (long)(T - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                Assert.Equal(new object[] { T.ToLocalTime(), sec << 32 | 250000, 84001, 2, DealType.Sell },
                    new object[] { deal.DateTime, deal.Id, deal.Price, deal.Volume, deal.Type });
                deal = d.Next<Deal>();
                // Times are converted by the offset of their own date, so a summer trade is not
                // shifted by the winter offset.
                Assert.Equal((summer.ToLocalTime(), DealType.Unknown), (deal.DateTime, deal.Type));
                // The ZN deals request got nothing, because every trade was for NQZ6.
                Assert.Empty(zn.Data);
            }
            finally {
                qp.Dispose();
                dp.Dispose();
            }
        }

        [Fact]
        public void HistoryReplaysTheSessionsTradesInOrder()
        {
            // Three buy trades a second apart at 112.5, 112.75 and 113.0, with volumes 1, 2 and 3.
            for (int i = 0; i < 3; i++)
                server.AddTrade("ZNZ6", "CME", T.AddSeconds(i), 112.5 + i * 0.25, i + 1, "B");
            var zn = new Req(StreamDataRequestType.Deals, Zn);
            var zb = new Req(StreamDataRequestType.Deals, Zb);
            var hr = new HistReq(zn, zb);
            // ProcessRequest returns null on success and an error text otherwise.
            Assert.Null(new History(hr).ProcessRequest());
            var deals = zn.Data.Cast<Deal>().ToList();
            // 112.5 / 0.25 = 450, then 451 and 452, in the order they were traded.
            Assert.Equal(new[] { 450, 451, 452 }, deals.Select(x => x.Price));
            Assert.Equal(new[] { 1, 2, 3 }, deals.Select(x => x.Volume));
            // ZB had no trades, so its request stays empty while ZN's is filled.
            Assert.Empty(zb.Data);

            // Cancel sets IsCanceled, and the next run ends with the interrupted message instead
            // of null.
            hr.Cancel = true;
            Assert.Equal("Процесс прерван", new History(hr).ProcessRequest());
        }

        [Fact]
        public void SecuritiesAndAccountsComeFromTheSystem()
        {
            var sr = new SecReq();
            // The securities query also returns null on success.
            Assert.Null(new Securities(sr).ProcessRequest());
            // Each exchange of an underlying is a security; the one without a price step is left out.
            Assert.Equal(new[] { "ESZ6.CME", "NQZ6.CME", "ZNZ6.CME", "ZBZ6.CME", "YMZ6.CME", "FDAX.EUREX", "OESX.EUREX", "FDAX.EUREXSIM" },
                sr.Infos.Select(i => i.Ticker + "." + i.AuxCode));
            // FDAX.EUREX is at index 5 because the list keeps the order the instruments were
            // added.
            var fdax = sr.Infos[5];
            Assert.Equal(new object[] { "EUREX", "DAX future", 0.5 }, new object[] { fdax.Group, fdax.Description, fdax.Step });
            // OESX has two steps, so its group gets the variable price step mark and its Step is
            // the first one, 0.1.
            Assert.Equal(new object[] { "EUREX (переменный шаг цены)", 0.1 }, new object[] { sr.Infos[6].Group, sr.Infos[6].Step });
            Assert.Equal(new object[] { "EUREXSIM", 1.0 }, new object[] { sr.Infos[7].Group, sr.Infos[7].Step });
            // Expected is 8, one per listed security, progress ends at 100, and results are kept
            // for 604800 seconds.
            Assert.Equal(new object[] { 8, 100, 604800 }, new object[] { sr.Expected, sr.Progress.Last(), sr.ResultTtl });

            // Every account with every route of the user's FCMs and IBs, kept where the route goes to the exchange.
            var ar = new AccReq(new Security("DAX", "FDAX", "EUREX", 0, 0.5));
            // The security is FDAX on EUREX, so only routes to EUREX count.
            Assert.Null(new Accounts(ar).ProcessRequest());
            // ACC1 uses FCM1/IB1's EUREX route T4 and ACC2 uses FCM2/IB2's Eurex; the CME routes
            // and FCM3's routes are left out.
            Assert.Equal(new[] { new Account("ACC1", "FCM1", "IB1", "T4"), new Account("ACC2", "FCM2", "IB2", "Eurex") }, ar.Accounts);
            // Expected counts the combinations checked: the two accounts times the three routes of
            // their FCM/IB pairs.
            Assert.Equal(6, ar.Expected);
        }

        /// <summary>
        /// Looks up the single EUREX or CME account for the security and starts a Trader on it,
        /// collecting every reply in a blocking queue.
        /// </summary>
        private (Trader, BlockingCollection<TraderReply>) StartTrader(Security s)
        {
            var ar = new AccReq(s);
            Assert.Null(new Accounts(ar).ProcessRequest());
            // Single() makes the test fail at once if the security has more than one fitting
            // account.
            var ctx = new TraderCtx(s, ar.Accounts.Single());
            var tr = new Trader(ctx, system.Context);
            var replies = new BlockingCollection<TraderReply>();
            // The handler is attached before trading starts, so no reply can be missed.
            tr.TraderReplyHandler += replies.Add;
            // Orders should be sent only after this status, when the trader is ready.
            ctx.Log.WaitFor(StatusType.Connected, "Исполнение заявок активировано");
            return (tr, replies);
        }

        /// <summary>
        /// Reads the next reply, which has to be an OrderUpdateReply, and checks its ids, signed
        /// rest, filled amount and incremental flag together.
        /// </summary>
        private static void AssertUpdate(BlockingCollection<TraderReply> replies, int tid, long oid, int rest, int filled, bool incremental)
        {
            var up = Next<OrderUpdateReply>(replies);
            Assert.Equal(new object[] { tid, oid, rest, filled, incremental },
                new object[] { up.TransactionId, up.OrderId, up.Rest, up.Filled, up.Incremental });
        }

        [Fact]
        public void OrderIsAcceptedFilledByATradeAndAnotherCancelled()
        {
            var (tr, replies) = StartTrader(Es);
            using (tr) {
                // 20004 ticks is 5001.0, buying 5 lots.
                int tid = tr.SendBuyOrder(20004, 5);
                var acc = Next<AcceptanceReply>(replies);
                Assert.Equal(tid, acc.TransactionId);
                long oid = acc.OrderId;
                // The first update is a full (non-incremental) state: 5 resting, none filled.
                AssertUpdate(replies, tid, oid, 5, 0, false);

                // A trade above the buy price leaves it; one below fills 3 of it.
                server.AddTrade("ESZ6", "CME", T, 5001.25, 3, "B");
                server.AddTrade("ESZ6", "CME", T, 5000.75, 3, "S");
                // The sell at 5000.75 is at or below the buy price, so 3 of 5 fill: an incremental
                // update of 2 resting and 3 filled.
                AssertUpdate(replies, tid, oid, 2, 3, true);
                var trade = Next<OwnTradeReply>(replies);
                // The fill is at the trade price, 5000.75 = 20003 ticks, at T in local time.
                Assert.Equal(new object[] { T.ToLocalTime(), oid, 20003, 3 }, new object[] { trade.DateTime, trade.OrderId, trade.Price, trade.Quantity });
                // After the fill a full update confirms the same state, this time not incremental.
                AssertUpdate(replies, tid, oid, 2, 3, false);

                // A sell is signed negative; it is cancelled, and cancelling it again fails.
                int tid2 = tr.SendSellOrder(20010, 2);
                // A sell is accepted just like a buy, with its own order id.
                long oid2 = Next<AcceptanceReply>(replies).OrderId;
                // Sells carry a negative rest: 2 lots show as -2.
                AssertUpdate(replies, tid2, oid2, -2, 0, false);
                // Cancelling sets the rest to 0 with nothing filled.
                tr.KillOrder(oid2);
                AssertUpdate(replies, tid2, oid2, 0, 0, false);
                // The order is already complete, so the second cancel is refused.
                tr.KillOrder(oid2);
                var rej = Next<RejectionReply>(replies);
                // A refused cancel has no transaction of its own, so its TransactionId is -1; the
                // text names the order and gives the server's reason.
                Assert.Equal(new object[] { -1, "Ошибка снятия заявки " + oid2 + ", order is complete" }, new object[] { rej.TransactionId, rej.Text });

                // A zero quantity is refused, and the rejection carries this order's transaction
                // id.
                int tid3 = tr.SendSellOrder(20010, 0);
                rej = Next<RejectionReply>(replies);
                Assert.Equal(tid3, rej.TransactionId);
                Assert.StartsWith("bad quantity 0 (#", rej.Text);
            }

            var ctx = new Context(new Statuses());
            // An account with no fields throws EmptyAccountException before any connection is
            // used.
            Assert.Throws<EmptyAccountException>(() => new Trader(new TraderCtx(Es, default(Account)), ctx));
            // An account without a route is refused with InvalidAccountException, even though ACC1
            // exists.
            Assert.Throws<InvalidAccountException>(() => new Trader(new TraderCtx(Es, new Account("ACC1", "FCM1", "IB1")), ctx));
        }

        [Fact]
        public void TwoTradersOfOneSecurityGetOnlyTheirOwnReplies()
        {
            // Two windows opened with no order between them.
            var (tr, replies) = StartTrader(Zb);
            // Both traders run on the same security, which is what could mix up replies.
            var (tr2, replies2) = StartTrader(Zb);
            using (tr)
            using (tr2) {
                int tid = tr.SendBuyOrder(400, 1);
                AssertUpdate(replies, tid, Next<AcceptanceReply>(replies).OrderId, 1, 0, false);
                // The second trader's queue stays empty, so replies go only to the trader that
                // sent the order.
                Assert.Empty(replies2);
            }
        }

        [Fact]
        public void StopOrderIsTriggeredByATradeAndAnotherCancelled()
        {
            var (tr, replies) = StartTrader(Ym);
            using (tr) {
                // Stop at 180000 ticks (45000.0) with limit 180001 (45000.25), buying 1.
                int tid = tr.SendBuyStopOrder(180000, 180001, 1);
                var acc = Next<AcceptanceReply>(replies);
                Assert.Equal(tid, acc.TransactionId);

                // A trade below the stop price leaves it waiting, one at the stop price turns it into an order.
                server.AddTrade("YMZ6", "CME", T, 44999.75, 1, "B");
                // The trade at 44999.75 is below the stop; the one at 45000 reaches it and fires.
                server.AddTrade("YMZ6", "CME", T, 45000, 1, "B");
                var fired = Next<StopOrderReply>(replies);
                // The order made from the stop keeps the stop's id, so StopOrderId and OrderId are
                // both the accepted id.
                Assert.Equal(new object[] { tid, acc.OrderId, acc.OrderId }, new object[] { fired.TransactionId, fired.StopOrderId, fired.OrderId });
                AssertUpdate(replies, tid, acc.OrderId, 1, 0, false);

                // Sell stop at 179000 ticks with limit 178999, for 4 lots.
                int tid2 = tr.SendSellStopOrder(179000, 178999, 4);
                var acc2 = Next<AcceptanceReply>(replies);
                tr.KillStopOrder(acc2.OrderId);
                var killed = Next<StopOrderReply>(replies);
                // A stop cancelled before it fires has produced no order, so its OrderId is 0.
                Assert.Equal(new object[] { tid2, acc2.OrderId, 0L }, new object[] { killed.TransactionId, killed.StopOrderId, killed.OrderId });
            }
        }

        #region Test doubles of the program's side

        /// <summary>
        /// Stands in for the program's deal history request: it hands out the given stream requests
        /// in order and ignores Complete and SetError.
        /// </summary>
        private sealed class HistReq : DealHistoryRequest
        {
            private readonly StreamDataRequest[] requests;
            public HistReq(params StreamDataRequest[] requests) { this.requests = requests; }
            /// <summary>
            /// Only sets the base class's IsCanceled, which History checks while it runs.
            /// </summary>
            public bool Cancel { set { IsCanceled = value; } }
            /// <summary>
            /// Iterates the requests in the order they were passed to the constructor.
            /// </summary>
            public override IEnumerator<StreamDataRequest> GetEnumerator() { return ((IEnumerable<StreamDataRequest>)requests).GetEnumerator(); }
            public override void Complete() { }
            public override void SetError(string text) { }
        }

        #endregion
    }
}
