/*
 * Checks the history format at the byte level and end to end. The first test writes bytes by hand
 * and has the V3 DataReader decode packed integers, date-times relative to a base, and int and
 * long values relative to a base, with the base passed by ref so a call can replace it. The second
 * test records quotes, deals, aux info, own orders, messages and own trades with QshWriter into a
 * temporary file. It then opens the file with QshReader, subscribes a request to each stream, and
 * steps Read until CurrentDateTime is DateTime.MaxValue. Finally it compares what each request
 * received with what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using global::TaldaNix;
using global::TaldaNix.Data;
using global::TaldaNix.Data.Requests;
using global::TaldaNix.History;
using global::TaldaNix.History.Reader;
using global::TaldaNix.History.Writer;
using global::TaldaNix.Trading;
using Xunit;

namespace Tests.TaldaNix
{
    public class HistoryTests
    {
        [Fact]
        public void V3ReaderDecodesPackedAndRelativeValues()
        {
            var t = new DateTime(2020, 5, 6, 7, 8, 9);
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write((byte)0x41); bw.Write((byte)0x05);        // 261
            bw.Write((byte)0x85);                              // ~5
            // The 0xFFFF marker is followed by a full tick count, and that count becomes the base,
            // as bt equal to t afterwards shows.
            bw.Write((ushort)0xFFFF); bw.Write(t.Ticks);       // new base
            bw.Write((ushort)1500);                            // base + 1.5 s
            bw.Write((sbyte)-128); bw.Write(1000);             // new int base
            bw.Write((sbyte)-3);                               // 997, base stays 1000
            bw.Write((sbyte)5); bw.Write((sbyte)-2);           // long offsets chain: 5, 3
            bw.Flush();

            // Writing left the position at the end, so the stream must be rewound before it is
            // read.
            ms.Position = 0;
            var dr = new global::TaldaNix.History.Reader.V3.DataReader(ms);
            Assert.Equal(261, dr.ReadPackInt());
            Assert.Equal(~5, dr.ReadPackInt());
            // bt carries the running base between calls, so the same variable must be passed to
            // every ReadDateTime.
            DateTime bt = DateTime.MinValue;
            Assert.Equal(t, dr.ReadDateTime(ref bt));
            Assert.Equal(t.AddMilliseconds(1500), dr.ReadDateTime(ref bt));
            Assert.Equal(t, bt);
            // The int base starts at 0 and is replaced by 1000; the offset -3 then gives 997 and
            // leaves the base at 1000.
            int bi = 0;
            Assert.Equal(1000, dr.ReadRelative(ref bi));
            Assert.Equal(997, dr.ReadRelative(ref bi));
            // Starting from 0, the offset 5 gives 5 and becomes the base, so the next offset -2
            // gives 3.
            long bl = 0;
            Assert.Equal(5, dr.ReadRelative(ref bl));
            Assert.Equal(3, dr.ReadRelative(ref bl));
        }

        /// <summary>
        /// Collects every StreamData pushed to it, so a test can read back what a stream or a
        /// Position delivered.
        /// </summary>
        sealed class Req : StreamDataRequest
        {
            public readonly List<StreamData> Got = new List<StreamData>();
            public Req(StreamDataRequestType type, Security s) : base(type, s) { }
            public override void PutData(StreamData data) { Got.Add(data); }
        }

        /// <summary>
        /// Runs once with compression off and once with it on, and expects the same result both
        /// times.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void QshReaderReplaysWhatQshWriterRecorded(bool compress)
        {
            var s = new Security("Conn", "SiH7", "FUT", 5, 1);
            var t0 = new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);
            var src = StreamDataRequest.Empty;
            // The temporary file is deleted in the finally block whether the asserts pass or fail.
            string path = Path.GetTempFileName();
            try
            {
                // The app name, comment and start time given here are read back from the file
                // header after opening.
                using (var w = new QshWriter(path, compress, "app", "note", t0, 6))
                {
                    // The reader's indexer gives the streams back in the order they are created
                    // here, as the Type check after opening shows.
                    var qs = w.CreateQuotesStream(s);
                    var ds = w.CreateDealsStream(s);
                    var ax = w.CreateAuxInfoStream(s);
                    var oo = w.CreateOwnOrdersStream(s);
                    var ms = w.CreateMessagesStream();
                    var ot = w.CreateOwnTradesStream(s);
                    // The first book has three levels, with best ask 101 at index 1 and best bid
                    // 100 at index 2.
                    qs.Write(t0, new Quotes(src, t0, new[] { new Quote(102, 3, QuoteType.Ask),
                        new Quote(101, 1, QuoteType.BestAsk), new Quote(100, 4, QuoteType.BestBid) }, 101, 100, 1, 2));
                    ds.Write(t0.AddMilliseconds(6), new Deal(src, t0, t0.AddMilliseconds(-3), 7000000001, 101, 2, DealType.Buy, 55));
                    ds.Write(t0.AddMilliseconds(6), new Deal(src, t0, t0.AddMilliseconds(-4), 7000000000, 99, 1, DealType.Sell, 50));
                    ax.Write(t0.AddMilliseconds(7), new AuxInfo(src, t0, t0, 101, 10, 20, 30, 120, 80));
                    oo.Write(t0.AddMilliseconds(8), new OwnOrder(src, OwnOrderType.Stop, -12, 98, 3, null));
                    oo.Write(t0.AddMilliseconds(8), new OwnOrder(src, OwnOrderType.Delete, -12, 98, 0, null));
                    oo.Write(t0.AddMilliseconds(8), new OwnOrder(src, OwnOrderType.Cleaner, 0, 0, 0, null));
                    // A trade through zero comes from Position as a close and an open of one reply.
                    var trades = new Req(StreamDataRequestType.None, s);
                    // Buying 3 at 100 and then selling 5 at 104 makes Position push three
                    // OwnTrades: open 3, close -3 and open -2, checked after reading.
                    var pos = new Position();
                    pos.ProcessReply(trades, new OwnTradeReply(OwnTradeSource.Emulator, t0, 1, 10, 100, 3));
                    pos.ProcessReply(trades, new OwnTradeReply(OwnTradeSource.Emulator, t0, 2, 11, 104, -5));
                    foreach (StreamData t in trades.Got)
                        ot.Write(t0.AddMilliseconds(9), t);
                    // 101 leaves the book, 102 changes, 100 stays: only two levels are written.
                    qs.Write(t0.AddHours(2), new Quotes(src, t0, new[] { new Quote(102, 5, QuoteType.BestAsk),
                        new Quote(100, 4, QuoteType.BestBid) }, 102, 100, 0, 1));
                    ms.Write(t0.AddHours(2), new Message(src, t0, MessageType.Warning, "текст"));
                    // Twelve records: two books, two deals, one aux info, three own orders, three
                    // own trades and one message.
                    Assert.Equal(12, w.RecordCount);
                    Assert.Equal(t0.AddHours(2), w.LastDateTime);
                }

                var local = new List<StreamData>();
                var md = new[] { new Req(StreamDataRequestType.Quotes, s), new Req(StreamDataRequestType.Deals, s),
                    new Req(StreamDataRequestType.AuxInfo, s) };
                var times = new List<DateTime>();
                using (var r = QshReader.Open(path))
                {
                    Assert.Equal("app", r.AppName);
                    Assert.Equal("note", r.Comment);
                    Assert.Equal(t0, r.RecDateTime);
                    Assert.Equal(new[] { QshStreamType.Quotes, QshStreamType.Deals, QshStreamType.AuxInfo,
                        QshStreamType.OwnOrders, QshStreamType.Messages, QshStreamType.OwnTrades },
                        new[] { r[0].Type, r[1].Type, r[2].Type, r[3].Type, r[4].Type, r[5].Type });
                    // Securities are compared by Entry, which carries every field.
                    Assert.Equal(s.Entry, r[3].Security.Entry);
                    // Market data streams feed a Req each. The three local streams all feed the
                    // shared list through RealTimeHandler, so the list keeps reading order:
                    // orders, then trades, then the message.
                    for (int i = 0; i < 3; i++)
                        r[i].Subscribe(md[i]);
                    var lo = new LocalDataRequest(LocalDataType.OwnOrder, s, null);
                    var lm = new LocalDataRequest(LocalDataType.Message, Security.Empty, null);
                    lo.RealTimeHandler += local.Add;
                    var lt = new LocalDataRequest(LocalDataType.OwnTrade, s, null);
                    lm.RealTimeHandler += local.Add;
                    lt.RealTimeHandler += local.Add;
                    r[3].Subscribe(lo);
                    r[4].Subscribe(lm);
                    r[5].Subscribe(lt);
                    r.Read(false); // the first book is taken in, but not passed on
                    // After each Read, CurrentDateTime is the time of the next record, so the
                    // first book at t0 never appears in times.
                    while (r.CurrentDateTime != DateTime.MaxValue)
                    {
                        times.Add(r.CurrentDateTime);
                        r.Read(true);
                    }
                    // The loop must have consumed the whole file.
                    Assert.Equal(r.FileSize, r.FilePosition);
                }

                // Eleven times for the twelve records less the first: deals at 6, aux at 7, orders
                // at 8, trades at 9, and the last book and message two hours (7200000 ms) later.
                Assert.Equal(new[] { 6, 6, 7, 8, 8, 8, 9, 9, 9, 7200000, 7200000 },
                    times.ConvertAll(t => (int)(t - t0).TotalMilliseconds).ToArray());
                // Only the second book reaches the request, because the first was read with false.
                // It has two levels, and Received is its write time.
                var q = (Quotes)Assert.Single(md[0].Got);
                Assert.Equal(2, q.Count);
                Assert.Equal(new[] { 102, 5, 100, 4 }, new[] { q[0].Price, q[0].Volume, q[1].Price, q[1].Volume });
                Assert.Equal(t0.AddHours(2), q.Received);
                // Got[1] is the second deal written; its own DateTime, id and open interest must
                // survive the round trip.
                var d = (Deal)md[1].Got[1];
                Assert.Equal(new object[] { t0.AddMilliseconds(-4), 7000000000L, 99, 1, DealType.Sell, 50 },
                    new object[] { d.DateTime, d.Id, d.Price, d.Volume, d.Type, d.OI });
                var a = (AuxInfo)Assert.Single(md[2].Got);
                Assert.Equal(new[] { 101, 10, 20, 30, 120, 80 }, new[] { a.Price, a.AskTotal, a.BidTotal, a.OI, a.HiLimit, a.LoLimit });
                var o = (OwnOrder)local[0];
                Assert.Equal(new object[] { OwnOrderType.Stop, -12L, 98, 3 }, new object[] { o.Type, o.Id, o.Price, o.Quantity });
                Assert.Equal(new[] { OwnOrderType.Delete, OwnOrderType.Cleaner },
                    new[] { ((OwnOrder)local[1]).Type, ((OwnOrder)local[2]).Type });
                // Entries 3 to 5 of local are the trades, and entry 6 is the message.
                var ts = local.GetRange(3, 3).ConvertAll(t => (OwnTrade)t);
                Assert.Equal(new[] { (PositionAction.Open, 3, 3), (PositionAction.Close, -3, 0), (PositionAction.Open, -2, -2) },
                    ts.ConvertAll(t => (t.Action, t.Quantity, t.PosQuantity)).ToArray());
                // The last trade still carries the trade id, order id and price of the reply it
                // came from.
                Assert.Equal((2L, 11L, 104), (ts[2].Reply.TradeId, ts[2].Reply.OrderId, ts[2].Reply.Price));
                var m = (Message)local[6];
                // The message DateTime is the t0 given to its constructor, not the two-hour write
                // time.
                Assert.Equal(new object[] { MessageType.Warning, "текст", t0 }, new object[] { m.Type, m.Text, m.DateTime });
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
