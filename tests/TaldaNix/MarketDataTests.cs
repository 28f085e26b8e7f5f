/*
 * Checks Security and RawQuotes. A Security's Entry string must rebuild every field; null names
 * come back empty, and a string of too few parts fails. Prices convert to whole ticks of Step and
 * back. RawQuotes maps price to volume, with positive volumes as asks and negative ones as bids.
 * It must give a book ordered by descending price with the best ask and best bid marked and
 * indexed, and an empty side must take the Ask or Bid and the index that Quotes.Empty holds.
 */
using System;
using TaldaNix;
using TaldaNix.Data;
using TaldaNix.Shared;
using Xunit;

namespace Tests.TaldaNix
{
    public class MarketDataTests
    {
        [Fact]
        public void SecurityEntryGivesBackEveryField()
        {
            var s = new Security("QUIK", "SiZ6", "SPBFUT", 42, 0.0025);
            var r = new Security(s.Entry);
            Assert.Equal(s.Entry, r.Entry);
            // Precision 4 follows from the step 0.0025, which has four decimals.
            Assert.Equal(("QUIK", "SiZ6", "SPBFUT", 42, 0.0025, 4),
                (r.CName, r.Ticker, r.AuxCode, r.Id, r.Step, r.Precision));

            var n = new Security(new Security(null, "X", null, 0, 1).Entry);
            Assert.Equal(("", "X", ""), (n.CName, n.Ticker, n.AuxCode));
            Assert.Throws<FormatException>(() => new Security("QUIK|SiZ6"));
        }

        [Fact]
        public void SecurityConvertsPricesToTicksAndFormats()
        {
            var s = new Security("QUIK", "SBER", "TQBR", 7, 0.01);
            Assert.Equal(12345, s.GetTicks(123.45));
            // 123.4549 / 0.01 is 12345.49, which still gives tick 12345.
            Assert.Equal(12345, s.GetTicks(123.4549));
            Assert.Equal(123.45, s.GetPrice(12345));
            Assert.Equal("123.45", s.GetString(12345, "F"));
            // In the format, c, t, a, i and s give name, ticker, aux code, id and step, and every
            // other character is copied as is.
            Assert.Equal(" QUIK / SBER TQBR 7, 0.01 пт", s.ToString(" c / t a i, s пт"));
            Assert.Equal("QUIK.SBER.TQBR.7", s.ToString("c.t.a.i"));
        }

        [Fact]
        public void RawQuotesGivesADescendingBookWithBestPricesMarked()
        {
            var raw = new RawQuotes { [101] = 5, [103] = 2, [100] = -4, [98] = -1 };
            Quotes q = raw.GetQuotes(StreamDataRequest.Empty, DateTime.MinValue);
            Assert.Equal(new[] { 103, 101, 100, 98 }, new[] { q[0].Price, q[1].Price, q[2].Price, q[3].Price });
            Assert.Equal(new[] { QuoteType.Ask, QuoteType.BestAsk, QuoteType.BestBid, QuoteType.Bid },
                new[] { q[0].Type, q[1].Type, q[2].Type, q[3].Type });
            Assert.Equal((101, 100, 1, 2), (q.Ask, q.Bid, q.AskIndex, q.BidIndex));
            // The bid stored as -4 comes out with volume 4.
            Assert.Equal(4, q[2].Volume);
        }

        [Fact]
        public void RawQuotesGivesAnEmptySideWhatQuotesEmptyHolds()
        {
            var raw = new RawQuotes { [100] = -4, [99] = -1 };
            Quotes q = raw.GetQuotes(StreamDataRequest.Empty, DateTime.MinValue);
            Assert.Equal((Quotes.Empty.Ask, Quotes.Empty.AskIndex), (q.Ask, q.AskIndex));
            Assert.Equal((100, 0, QuoteType.BestBid), (q.Bid, q.BidIndex, q[0].Type));

            q = new RawQuotes { [7] = 3 }.GetQuotes(StreamDataRequest.Empty, DateTime.MinValue);
            // With no bids, Bid and BidIndex take the values that Quotes.Empty holds, and the
            // single ask 7 sits at index 0.
            Assert.Equal((Quotes.Empty.Bid, Quotes.Empty.BidIndex, 7, 0), (q.Bid, q.BidIndex, q.Ask, q.AskIndex));
        }
    }
}
