/*
 * Wraps a state report for an own order as StreamData whose receive time is fixed at
 * DateTime.MinValue. Both constructors fill the same readonly fields. The short one leaves Type at
 * None, Quantity at zero and Transaction null, so consumers must check Type or Transaction before
 * relying on them.
 */
using System;
using TaldaNix.Trading.Internals;

namespace TaldaNix.Data {
    // Информационное сообщение о состоянии ордера или стоп-ордера
    internal sealed class OwnOrder : StreamData {
        // Данные о состоянии ордера
        public readonly OwnOrderType Type;
        // Номер ордера
        public readonly Int64 Id;
        public readonly Int32 Price;
        public readonly Int32 Quantity;
        public readonly Transaction Transaction;

        // Для ответов вида "Заявка не принята"
        public OwnOrder(StreamDataRequest request, Int64 id, Int32 price)
                : base(request, DateTime.MinValue) {
            // OwnOrderType.None marks a reply that carries only an id and a price.
            this.Type = OwnOrderType.None;
            this.Id = id;
            this.Price = price;
            this.Quantity = 0;
            this.Transaction = null;
        }

        // Основной конструктор
        public OwnOrder(StreamDataRequest request, OwnOrderType type,
                Int64 id, Int32 price, Int32 quantity, Transaction t)
                : base(request, DateTime.MinValue) {
            this.Type = type;
            this.Id = id;
            this.Price = price;
            this.Quantity = quantity;
            // The Transaction reference is stored as passed and may be null.
            this.Transaction = t;
        }
    }
}
