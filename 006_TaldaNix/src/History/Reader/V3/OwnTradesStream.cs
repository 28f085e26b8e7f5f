/*
 * Reads own-trade records from a history stream and passes each one to the subscribed own-trade
 * local requests. The constructor takes the security name from the stream header. Each Read
 * decodes the id, time, price and quantity. Time and price are decoded against running base values
 * kept in this object, so every record must be read in order, even when push is false.
 */
using System;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.History.Internals;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V3
{
    internal sealed class OwnTradesStream : QshReaderStream
    {
        /// <summary>
        /// Starts as an empty array and is replaced through ArrayUtils by ref on each subscribe and
        /// unsubscribe.
        /// </summary>
        private OwnTradeRequestWrapper[] requests;
        private DateTime baseDateTime;
        private int basePrice;

        public OwnTradesStream(DataReader dr) :
            base(QshStreamType.OwnTrades, dr)
        {
            Security = new Security(dr.ReadString());
            requests = new OwnTradeRequestWrapper[0];
        }

        public override void Subscribe(StreamDataRequest request)
        {
            LocalDataRequest ldr = request as LocalDataRequest;
            // Requests of any other kind are silently ignored.
            if (ldr != null && ldr.LocalDataType == LocalDataType.OwnTrade)
                ArrayUtils.AddItem(ref requests, new OwnTradeRequestWrapper(request));
        }

        public override void Unsubscribe(StreamDataRequest request)
        {
            for (int i = 0; i < requests.Length; i++)
                if (requests[i].Request == request)
                {
                    OwnTradeRequestWrapper orw = requests[i];
                    // The wrapper is removed from the array before it is disposed, and only the
                    // first match is handled.
                    ArrayUtils.RemoveItem(ref requests, i);
                    orw.Dispose();
                    break;
                }
        }

        public override void Read(bool push, DateTime received)
        {
            long id = dr.ReadInt64();
            DateTime dateTime = dr.ReadDateTime(ref baseDateTime);
            int price = dr.ReadRelative(ref basePrice);
            int quantity = dr.ReadPackInt();

            // Decoding always happens so that baseDateTime and basePrice stay in step; push only
            // decides whether the reply is delivered.
            if (push)
            {
                // Each wrapper's Position processes the same reply object, tagged as coming from
                // history.
                OwnTradeReply reply = new OwnTradeReply(OwnTradeSource.History,
                    dateTime, 0, id, price, quantity);
                foreach (OwnTradeRequestWrapper i in requests)
                    i.Position.ProcessReply(i.Request, reply);
            }
        }
    }
}
