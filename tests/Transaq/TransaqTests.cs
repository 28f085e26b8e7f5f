/*
 * Runs the connector end to end against an in-process TXmlServer. Each test builds a server with
 * Serve, connects with Connect, and drives market events from the server side with SetQuote and
 * Trade. Context, Request, Accounts, Securities and Replies turn the connector's callbacks into
 * blocking queues. Their WaitFor and Next helpers read those queues in arrival order and fail on a
 * timeout or on an unexpected item. Nested using blocks dispose the trader first, then the
 * connector, then the server.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using qsc.Transaq;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TXmlStub;
using Xunit;

namespace Tests.Transaq
{
    /// <summary>
    /// The Transaq connector against the stand-in TXml library and server (stubs/TXmlStub),
    /// loaded as srvlist.ini's default server names it.
    /// </summary>
    public sealed class TransaqTests
    {
        /// <summary>
        /// Milliseconds allowed for each single take from a queue, not for a whole wait, so a
        /// WaitFor that skips several statuses can run longer than this.
        /// </summary>
        const int Wait = 5000;

        static TransaqTests() { MonoWpf.Ensure(); }

        /// <summary>
        /// One object serves as both the connector and the trader context, so Trader sets Security
        /// and Account on the same instance the connector already holds before it calls GetTrader.
        /// </summary>
        sealed class Context : IConnectorContext, ITraderContext
        {
            public readonly BlockingCollection<string> Statuses = new BlockingCollection<string>();
            public int InstanceId => 1;
            public string AppName => "Tests";
            public Version AppVersion => new Version(1, 0);
            public string WorkPath => System.IO.Path.GetTempPath();
            public string LogPath => System.IO.Path.GetTempPath();
            public int LogFilesTtl => 1;
            public Security Security { get; set; }
            public Account Account { get; set; }
            /// <summary>
            /// Statuses are stored as "type: text", which gives the "Connected: …" and "Error: …"
            /// strings the tests wait for.
            /// </summary>
            public void PutStatus(StatusType type, string text) => Statuses.Add(type + ": " + text);

            /// <summary>
            /// Takes statuses in arrival order and discards every one that doesn't match, so a
            /// status consumed here is gone for later waits; throws TimeoutException once no status
            /// arrives within Wait.
            /// </summary>
            public void WaitFor(string status)
            {
                string s;
                while (Statuses.TryTake(out s, Wait))
                    if (s == status) return;
                throw new TimeoutException("No status " + status);
            }
        }

        /// <summary>
        /// Collects stream data pushed by the connector; Next fails the test if nothing arrives in
        /// time or if the item is not exactly of type T.
        /// </summary>
        sealed class Request : StreamDataRequest
        {
            public readonly BlockingCollection<StreamData> Data = new BlockingCollection<StreamData>();
            public Request(StreamDataRequestType type, Security security) : base(type, security) { }
            public override void PutData(StreamData data) => Data.Add(data);

            public T Next<T>() where T : StreamData
            {
                StreamData d;
                Assert.True(Data.TryTake(out d, Wait), "no data");
                return Assert.IsType<T>(d);
            }
        }

        /// <summary>
        /// Complete and SetError both post to Result, so a test takes one item and compares it with
        /// "ok" to tell success from the error text.
        /// </summary>
        sealed class Accounts : AccountsRequest
        {
            public readonly ConcurrentQueue<Account> List = new ConcurrentQueue<Account>();
            public readonly BlockingCollection<string> Result = new BlockingCollection<string>();
            public Accounts() : base(Security.Empty) { }
            public override void PutAccount(Account account) => List.Enqueue(account);
            public override void Complete() => Result.Add("ok");
            public override void SetError(string text) => Result.Add(text);
        }

        sealed class Securities : SecuritiesRequest
        {
            public readonly ConcurrentQueue<SecurityInfo> List = new ConcurrentQueue<SecurityInfo>();
            public readonly BlockingCollection<string> Result = new BlockingCollection<string>();
            public override void PutInfo(SecurityInfo info) => List.Enqueue(info);
            public override void Complete() => Result.Add("ok");
            public override void SetError(string text) => Result.Add(text);
        }

        /// <summary>
        /// Prices come back in ticks of the 0.01 step, so 100.02 is read as 10002.
        /// </summary>
        static readonly Security sber = new Security("Transaq", "SBER", "TQBR", 0, 0.01);
        static readonly Security gazp = new Security("Transaq", "GAZP", "TQBR", 1, 0.01);

        /// <summary>A server with one client and two shares, and a connector logged in to it</summary>
        static TXmlServer Serve(string login)
        {
            // Each test passes its own login, and only the password "secret" is accepted for it.
            var server = new TXmlServer(login, "secret");
            server.AddClient("C1", "spot");
            // The last two numbers are the lower and upper price limits, read back as 9000 and
            // 11000 ticks; the bool is reported back as the security's Id, 0 or 1.
            server.AddSecurity("TQBR", 1, "SBER", "Сбербанк", 0.01, false, 90, 110);
            server.AddSecurity("TQBR", 1, "GAZP", "Газпром", 0.01, true, 150, 170);
            return server;
        }

        static TransaqConnector Connect(Context context, string login, string password)
        {
            var c = new TransaqConnector(context);
            // Connect returns without waiting for the session, and the tests wait for the
            // Connected status themselves.
            c.Settings = new Settings { Login = login, Password = password };
            return c;
        }

        [Fact]
        public void ConnectsWithTheRightPasswordOnly()
        {
            using (Serve("connect"))
            {
                // Separate contexts keep each connector's statuses in its own queue, so the
                // success and the rejection can be awaited independently.
                var ok = new Context();
                var bad = new Context();
                using (Connect(ok, "connect", "secret"))
                using (Connect(bad, "connect", "wrong"))
                {
                    ok.WaitFor("Connected: Соединение установлено");
                    bad.WaitFor("Error: Сервер отверг заданное имя пользователя или пароль");
                }
            }
        }

        [Fact]
        public void GivesQuotesDealsAndAuxInfo()
        {
            using (var server = Serve("market"))
            {
                // A positive volume sets an ask level and a negative one sets a bid level, so the
                // book holds ask 10002 and bid 9999 with volume 7, two levels in all.
                server.SetQuote("TQBR", "SBER", 100.02, 5);
                server.SetQuote("TQBR", "SBER", 99.99, -7);
                var ctx = new Context();
                using (var c = Connect(ctx, "market", "secret"))
                {
                    var quotes = new Request(StreamDataRequestType.Quotes, sber);
                    var deals = new Request(StreamDataRequestType.Deals, sber);
                    var aux = new Request(StreamDataRequestType.AuxInfo, sber);
                    // Subscriptions are made before the Connected status arrives, so the connector
                    // has to keep them and serve them once connected.
                    c.Subscribe(quotes);
                    c.Subscribe(deals);
                    c.Subscribe(aux);
                    ctx.WaitFor("Connected: Соединение установлено");

                    var q = quotes.Next<Quotes>();
                    Assert.Equal((10002, 9999, 2), (q.Ask, q.Bid, q.Count));
                    Assert.Equal(new Quote(9999, 7, QuoteType.BestBid), q[q.BidIndex]);
                    // A better ask at 100.01 with volume 3 becomes the best ask at 10001, and the
                    // asks now total 5 + 3 = 8.
                    server.SetQuote("TQBR", "SBER", 100.01, 3);
                    q = quotes.Next<Quotes>();
                    Assert.Equal((10001, 3, QuoteType.BestAsk), (q.Ask, q[q.AskIndex].Volume, q[q.AskIndex].Type));

                    // Totals from the book, limits from the security's info, whichever came first.
                    var a = aux.Next<AuxInfo>();
                    while (a.HiLimit == 0 || a.AskTotal != 8) a = aux.Next<AuxInfo>();
                    // AuxInfo updates arrive from the book and from the security info in either
                    // order, so the loop waits until both have landed: totals 8 and 7, limits 110
                    // / 0.01 = 11000 and 90 / 0.01 = 9000.
                    Assert.Equal((8, 7, 11000, 9000), (a.AskTotal, a.BidTotal, a.HiLimit, a.LoLimit));

                    var time = new DateTime(2026, 12, 14, 10, 0, 1, 250);
                    // Side "B" maps to DealType.Buy, and the trade's time must come back
                    // unchanged, milliseconds included.
                    server.Trade("TQBR", "SBER", 100.01, 4, "B", time);
                    var d = deals.Next<Deal>();
                    Assert.Equal((time, 10001, 4, DealType.Buy), (d.DateTime, d.Price, d.Volume, d.Type));

                    c.Unsubscribe(deals);
                    // A second Unsubscribe of the same request throws NotSubscribedException.
                    Assert.Throws<NotSubscribedException>(() => c.Unsubscribe(deals));
                }
            }
        }

        [Fact]
        public void ListsAccountsAndSecurities()
        {
            using (Serve("lists"))
            {
                var ctx = new Context();
                using (var c = Connect(ctx, "lists", "secret"))
                {
                    var accounts = new Accounts();
                    var securities = new Securities();
                    c.RequestFixedData(accounts);
                    c.RequestFixedData(securities);
                    string result;
                    Assert.True(accounts.Result.TryTake(out result, Wait));
                    Assert.Equal("ok", result);
                    // The only account is the server's client C1 with its "spot" union, formatted
                    // as "C1 / spot".
                    Assert.Equal("C1 / spot", Assert.Single(accounts.List).ToFullString());
                    Assert.True(securities.Result.TryTake(out result, Wait));
                    Assert.Equal("ok", result);
                    // Id carries usecredit, which the trader reads.
                    Assert.Equal(new[] { "TQBR SBER Сбербанк 0 0.01", "TQBR GAZP Газпром 1 0.01" },
                        securities.List.Select(i => i.AuxCode + " " + i.Ticker + " " + i.Description + " " + i.Id + " " +
                            i.Step.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }
            }
        }

        /// <summary>
        /// The handler is hooked in the constructor, so replies raised before construction are not
        /// captured; the tests create this before sending any order.
        /// </summary>
        sealed class Replies
        {
            readonly BlockingCollection<TraderReply> list = new BlockingCollection<TraderReply>();
            public Replies(ITrader t) { t.TraderReplyHandler += list.Add; }

            public T Next<T>() where T : TraderReply
            {
                TraderReply r;
                Assert.True(list.TryTake(out r, Wait), "no reply");
                return Assert.IsType<T>(r);
            }
        }

        static ITrader Trader(TransaqConnector c, Context ctx, Security s, string client)
        {
            ctx.Security = s;
            ctx.Account = new Account(client, "spot");
            var t = c.GetTrader(ctx);
            // Waiting for the order-execution status also discards any earlier statuses still
            // queued, such as Connected.
            ctx.WaitFor("Connected: Исполнение заявок активировано");
            return t;
        }

        [Fact]
        public void OrdersAreFilledByTradesAndCancelled()
        {
            using (var server = Serve("orders"))
            {
                var ctx = new Context();
                using (var c = Connect(ctx, "orders", "secret"))
                using (var t = Trader(c, ctx, sber, "C1"))
                {
                    var r = new Replies(t);
                    // A buy of 3 at 10000 ticks; the first reply has Rest 3 and Filled 0.
                    int buy = t.SendBuyOrder(10000, 3);
                    var u = r.Next<OrderUpdateReply>();
                    Assert.Equal((buy, 3, 0), (u.TransactionId, u.Rest, u.Filled));

                    // A trade at or below the bid fills it, at the order's price.
                    server.Trade("TQBR", "SBER", 100.01, 5, "S", DateTime.Now);
                    // The trade at 100.01 is above the bid and fills nothing; this one at 99.98
                    // fills 2 of 3 at the order's 10000, leaving Rest 1.
                    server.Trade("TQBR", "SBER", 99.98, 2, "S", DateTime.Now);
                    var own = r.Next<OwnTradeReply>();
                    Assert.Equal((u.OrderId, 10000, 2, OwnTradeSource.Own), (own.OrderId, own.Price, own.Quantity, own.Source));
                    var f = r.Next<OrderUpdateReply>();
                    Assert.Equal((u.OrderId, 1, 2), (f.OrderId, f.Rest, f.Filled));

                    int sell = t.SendSellOrder(10100, 4);
                    var s = r.Next<OrderUpdateReply>();
                    // A sell order's Rest is negative: -4 for four lots.
                    Assert.Equal((sell, -4, 0), (s.TransactionId, s.Rest, s.Filled));
                    t.KillOrder(s.OrderId);
                    var k = r.Next<OrderUpdateReply>();
                    // After KillOrder, Rest and Filled are both 0 under the same transaction and
                    // order ids.
                    Assert.Equal((sell, s.OrderId, 0, 0), (k.TransactionId, k.OrderId, k.Rest, k.Filled));
                    // An unknown order id throws ConnectorException from the call itself instead
                    // of producing a reply.
                    Assert.Throws<ConnectorException>(() => t.KillOrder(s.OrderId + 1000));
                }
            }
        }

        [Fact]
        public void AnOrderForAnUnknownClientIsRejectedWithTheServersText()
        {
            using (Serve("reject"))
            {
                var ctx = new Context();
                using (var c = Connect(ctx, "reject", "secret"))
                using (var t = Trader(c, ctx, gazp, "C9"))
                {
                    var r = new Replies(t);
                    // Serve registers only C1, so the server rejects this order and the reply
                    // carries its text, matched by transaction id.
                    int tid = t.SendSellOrder(16000, 1);
                    var j = r.Next<RejectionReply>();
                    Assert.Equal((tid, "Неверный код клиента C9"), (j.TransactionId, j.Text));
                }
            }
        }

        [Fact]
        public void AStopOrderBecomesAnOrderWhenATradeReachesItsPrice()
        {
            using (var server = Serve("stop"))
            {
                var ctx = new Context();
                using (var c = Connect(ctx, "stop", "secret"))
                using (var t = Trader(c, ctx, gazp, "C1"))
                {
                    var r = new Replies(t);
                    // Stop orders go through IStopOrderTrader, which the trader from GetTrader
                    // must implement or the cast throws; the first reply has State 2 and OrderId
                    // still 0.
                    int tid = ((IStopOrderTrader)t).SendBuyStopOrder(16050, 16060, 2);
                    var w = r.Next<StopOrderReply>();
                    Assert.Equal((tid, 2, 0L), (w.TransactionId, w.State, w.OrderId));

                    // 160.49 is 16049 ticks, below the stop's 16050, so only the following trade
                    // at 160.5 triggers it.
                    server.Trade("TQBR", "GAZP", 160.49, 1, "B", DateTime.Now);
                    server.Trade("TQBR", "GAZP", 160.5, 1, "B", DateTime.Now);
                    // On triggering, the stop reply keeps its StopOrderId, switches to State 0 and
                    // gains a nonzero OrderId, followed by an order update for all 2 lots.
                    var a = r.Next<StopOrderReply>();
                    Assert.Equal((tid, w.StopOrderId, 0), (a.TransactionId, a.StopOrderId, a.State));
                    Assert.NotEqual(0, a.OrderId);
                    var u = r.Next<OrderUpdateReply>();
                    Assert.Equal((tid, a.OrderId, 2, 0), (u.TransactionId, u.OrderId, u.Rest, u.Filled));
                }
            }
        }
    }
}
