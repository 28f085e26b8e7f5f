/*
 * Holds one immutable set of auxiliary values for an instrument: a price, ask and bid totals and
 * upper and lower price limits. The values are tied to the request and receive time kept by the
 * StreamData base, and all are set only in the constructor.
 */
using System;

namespace TaldaNix.Data {
    // Дополнительная информация об инструменте
    public class AuxInfo : StreamData {
        public readonly DateTime DateTime;
        public readonly Int32 Price;
        public readonly Int32 AskTotal;
        public readonly Int32 BidTotal;
        public readonly Int32 OI;
        // Ограничения цен
        public readonly Int32 HiLimit;
        public readonly Int32 LoLimit;

        // Конструктор
        public AuxInfo(StreamDataRequest request, DateTime received,
                DateTime dateTime, Int32 price, Int32 askTotal,
                Int32 bidTotal, Int32 oi, Int32 hiLimit, Int32 loLimit)
                : base(request, received) {
            this.DateTime = dateTime;
            this.Price = price;
            this.AskTotal = askTotal;
            this.BidTotal = bidTotal;
            this.OI = oi;
            this.HiLimit = hiLimit;
            this.LoLimit = loLimit;
        }

        /// <summary>
        /// Empty uses DateTime.MinValue for both times and zero for every number, giving callers
        /// one shared placeholder instead of null.
        /// </summary>
        public static readonly AuxInfo Empty = new AuxInfo(StreamDataRequest.Empty,
            DateTime.MinValue, DateTime.MinValue, 0, 0, 0, 0, 0, 0);
    }
}
