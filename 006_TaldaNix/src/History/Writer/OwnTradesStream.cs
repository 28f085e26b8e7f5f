using TaldaNix.Data;
using System;

using TaldaNix.History.Internals;

namespace TaldaNix.History.Writer {
    internal sealed class OwnTradesStream : IQshWriterStream {
        private readonly DataWriter dw;
        private readonly int sid;
        private long lastMilliseconds = 0;
        private long lastTradeId = 0;
        private long lastOrderId = 0;
        private int lastPrice = 0;

        /// <summary>
        /// The stream header, a type byte and then the security entry, is written once before any
        /// record.
        /// </summary>
        public OwnTradesStream(DataWriter dw, int sid, Security s) {
            this.dw = dw;
            this.sid = sid;

            dw.Write((byte) QshStreamType.OwnTrades);
            dw.Write(s.Entry);
        }

        public void Write(DateTime dateTime, StreamData data) {
            OwnTrade t = (OwnTrade) data;
            OwnTradeReply r = t.Reply;

            dw.WriteRecHeader(sid, dateTime);
            dw.WriteGrowing(DateTimeHelper.ToMs(r.DateTime), ref lastMilliseconds);
            // Ids and price are stored as deltas from the previous record of this stream, e.g.
            // trade id 1005 after 1000 is stored as 5. The stored values are only meaningful when
            // read back in the same order. Quantity is stored whole: the part of the trade in this
            // position action, since a trade through zero comes as a close and an open of one reply.
            dw.WriteLeb128(r.TradeId - lastTradeId);
            lastTradeId = r.TradeId;
            dw.WriteLeb128(r.OrderId - lastOrderId);
            lastOrderId = r.OrderId;
            dw.WriteLeb128(r.Price - lastPrice);
            lastPrice = r.Price;
            dw.WriteLeb128(t.Quantity);
        }
    }
}
