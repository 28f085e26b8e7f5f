/*
 * Runs qsc.Quik's classes against an in-process agent. xUnit builds a new instance for each test,
 * so each test gets its own Agent in a unique folder and an AgentManager pointed at that folder
 * through Settings. Tests feed the agent books, deals, securities and accounts, then check what
 * the providers, Securities, Accounts, History and Trader deliver through the doubles of
 * Tests.Connectors and the nested request classes. The asserts show prices reaching requests
 * divided by the security's step, and trader prices reaching the agent multiplied by it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using qsc.Quik;
using QuikAgent;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using Xunit;
using Tests.Connectors;
using static Tests.Connectors.Waits;

namespace Tests.Quik
{
    /// <summary>
    /// qsc.Quik's own classes below QuikConnector (Mono can't load QuikConnector's WPF member),
    /// against the agent stand-in of stubs/QuikAgent running in this process.
    /// </summary>
    public sealed class QuikTests : IDisposable
    {
        /// <summary>
        /// Runs before any test instance exists, so the PresentationFramework resolution is in
        /// place before the qsc.Quik types load.
        /// </summary>
        static QuikTests() { MonoWpf.Ensure(); }

        /// <summary>
        /// The asserts expect Ri prices divided by 10 (101010 → 10101) and Gazp prices divided by
        /// 0.01 (123.45 → 12345).
        /// </summary>
        private static readonly Security Ri = new Security("RTS-12.26", "RIZ6", "SPBFUT", 0, 10);
        private static readonly Security Gazp = new Security("Газпром", "GAZP", "TQBR", 0, 0.01);
        /// <summary>
        /// T carries 250 ms, so the DateTime equality asserts also check the milliseconds.
        /// </summary>
        private static readonly DateTime T = new DateTime(2026, 12, 14, 10, 0, 1, 250);

        private readonly Statuses log = new Statuses();
        /// <summary>
        /// A fresh folder per test keeps the agents of separate tests apart.
        /// </summary>
        private readonly string folder = @"C:\QUIK\" + Guid.NewGuid().ToString("N");
        private readonly Agent agent;
        private readonly AgentManager amgr;

        public QuikTests()
        {
            agent = new Agent(folder, new Version(8, 11, 2));
            amgr = new AgentManager(new Context(log));
            // Nothing else is called before the first test waits for Connected, so assigning
            // Settings is what starts the connection.
            amgr.Settings = new qsc.Quik.Settings { QuikFolder = folder };
        }

        public void Dispose()
        {
            // The manager goes first. Disposing the agent while the manager still runs is what the
            // first test does to raise the stop errors.
            amgr.Dispose();
            agent.Dispose();
        }

        /// <summary>
        /// A ring stream counts from what its buffer holds when its loop starts, just after the status
        /// that tells it started: items fed in that moment are not delivered, so a test lets it begin.
        /// </summary>
        private static void LetRingStart()
        {
            // A fixed pause, because no signal tells when the loop has taken its starting
            // position.
            Thread.Sleep(100);
        }

        [Fact]
        public void ConnectsToTheAgentAndNoticesItStopping()
        {
            // WaitFor also finds statuses logged earlier, so the order of these two waits doesn't
            // matter.
            log.WaitFor(StatusType.Connected, "Соединение установлено");
            log.WaitFor(StatusType.Information, "Подключение к QUIK 8.11.2...");
            Assert.NotNull(amgr.CmdChannel);

            // Stopping the agent under a live manager gives an Error status followed by
            // Disconnected.
            agent.Dispose();
            log.WaitFor(StatusType.Error, "Агент остановлен");
            log.WaitFor(StatusType.Disconnected, "Соединение разорвано");

            // A folder no agent serves.
            var other = new Statuses();
            var m = new AgentManager(new Context(other));
            m.Settings = new qsc.Quik.Settings { QuikFolder = folder + "-none" };
            other.WaitFor(StatusType.Error, "Терминал по заданному пути не запущен");
            m.Dispose();
        }

        [Fact]
        public void BookReachesQuotesWithBestAskAboveBestBid()
        {
            // From the asserts, positive volumes are offers and negative ones are bids. Sorted
            // from the highest price: 10102, 10101, 10100, 10099. The best ask is the lowest offer
            // (index 1) and the best bid is the highest bid (index 2).
            agent.SetBook("RIZ6", "SPBFUT", (101010, 3), (101020, 5), (101000, -7), (100990, -2));
            var r = new Req(StreamDataRequestType.Quotes, Ri);
            using (new QuotesProvider(amgr, r)) {
                // The first Quotes can come before the Connected status, which WaitFor still finds
                // afterwards.
                var q = r.Next<Quotes>();
                r.Log.WaitFor(StatusType.Connected, "Соединение установлено");
                Assert.Equal(new[] { 10102, 10101, 10100, 10099 }, Enumerable.Range(0, q.Count).Select(i => q[i].Price).ToArray());
                Assert.Equal(new[] { 5, 3, 7, 2 }, Enumerable.Range(0, q.Count).Select(i => q[i].Volume).ToArray());
                Assert.Equal(new[] { QuoteType.Ask, QuoteType.BestAsk, QuoteType.BestBid, QuoteType.Bid },
                    Enumerable.Range(0, q.Count).Select(i => q[i].Type).ToArray());
                Assert.Equal(10101, q.Ask);
                Assert.Equal(10100, q.Bid);
                Assert.Equal(1, q.AskIndex);
                Assert.Equal(2, q.BidIndex);

                // No offers left: the ask side is empty as in Quotes.Empty.
                agent.SetBook("RIZ6", "SPBFUT", (101000, -4));
                // The new SetBook replaces the whole book, so one bid level remains. AskIndex is
                // -1 and Ask equals Quotes.Empty.Ask.
                q = r.Next<Quotes>();
                Assert.Equal(1, q.Count);
                Assert.Equal(Quotes.Empty.Ask, q.Ask);
                Assert.Equal(-1, q.AskIndex);
                Assert.Equal(10100, q.Bid);
                Assert.Equal(0, q.BidIndex);
            }
            // Leaving the using block disposes the provider, which logs Disconnected.
            r.Log.WaitFor(StatusType.Disconnected, "Соединение разорвано");
        }

        [Fact]
        public void FedDealsReachTheRequestOfTheirSecurityOnly()
        {
            var ri = new Req(StreamDataRequestType.Deals, Ri);
            var gazp = new Req(StreamDataRequestType.Deals, Gazp);
            // One DealsProvider serves both requests.
            var dp = new DealsProvider(amgr);
            dp.Subscribe(ri);
            dp.Subscribe(gazp);
            ri.Log.WaitFor(StatusType.Connected, "Подписка создана");
            gazp.Log.WaitFor(StatusType.Connected, "Подписка создана");
            LetRingStart();

            // The Gazp deal is fed first. The empty ri queue checked below shows that it reached
            // only gazp. OI (150000) arrives unchanged, while the price is divided by 10.
            agent.AddDeal("GAZP", "TQBR", T, 123.45, 10, (int)DealType.Sell, 0);
            long id = agent.AddDeal("RIZ6", "SPBFUT", T, 101010, 3, (int)DealType.Buy, 150000);
            var d = ri.Next<Deal>();
            Assert.Equal(new object[] { T, id, 10101, 3, DealType.Buy, 150000 },
                new object[] { d.DateTime, d.Id, d.Price, d.Volume, d.Type, d.OI });
            var g = gazp.Next<Deal>();
            Assert.Equal(12345, g.Price);
            Assert.Equal(DealType.Sell, g.Type);
            Assert.Empty(ri.Data);

            dp.Unsubscribe(ri);
            ri.Log.WaitFor(StatusType.Disconnected, "Подписка отменена");
            // A second Unsubscribe of the same request throws NotSubscribedException.
            Assert.Throws<NotSubscribedException>(() => dp.Unsubscribe(ri));
            dp.Unsubscribe(gazp);
        }

        [Fact]
        public void AuxInfoReachesItsRequest()
        {
            var r = new Req(StreamDataRequestType.AuxInfo, Ri);
            using (new AuxInfoProvider(amgr, r)) {
                r.Log.WaitFor(StatusType.Connected, "Соединение установлено");
                LetRingStart();
                // The price and both limits are divided by 10 (105000 → 10500, 97000 → 9700). The
                // totals and OI pass unchanged.
                agent.SetAuxInfo("RIZ6", "SPBFUT", T, 101010, 1200, 900, 150000, 105000, 97000);
                var a = r.Next<AuxInfo>();
                Assert.Equal(new object[] { T, 10101, 1200, 900, 150000, 10500, 9700 },
                    new object[] { a.DateTime, a.Price, a.AskTotal, a.BidTotal, a.OI, a.HiLimit, a.LoLimit });
            }
        }

        [Fact]
        public void SecuritiesListCompletesWithWhatTheAgentHolds()
        {
            agent.AddSecurity("RIZ6", "SPBFUT", "RTS-12.26", "Фьючерсы", 10);
            agent.AddSecurity("GAZP", "TQBR", "Газпром", "Акции", 0);
            // Enough to need several rounds of the transfer.
            for (int i = 0; i < 150; i++)
                agent.AddSecurity("T" + i, "TQBR", "Бумага " + i, "Акции", 0.01);

            var req = new SecReq();
            new Securities(amgr, req).ProcessRequest();
            Assert.Null(req.Error);
            Assert.True(req.Completed);
            Assert.Equal(152, req.Expected);
            Assert.Equal(152, req.Infos.Count);
            var ri = req.Infos[0];
            Assert.Equal(new object[] { "Фьючерсы", "RTS-12.26", "RIZ6", "SPBFUT", 10.0 },
                new object[] { ri.Group, ri.Description, ri.Ticker, ri.AuxCode, ri.Step });
            // A step of 0 is unknown: the group says so.
            Assert.Equal("{ неизвестный шаг цены } – Акции", req.Infos[1].Group);
            Assert.Equal("T149", req.Infos[151].Ticker);
        }

        [Fact]
        public void AccountsOfTheSecurityClassComplete()
        {
            // The third field lists classes between bars, and only the first account lists SPBFUT.
            // The expected Account puts the agent's second field first.
            agent.AddAccount("SPBFUT000000", "SPBFUT00ABC", "|SPBFUT|SPBOPT|");
            agent.AddAccount("MC0000000000", "L01-00000F00", "|TQBR|");

            var req = new AccReq(Ri);
            new Accounts(amgr, req).ProcessRequest();
            Assert.True(req.Completed);
            Assert.Equal(new[] { new Account("SPBFUT00ABC", "SPBFUT000000") }, req.Accounts);

            // Without an aux code every account fits.
            req = new AccReq(new Security("Все", "ALL", null, 0, 1));
            new Accounts(amgr, req).ProcessRequest();
            Assert.Equal(new[] { "SPBFUT00ABC", "L01-00000F00" }, req.Accounts.Select(a => a[0]));
        }

        [Fact]
        public void DealHistoryGivesEachRequestedSecurityItsDeals()
        {
            // Expected counts all 3 agent deals, including the Gazp one, but ri gets only the two
            // RIZ6 deals, in order, each price divided by 10.
            long id1 = agent.AddDeal("RIZ6", "SPBFUT", T, 101000, 1, (int)DealType.Buy, 1);
            agent.AddDeal("GAZP", "TQBR", T, 123.45, 10, (int)DealType.Sell, 0);
            long id2 = agent.AddDeal("RIZ6", "SPBFUT", T.AddSeconds(1), 101010, 2, (int)DealType.Sell, 3);

            var ri = new Req(StreamDataRequestType.Deals, Ri);
            var req = new HistReq(ri);
            new History(amgr, req).ProcessRequest();
            Assert.Null(req.Error);
            Assert.True(req.Completed);
            Assert.Equal(3, req.Expected);
            var deals = ri.Data.Cast<Deal>().ToArray();
            Assert.Equal(new[] { id1, id2 }, deals.Select(d => d.Id));
            Assert.Equal(new[] { 10100, 10101 }, deals.Select(d => d.Price));

            // A cancelled request stops with an error.
            req = new HistReq(new Req(StreamDataRequestType.Deals, Ri)) { Cancel = true };
            new History(amgr, req).ProcessRequest();
            Assert.Equal("Процесс прерван", req.Error);
            Assert.False(req.Completed);
        }

        /// <summary>
        /// The handler is attached before the Connected wait and the ring pause, so replies sent
        /// early are not missed.
        /// </summary>
        private (Trader, BlockingCollection<TraderReply>) StartTrader(Security s, Account account)
        {
            var ctx = new TraderCtx(s, account);
            var tr = new Trader(amgr, ctx);
            var replies = new BlockingCollection<TraderReply>();
            tr.TraderReplyHandler += replies.Add;
            ctx.Log.WaitFor(StatusType.Connected, "Исполнение заявок активировано");
            LetRingStart();
            return (tr, replies);
        }

        private void FeedInstrumentAndAccount()
        {
            agent.AddSecurity("RIZ6", "SPBFUT", "RTS-12.26", "Фьючерсы", 10);
            agent.AddAccount("SPBFUT000000", "SPBFUT00ABC", "|SPBFUT|");
        }

        [Fact]
        public void OrderIsAcceptedFilledByAFedDealAndAnotherCancelled()
        {
            FeedInstrumentAndAccount();
            var (tr, replies) = StartTrader(Ri, new Account("SPBFUT00ABC", "CL01"));
            using (tr) {
                // 10100 reaches the agent as 101000.0. The client code is expected as CL01, then
                // "//", then Context's AppName and the first two parts of AppVersion.
                int tid = tr.SendBuyOrder(10100, 5);
                var acc = Next<AcceptanceReply>(replies);
                Assert.Equal(tid, acc.TransactionId);
                var up = Next<OrderUpdateReply>(replies);
                // Rest is 5 for this buy and -2 for the sell below, so its sign follows the side.
                Assert.Equal(new object[] { tid, acc.OrderId, 5, 0 }, new object[] { up.TransactionId, up.OrderId, up.Rest, up.Filled });
                var o = agent.Orders.Single();
                Assert.Equal(new object[] { "SPBFUT00ABC", "CL01//TaldaNix 1.2", true, 101000.0 },
                    new object[] { o.Account, o.ClientCode, o.Buy, o.Price });

                // A sell deal below the buy order's price fills 3 of it.
                agent.AddDeal("RIZ6", "SPBFUT", T, 100990, 3, (int)DealType.Sell, 0);
                up = Next<OrderUpdateReply>(replies);
                Assert.Equal(new object[] { acc.OrderId, 2, 3 }, new object[] { up.OrderId, up.Rest, up.Filled });
                var trade = Next<OwnTradeReply>(replies);
                Assert.Equal(new object[] { OwnTradeSource.Quote, T, acc.OrderId, 10099, 3 },
                    new object[] { trade.Source, trade.DateTime, trade.OrderId, trade.Price, trade.Quantity });

                int tid2 = tr.SendSellOrder(10110, 2);
                var acc2 = Next<AcceptanceReply>(replies);
                up = Next<OrderUpdateReply>(replies);
                Assert.Equal(-2, up.Rest);
                // Killing gives an update with Rest 0 and Filled 0. A second kill throws
                // ConnectorException whose message names the order id.
                tr.KillOrder(acc2.OrderId);
                // A cancelled order is an update with nothing left, not a rejection.
                up = Next<OrderUpdateReply>(replies);
                Assert.Equal(new object[] { tid2, acc2.OrderId, 0, 0 }, new object[] { up.TransactionId, up.OrderId, up.Rest, up.Filled });
                var ex = Assert.Throws<ConnectorException>(() => tr.KillOrder(acc2.OrderId));
                Assert.Contains(acc2.OrderId + " не найдена", ex.Message);
            }
        }

        [Fact]
        public void StopOrderIsPlacedTriggeredByAFedPriceAndAnotherCancelled()
        {
            FeedInstrumentAndAccount();
            var (tr, replies) = StartTrader(Ri, new Account("SPBFUT00ABC", "CL01"));
            using (tr) {
                // The stop price 10110 (101100) triggers, and the order price 10112 (101120) is
                // placed. State is 1 here and -4 for the 4-lot sell below, then 0 once killed.
                // OrderId stays 0 until the stop fires.
                int tid = tr.SendBuyStopOrder(10110, 10112, 1);
                var placed = Next<StopOrderReply>(replies);
                Assert.Equal(new object[] { tid, 1, 0L }, new object[] { placed.TransactionId, placed.State, placed.OrderId });

                // A deal below the stop price leaves it waiting, one at the stop price triggers it.
                agent.AddDeal("RIZ6", "SPBFUT", T, 101090, 1, (int)DealType.Buy, 0);
                agent.AddDeal("RIZ6", "SPBFUT", T, 101100, 1, (int)DealType.Buy, 0);
                var fired = Next<StopOrderReply>(replies);
                Assert.Equal(placed.StopOrderId, fired.StopOrderId);
                Assert.NotEqual(0L, fired.OrderId);
                var up = Next<OrderUpdateReply>(replies);
                Assert.Equal(new object[] { tid, fired.OrderId, 1 }, new object[] { up.TransactionId, up.OrderId, up.Rest });
                // !o.IsStop picks the placed limit order rather than the stop entry.
                Assert.Equal(101120.0, agent.Orders.Single(o => o.Id == fired.OrderId && !o.IsStop).Price);

                int tid2 = tr.SendSellStopOrder(10000, 9990, 4);
                var placed2 = Next<StopOrderReply>(replies);
                Assert.Equal(-4, placed2.State);
                tr.KillStopOrder(placed2.StopOrderId);
                var killed = Next<StopOrderReply>(replies);
                Assert.Equal(new object[] { tid2, placed2.StopOrderId, 0, 0L },
                    new object[] { killed.TransactionId, killed.StopOrderId, killed.State, killed.OrderId });
            }
        }

        [Fact]
        public void MistakesAreRefused()
        {
            // An account without its two fields (trade account and client code).
            Assert.Throws<EmptyAccountException>(() => new Trader(amgr, new TraderCtx(Ri, new Account())));
            Assert.Throws<InvalidAccountException>(() => new Trader(amgr, new TraderCtx(Ri, new Account("SPBFUT00ABC"))));

            // An instrument the terminal doesn't know: the agent rejects the transaction.
            FeedInstrumentAndAccount();
            // The agent knows only RIZ6, so a Gazp order comes back as a RejectionReply that names
            // the ticker and the class.
            var (tr, replies) = StartTrader(Gazp, new Account("SPBFUT00ABC", "CL01"));
            using (tr) {
                int tid = tr.SendBuyOrder(12345, 1);
                var rej = Next<RejectionReply>(replies);
                Assert.Equal(tid, rej.TransactionId);
                Assert.Equal("Неизвестный инструмент GAZP TQBR", rej.Text);
            }
        }

        #region Test doubles of the program's side

        /// <summary>
        /// These nested doubles take precedence over the Tests.Connectors ones of the same names,
        /// and add Completed and Error.
        /// </summary>
        private sealed class SecReq : SecuritiesRequest
        {
            public readonly List<SecurityInfo> Infos = new List<SecurityInfo>();
            public int Expected;
            public bool Completed;
            public string Error;
            public override void Initialize(int expectedCount) { Expected = expectedCount; }
            public override void PutInfo(SecurityInfo info) { Infos.Add(info); }
            public override void Complete() { Completed = true; }
            public override void SetError(string text) { Error = text; }
        }

        private sealed class AccReq : AccountsRequest
        {
            public readonly List<Account> Accounts = new List<Account>();
            public bool Completed;
            public AccReq(Security security) : base(security) { }
            public override void PutAccount(Account account) { Accounts.Add(account); }
            public override void Complete() { Completed = true; }
            /// <summary>
            /// Any error from Accounts fails the test at once, with its text.
            /// </summary>
            public override void SetError(string text) { Assert.True(false, text); }
        }

        private sealed class HistReq : DealHistoryRequest
        {
            private readonly StreamDataRequest[] requests;
            public int Expected;
            public bool Completed;
            public string Error;
            public HistReq(params StreamDataRequest[] requests) { this.requests = requests; }
            /// <summary>
            /// The setter only writes the base class's IsCanceled.
            /// </summary>
            public bool Cancel { set { IsCanceled = value; } }
            /// <summary>
            /// History enumerates these requests, and their deals arrive through each request's
            /// PutData.
            /// </summary>
            public override IEnumerator<StreamDataRequest> GetEnumerator() { return ((IEnumerable<StreamDataRequest>)requests).GetEnumerator(); }
            public override void Initialize(int expectedCount) { Expected = expectedCount; }
            public override void Complete() { Completed = true; }
            public override void SetError(string text) { Error = text; }
        }

        #endregion
    }
}
