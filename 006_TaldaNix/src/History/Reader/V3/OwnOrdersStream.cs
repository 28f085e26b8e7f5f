/*
 * Reads the own-order records of one security from a history stream and turns each record into
 * OwnOrder objects for the subscribed requests. The constructor reads the security name before any
 * record. Subscribe accepts only local requests for own orders. Unsubscribe sends the removed
 * request a Cleaner order with zero values. Read decodes one record and gives every current
 * subscriber its own OwnOrder, built with that request.
 */
using System;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V3 {
    internal sealed class OwnOrdersStream : QshReaderStream {
        private StreamDataRequest[] requests;

        public OwnOrdersStream(DataReader dr)
            : base(QshStreamType.OwnOrders, dr) {
            Security = new Security(dr.ReadString());
            requests = EmptyRequests;
        }
        public override void Subscribe(StreamDataRequest request) {
            var lc = request as LocalDataRequest;
            if(lc != null && lc.LocalDataType == LocalDataType.OwnOrder)
                ArrayUtils.AddItem(ref requests, request);
        }
        public override void Unsubscribe(StreamDataRequest request) {
            ArrayUtils.RemoveItem(ref requests, request);
            request.PutData(new OwnOrder(request, OwnOrderType.Cleaner,
                0, 0, 0, null));
        }
        public override void Read(bool push, DateTime received) {
            // The fields must be read in stream order: a 64-bit id, then the packed quantity, then
            // the packed price.
            long localId = dr.ReadInt64();
            int qty = dr.ReadPackInt();
            int price = dr.ReadPackInt();

            // Example: qty -3 with id 7 gives Delete with qty 3. qty 3 with id -7 gives Stop. qty
            // 3 with id 7 gives Regular.
            OwnOrderType type;
            // A negative quantity marks a deleted order (Delete, which the order list removes) and
            // is checked before the id. After this, qty is never negative.
            if(qty < 0) {
                type = OwnOrderType.Delete;
                qty = -qty;
            } else if(localId < 0)
                type = OwnOrderType.Stop;
            else
                type = OwnOrderType.Regular;
            foreach(var r in requests)
                r.PutData(new OwnOrder(r, type, localId, price, qty, null));
        }
    } // class OwnOrdersStream
} // namespace TaldaNix.History.Reader.V3
