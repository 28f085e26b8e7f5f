/*
 * Tests the SmartCom connector classes end to end against an in-process StServerHost, started once
 * by SmartComServer and shared by the tests of SmartComTests. The fixture opens the host with one
 * login and two portfolios, initializes the connector's static state with a Context that logs into
 * its Statuses, and logs in. Each test class instance adds the symbols it needs, then drives
 * providers, request processors or a Trader and checks what arrives, with prices turned into ticks
 * by each security's step. Since the connection is static, a test that logs in with a wrong
 * password has to log in again with the right one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using qsc.SmartCom;
using SmartCOM3Lib;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using Xunit;
using Tests.Connectors;
using static Tests.Connectors.Waits;
using Settings = qsc.SmartCom.Settings;

namespace Tests.SmartCom
{
    /// <summary>
    /// The SmartCOM server of srvlist.ini's default entry, played by the stand-in of stubs/SmartCOM3Lib,
    /// with the connector's static connection (SmartCom) up to it for all tests of the class.
    /// </summary>
    public sealed class SmartComServer : IDisposable
    {
        /// <summary>
        /// Tests use the host to set books, add ticks and info, and inspect the orders it holds.
        /// </summary>
        public readonly StServerHost Host;
        public readonly Statuses Log = new Statuses();

        public SmartComServer()
        {
            var srv = new SCServer(new Settings().Server);
            // The host listens at the address and port of the default server entry, and accepts
            // only trader/secret.
            Host = new StServerHost(srv.Address, srv.Port, "trader", "secret");
            // Two portfolios on different boards: accounts for a security are picked by its board.
            Host.AddPortfolio("BP1-RTS", "RTS_FUT");
            Host.AddPortfolio("BP1-MICEX", "MICEX_SHR");
            // Initialize has to come before Connect, which starts the login by setting Settings.
            qsc.SmartCom.SmartCom.Initialize(new Context(Log));
            Connect("secret");
        }

        /// <summary>
        /// Only the password varies; every login uses the "trader" name.
        /// </summary>
        public void Connect(string password)
        {
            qsc.SmartCom.SmartCom.Settings = new Settings { Login = "trader", Password = password };
        }

        public void Dispose()
        {
            // The connector stops before the host is disposed, so it closes while the host still
            // answers.
            qsc.SmartCom.SmartCom.Stop();
            Host.Dispose();
        }
    }

    /// <summary>
    /// qsc.SmartCom's own classes below SmartComConnector (Mono can't load SmartComConnector: IConfigurable
    /// names a WPF type), against the stand-in SmartCOM server running in this process.
    /// </summary>
    public sealed class SmartComTests : IClassFixture<SmartComServer>
    {
        /// <summary>
        /// RI steps by 10, so 101010 is 10101 ticks.
        /// </summary>
        private static readonly Security Ri = new Security("RTS-12.26", "RIZ6", "RTS_FUT", 0, 10);
        private static readonly Security Si = new Security("Si-12.26", "SiZ6", "RTS_FUT", 0, 1);
        /// <summary>
        /// GAZP has Id 10 and step 0.01, so volumes are counted in lots of 10 and prices in
        /// hundredths.
        /// </summary>
        private static readonly Security Gazp = new Security("Газпром", "GAZP", "MICEX_SHR", 10, 0.01);
        /// <summary>
        /// T has no kind, and deal times come back unchanged, with no local conversion.
        /// </summary>
        private static readonly DateTime T = new DateTime(2026, 12, 14, 10, 0, 1, 250);

        private readonly SmartComServer server;
        private readonly StServerHost host;

        public SmartComTests(SmartComServer server)
        {
            this.server = server;
            host = server.Host;
            // xUnit runs this constructor before every test, so these symbols are added to the
            // host each time; RIZ6 and SiZ6 expire 90 days on.
            host.AddSymbol("RIZ6", "RTS-12.26", "Фьючерс RTS", "FUT", "RTS_FUT", 0, 10, 1, DateTime.Today.AddDays(90));
            host.AddSymbol("SiZ6", "Si-12.26", "Фьючерс Si", "FUT", "RTS_FUT", 0, 1, 1, DateTime.Today.AddDays(90));
            // GAZP gives 2 decimals, step 0.01 and lot 10, and has no expiry.
            host.AddSymbol("GAZP", "Газпром", "Газпром ао", "TQBR", "MICEX_SHR", 2, 0.01, 10);
        }

        [Fact]
        public void ConnectsWithTheRightLoginAndIsRefusedAWrongPassword()
        {
            // Waits for the login that the fixture started.
            server.Log.WaitFor(StatusType.Connected, "Соединение установлено");

            server.Log.Clear();
            server.Connect("wrong");
            server.Log.WaitFor(StatusType.Disconnected, "Соединение разорвано");
            // The text is the host's own refusal for a wrong password.
            server.Log.WaitFor(StatusType.Error, "Bad user name or password");

            // Logs in again so later tests have a connection.
            server.Connect("secret");
            server.Log.WaitFor(StatusType.Connected, "Соединение установлено");
        }

        [Fact]
        public void BookReachesQuotesTrimmedToItsFilledLevels()
        {
            // Three bids and two asks: the row without a third ask is cut off.
            host.SetBook("RIZ6", new[] { (101010.0, 3.0), (101020, 5) }, new[] { (101000.0, 7.0), (100990, 2), (100980, 1) });
            var r = new Req(StreamDataRequestType.Quotes, Ri);
            var p = new QuotesProvider();
            try {
                p.Subscribe(r);
                // Waits for the subscription, so the book it reads is the one set above.
                r.Log.WaitFor(StatusType.Connected, "Подписка создана");
                var q = r.Next<Quotes>();
                // 101020/10 = 10102 and 101010 → 10101 on the ask side; bids 101000, 100990 and
                // 100980 become 10100, 10099 and 10098.
                Assert.Equal(new[] { 10102, 10101, 10100, 10099, 10098 }, Enumerable.Range(0, q.Count).Select(i => q[i].Price));
                Assert.Equal(new[] { 5, 3, 7, 2, 1 }, Enumerable.Range(0, q.Count).Select(i => q[i].Volume));
                Assert.Equal(new[] { QuoteType.Ask, QuoteType.BestAsk, QuoteType.BestBid, QuoteType.Bid, QuoteType.Bid },
                    Enumerable.Range(0, q.Count).Select(i => q[i].Type).ToArray());
                // The best ask is at index 1 and the best bid at index 2.
                Assert.Equal(new[] { 10101, 10100, 1, 2 }, new[] { q.Ask, q.Bid, q.AskIndex, q.BidIndex });

                // No offers left: the ask side is empty.
                host.SetBook("RIZ6", new (double, double)[0], new[] { (101000.0, 4.0) });
                q = r.Next<Quotes>();
                // With no asks, Ask is int.MaxValue and AskIndex is -1; the single bid 10100 is at
                // index 0.
                Assert.Equal(new[] { 1, int.MaxValue, 10100, -1, 0 }, new[] { q.Count, q.Ask, q.Bid, q.AskIndex, q.BidIndex });

                host.SetBook("RIZ6", new (double, double)[0], new (double, double)[0]);
                // A book with no levels on either side still arrives, as an empty Quotes.
                Assert.Equal(0, r.Next<Quotes>().Count);
            }
            finally { p.Dispose(); }
        }

        [Fact]
        public void TicksReachTheDealsRequestOfTheirSymbolOnly()
        {
            var ri = new Req(StreamDataRequestType.Deals, Ri);
            var gazp = new Req(StreamDataRequestType.Deals, Gazp);
            var p = new DealsProvider();
            try {
                // Both requests share one provider, so each tick has to be routed to its own
                // symbol's request.
                p.Subscribe(ri);
                p.Subscribe(gazp);
                ri.Log.WaitFor(StatusType.Connected, "Подписка создана");
                gazp.Log.WaitFor(StatusType.Connected, "Подписка создана");

                // A security with Id above 1 gets the volume in lots of Id.
                host.AddTick("GAZP", T, 123.45, 100, StOrder_Action.StOrder_Action_Buy);
                // AddTick returns the tick's id, and it becomes the Deal's Id unchanged; a Short
                // action maps to DealType.Sell.
                long id = host.AddTick("RIZ6", T, 101010, 3, StOrder_Action.StOrder_Action_Short);
                var d = ri.Next<Deal>();
                // 101010 / 10 = 10101 ticks, volume 3 as given since RI's Id is 0.
                Assert.Equal(new object[] { T, id, 10101, 3, DealType.Sell }, new object[] { d.DateTime, d.Id, d.Price, d.Volume, d.Type });
                var g = gazp.Next<Deal>();
                // 123.45 / 0.01 = 12345 ticks, and 100 shares / Id 10 = 10 lots.
                Assert.Equal(new object[] { 12345, 10, DealType.Buy }, new object[] { g.Price, g.Volume, g.Type });
                // The GAZP tick did not reach RI's request.
                Assert.Empty(ri.Data);

                p.Unsubscribe(ri);
                ri.Log.WaitFor(StatusType.Disconnected, "Подписка отменена");
                // Unsubscribing twice throws, since the request is no longer held.
                Assert.Throws<NotSubscribedException>(() => p.Unsubscribe(ri));
            }
            finally { p.Dispose(); }
        }

        [Fact]
        public void AuxInfoComesWhenTotalsInterestOrLimitsChange()
        {
            // Asks 4 + 6 give AskTotal 10 and the one bid of 9 gives BidTotal 9; the tick sets the
            // price 90010.
            host.SetBook("SiZ6", new[] { (90010.0, 4.0), (90011, 6) }, new[] { (90009.0, 9.0) });
            host.AddTick("SiZ6", T, 90010, 2, StOrder_Action.StOrder_Action_Buy);
            // Open interest 150000, high limit 95000, low limit 85000.
            host.SetInfo("SiZ6", 150000, 95000, 85000);
            var r = new Req(StreamDataRequestType.AuxInfo, Si);
            var p = new AuxInfoProvider();
            try {
                p.Subscribe(r);
                // The first AuxInfo already carries the book totals, the last price and the info
                // set before subscribing.
                var a = r.Next<AuxInfo>();
                Assert.Equal(new object[] { T, 90010, 10, 9, 150000, 95000, 85000 },
                    new object[] { a.DateTime, a.Price, a.AskTotal, a.BidTotal, a.OI, a.HiLimit, a.LoLimit });

                // A tick alone changes none of them: only the new open interest brings the next one.
                host.AddTick("SiZ6", T.AddSeconds(1), 90011, 1, StOrder_Action.StOrder_Action_Sell);
                // Only the open interest changes here, and that brings the next AuxInfo.
                host.SetInfo("SiZ6", 150001, 95000, 85000);
                a = r.Next<AuxInfo>();
                // The price from the earlier tick comes along with the new open interest.
                Assert.Equal(new[] { 90011, 150001 }, new[] { a.Price, a.OI });
            }
            finally { p.Dispose(); }
        }

        [Fact]
        public void SecuritiesAndAccountsComeFromTheServer()
        {
            // Expired ten days ago, so the list leaves it out.
            host.AddSymbol("RIU6", "RTS-9.26", "Фьючерс RTS", "FUT", "RTS_FUT", 0, 10, 1, DateTime.Today.AddDays(-10));
            // The MICEX_BOND board is not among the listed ones, so this symbol is left out.
            host.AddSymbol("BOND", "Облигация", "Облигация", "EQOB", "MICEX_BOND", 2, 0.01, 1);
            var sr = new SecReq();
            // Process returns null on success.
            Assert.Null(new Securities(sr).Process());
            // The expired future and the board outside the list are left out; the step is the
            // server's only on RTS_FUT, elsewhere it comes from the decimals.
            Assert.Equal(new[] { "RIZ6", "SiZ6", "GAZP" }, sr.Infos.Select(i => i.Ticker));
            var gazp = sr.Infos[2];
            Assert.Equal(new object[] { "Т+ Акции и ДР", "Газпром", "MICEX_SHR", 10, 0.01 },
                new object[] { gazp.Group, gazp.Description, gazp.AuxCode, gazp.Id, gazp.Step });
            // On RTS_FUT the server's step 10 is used, and Id 0 comes from the symbol's lot of 1.
            Assert.Equal(new object[] { "Фьючерсы", 0, 10.0 }, new object[] { sr.Infos[0].Group, sr.Infos[0].Id, sr.Infos[0].Step });
            // Expected is 5, which counts the two left-out symbols too: five symbols were looked
            // at, three kept.
            Assert.Equal(new object[] { 5, 100, 604800 }, new object[] { sr.Expected, sr.Progress.Last(), sr.ResultTtl });

            var ar = new AccReq(Ri);
            Assert.Null(new Accounts(ar).Process());
            // Only the RTS_FUT portfolio fits RI; BP1-MICEX is on another board.
            Assert.Equal(new[] { new Account("BP1-RTS", "Broker") }, ar.Accounts);
        }

        private static (Trader, BlockingCollection<TraderReply>) StartTrader(Security s, string portfolio)
        {
            // The account carries only the portfolio name, which is enough for this trader.
            var ctx = new TraderCtx(s, new Account(portfolio));
            var tr = new Trader(ctx);
            var replies = new BlockingCollection<TraderReply>();
            tr.TraderReplyHandler += replies.Add;
            // Orders should be sent only once this status has come.
            ctx.Log.WaitFor(StatusType.Connected, "Исполнение заявок активировано");
            return (tr, replies);
        }

        [Fact]
        public void OrderIsAcceptedFilledByATickAndAnotherCancelled()
        {
            var (tr, replies) = StartTrader(Ri, "BP1-RTS");
            using (tr) {
                // 10100 ticks × 10 = 101000, buying 5.
                int tid = tr.SendBuyOrder(10100, 5);
                // A limit order here gives no AcceptanceReply: the first reply is already an
                // update with 5 resting.
                var up = Next<OrderUpdateReply>(replies);
                Assert.Equal(new object[] { tid, 5, 0 }, new object[] { up.TransactionId, up.Rest, up.Filled });
                long no = up.OrderId;
                // The server has given the order a number, so it is not 0.
                Assert.NotEqual(0, no);

                // A sell tick below the buy order's price fills 3 of it.
                host.AddTick("RIZ6", T, 100990, 3, StOrder_Action.StOrder_Action_Sell);
                // The sell tick at 100990 is below the buy price of 101000, so 3 fill and 2 rest.
                up = Next<OrderUpdateReply>(replies);
                Assert.Equal(new object[] { no, 2, 3 }, new object[] { up.OrderId, up.Rest, up.Filled });
                var trade = Next<OwnTradeReply>(replies);
                // The fill is at the tick's price, 100990 = 10099 ticks, at T unchanged.
                Assert.Equal(new object[] { T, no, 10099, 3 }, new object[] { trade.DateTime, trade.OrderId, trade.Price, trade.Quantity });

                // A sell is signed negative; it is cancelled by the id the server gave it.
                int tid2 = tr.SendSellOrder(10110, 2);
                up = Next<OrderUpdateReply>(replies);
                Assert.Equal(new object[] { tid2, -2, 0 }, new object[] { up.TransactionId, up.Rest, up.Filled });
                // The host stores the real price: 10110 ticks × step 10 = 101100.0, found by the
                // order's cookie, which is its transaction id.
                Assert.Equal(101100.0, host.Orders.Single(o => o.Cookie == tid2).Price);
                // Cancels by the server's order number taken from the update.
                tr.KillOrder(up.OrderId);
                var killed = Next<OrderUpdateReply>(replies);
                // The cancelled order reports 0 resting and 0 filled.
                Assert.Equal(new object[] { tid2, up.OrderId, 0, 0 }, new object[] { killed.TransactionId, killed.OrderId, killed.Rest, killed.Filled });
                // The trader drops the done order from its list just after handing on the reply,
                // on the server's event thread: a second kill finds none once that has run.
                ConnectorException ex = null;
                // Tries the kill again and again until it throws, for at most Wait, since the
                // order leaves the list only after the reply has been handed on.
                SpinWait.SpinUntil(() => {
                    try { tr.KillOrder(up.OrderId); } catch (ConnectorException x) { ex = x; }
                    return ex != null;
                }, Wait);
                // ex is null if no throw came in time, and then the assert fails.
                Assert.Contains(up.OrderId + " в локальном списке не найдена", ex?.Message);
            }

            // A portfolio of only whitespace counts as empty.
            Assert.Throws<EmptyAccountException>(() => new Trader(new TraderCtx(Ri, new Account(" "))));
            // A portfolio the server doesn't know: the order fails.
            var (bad, badReplies) = StartTrader(Ri, "NONE");
            using (bad) {
                // The order fails at the host and comes back as a rejection with its own
                // transaction id.
                int tid = bad.SendBuyOrder(10100, 1);
                Assert.Equal(tid, Next<RejectionReply>(badReplies).TransactionId);
            }
        }

        [Fact]
        public void StopOrderIsTriggeredByATickAndAnotherCancelled()
        {
            var (tr, replies) = StartTrader(Si, "BP1-RTS");
            using (tr) {
                // Stop at 90100 with limit 90102 on Si, step 1, buying 1.
                int tid = tr.SendBuyStopOrder(90100, 90102, 1);
                var acc = Next<AcceptanceReply>(replies);
                Assert.Equal(tid, acc.TransactionId);

                // A tick below the stop price leaves it waiting, one at the stop price triggers it.
                host.AddTick("SiZ6", T, 90099, 1, StOrder_Action.StOrder_Action_Buy);
                host.AddTick("SiZ6", T, 90100, 1, StOrder_Action.StOrder_Action_Buy);
                // 90099 is below the stop and leaves it waiting; 90100 reaches it, and the
                // StopOrderReply links the stop to the new order.
                var fired = Next<StopOrderReply>(replies);
                Assert.Equal(new object[] { tid, acc.OrderId }, new object[] { fired.TransactionId, fired.StopOrderId });
                var up = Next<OrderUpdateReply>(replies);
                // The order made from the stop carries the stop's transaction id and 1 resting.
                Assert.Equal(new object[] { tid, fired.OrderId, 1 }, new object[] { up.TransactionId, up.OrderId, up.Rest });
                // The order sent to the host has the limit price, 90102, not the stop price.
                Assert.Equal(90102.0, host.Orders.Single(o => o.No == fired.OrderId).Price);

                int tid2 = tr.SendSellStopOrder(89000, 88990, 4);
                var acc2 = Next<AcceptanceReply>(replies);
                tr.KillStopOrder(acc2.OrderId);
                var killed = Next<StopOrderReply>(replies);
                // A stop cancelled before it fires made no order, so its OrderId is 0.
                Assert.Equal(new object[] { tid2, acc2.OrderId, 0L }, new object[] { killed.TransactionId, killed.StopOrderId, killed.OrderId });
            }
        }
    }
}
