using System;

namespace TaldaNix.TradeLog.View {
    /// <summary>
    /// The rows of one position, from its open to its close. Closed portions add up here, so the
    /// total row shows the whole result and the lots it came from.
    /// </summary>
    internal sealed class TradeBundle {
        public readonly int Id;
        public readonly DataConverter DataConverter;
        public readonly Security Security;

        /// <summary>Closed quantity, signed like the closing trades.</summary>
        public int Quantity { get; private set; }

        /// <summary>Result of all closed portions, in ticks.</summary>
        public double Total { get; private set; }

        /// <summary>Time the position was held; set by the closing row.</summary>
        public TimeSpan Duration { get; set; }

        public TradeBundle(int id, DataConverter dataConverter, Security security) {
            Id = id;
            DataConverter = dataConverter;
            Security = security;
        }

        public void AddClose(int qty, double result) {
            Quantity += qty;
            Total += result;
        }
    }
}
