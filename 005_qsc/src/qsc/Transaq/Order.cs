/*
 * Holds one order as a node of a two-way linked list; the creation values are readonly, while
 * ExtTId, Number and WaitingForActivation change later.
 */
using TaldaNix.Lists;

namespace qsc.Transaq {
    internal sealed class Order : TwoWayNode<Order> {
        public readonly int IntTId;
        public readonly string Op;
        public readonly int Price;
        public readonly int Quantity;
        public readonly string CondType;
        public readonly int CondValue;
        public int ExtTId;
        public long Number;
        public bool WaitingForActivation;

        public Order(int intTId, string op, int price, int quantity) {
            IntTId = intTId;
            Op = op;
            Price = price;
            Quantity = quantity;
        }

        /// <summary>
        /// Only this constructor sets a condition and marks the order as waiting; the other leaves
        /// CondType null and CondValue 0.
        /// </summary>
        public Order(int intTId, string op, int price, int quantity, string condType, int condValue)
            : this(intTId, op, price, quantity) {
            CondType = condType;
            CondValue = condValue;
            WaitingForActivation = true;
        }
    }
}
