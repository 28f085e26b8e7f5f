/*
 * Rebuilds an order book for one security from a history stream. Each record lists price levels
 * with their new quantities, and these changes are applied to rawQuotes. Only when push is set
 * does every Quotes subscriber get a snapshot built for it.
 */
using System;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V3 {
    internal sealed class QuotesStream : QshReaderStream {
        private readonly RawQuotes rawQuotes;
        private StreamDataRequest[] requests;
        /// <summary>
        /// This is a field passed by reference to ReadRelative, so its value carries from one price
        /// to the next and across Read calls. Records must therefore be read in stream order.
        /// </summary>
        private int basePrice;

        public QuotesStream(DataReader dr): base(QshStreamType.Quotes, dr) {
            Security = new Security(dr.ReadString());
            rawQuotes = new RawQuotes();
            requests = EmptyRequests;
        }
        public override void Subscribe(StreamDataRequest request) {
            if(request.Type == StreamDataRequestType.Quotes)
                ArrayUtils.AddItem(ref requests, request);
        }
        public override void Unsubscribe(StreamDataRequest request) {
            ArrayUtils.RemoveItem(ref requests, request);
        }
        public override void Read(bool push, DateTime received) {
            int count = dr.ReadPackInt();
            for(int i = 0; i < count; i++) {
                int price = dr.ReadRelative(ref basePrice);
                int quantity = dr.ReadPackInt();
                // A zero quantity removes the level. For example, price 100 with qty 5 sets the
                // level, and a later price 100 with qty 0 removes it.
                if(quantity == 0) rawQuotes.Remove(price);
                else rawQuotes[price] = quantity;
            }
            // Without push, changes build up silently, and the next pushed snapshot shows their
            // combined result.
            if(push)
                foreach(var r in requests)
                    r.PutData(rawQuotes.GetQuotes(r, received));
        }
    } // class QuotesStream
} // namespace TaldaNix.History.Reader.V3
