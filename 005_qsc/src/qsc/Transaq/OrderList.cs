/*
 * Linked list of orders whose linear lookups return the first order matching ExtTId or Number, or
 * null if none matches.
 */
namespace qsc.Transaq {
    internal sealed class OrderList : TaldaNix.Lists.TwoWayNode<Order>.List {

        public Order GetByExtTId(int extTId) {
            for(Order o = First; o != null; o = o.Next)
                if(o.ExtTId == extTId)
                    return o;
            return null;
        }

        public Order GetByNumber(long number) {
            for(Order o = First; o != null; o = o.Next)
                if(o.Number == number)
                    return o;
            return null;
        }
    }
}
