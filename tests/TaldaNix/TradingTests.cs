/*
 * Checks that Position turns each own trade reply into OwnTrade records sent to a request. Each
 * record gives action, quantity, price sum, result, position size, and the general and reduced
 * position prices.
 */
using System;
using System.Collections.Generic;
using TaldaNix;
using TaldaNix.Data;
using TaldaNix.Trading;
using Xunit;

namespace Tests.TaldaNix
{
    public class TradingTests
    {
        sealed class TradeSink : StreamDataRequest
        {
            public readonly List<OwnTrade> Trades = new List<OwnTrade>();
            public TradeSink() : base(StreamDataRequestType.None, Security.Empty) { }
            public override void PutData(StreamData data) { Trades.Add((OwnTrade)data); }
        }

        /// <summary>
        /// Builds an emulator reply in which only price and quantity matter; the sign of the
        /// quantity gives buy or sell.
        /// </summary>
        static OwnTradeReply Trade(int price, int quantity)
        {
            return new OwnTradeReply(OwnTradeSource.Emulator, DateTime.MinValue, 0, 0, price, quantity);
        }

        static (PositionAction, int, int, double, int, double, double) Row(OwnTrade t)
        {
            return (t.Action, t.Quantity, t.PriceSum, t.Result, t.PosQuantity, t.GeneralPosPrice, t.ReducedPosPrice);
        }

        [Fact]
        public void PositionSplitsOwnTradesIntoPositionActions()
        {
            var sink = new TradeSink();
            var p = new Position();
            p.ProcessReply(sink, Trade(100, 3));
            p.ProcessReply(sink, Trade(104, 1));
            p.ProcessReply(sink, Trade(111, -2));
            // Через ноль: закрытие двух лотов и открытие короткой позиции остатком
            p.ProcessReply(sink, Trade(95, -4));

            Assert.Equal(5, sink.Trades.Count);
            Assert.Equal((PositionAction.Open, 3, 300, 0d, 3, 100d, 100d), Row(sink.Trades[0]));
            // Upsizing 3 at 100 by 1 at 104 gives a general price of (300 + 104) / 4 = 101.
            Assert.Equal((PositionAction.Upsize, 1, 104, 0d, 4, 101d, 101d), Row(sink.Trades[1]));
            // Selling 2 at 111 against 101 gives a result of (111 - 101) * 2 = 20, and the reduced
            // price (404 - 222) / 2 = 91.
            Assert.Equal((PositionAction.Downsize, -2, -222, 20d, 2, 101d, 91d), Row(sink.Trades[2]));
            // Closing the last 2 at 95 against 101 gives -12, with a price sum of -2 * 95 = -190.
            Assert.Equal((PositionAction.Close, -2, -190, -12d, 0, 0d, 0d), Row(sink.Trades[3]));
            Assert.Equal((PositionAction.Open, -2, -190, 0d, -2, 95d, 95d), Row(sink.Trades[4]));
            // Both halves of the trade through zero share the same reply.
            Assert.Same(sink.Trades[3].Reply, sink.Trades[4].Reply);
            Assert.Equal((-2, 95d), (p.Quantity, p.GeneralPrice));
        }
    }
}
