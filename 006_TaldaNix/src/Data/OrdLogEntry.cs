/*
 * Holds one immutable order-log event, linked to its stream request and receive time through
 * StreamData. The event has flags, an event time, an order id with price, amount and remaining
 * amount, and a deal id with deal price. All fields are readonly and set only once, in the
 * constructor.
 */
using System;

namespace TaldaNix.Data {
    // Элемент лога заявок
    public class OrdLogEntry : StreamData {
        // Флаги элемента
        public readonly OrdLogFlags Flags;
        // Время
        public readonly DateTime DateTime;
        // Идентификатор заявки
        public readonly Int64 OrderId;
        // Цена
        public readonly Int32 Price;
        // Объем заявки
        public readonly Int32 Amount;
        // Остаток исполнения заявки
        public readonly Int32 AmountRest;
        // Идентификатор сделки
        public readonly Int64 DealId;
        // Цена сделки
        public readonly Int32 DealPrice;
        // Открытый интерес
        public readonly Int32 OI;

        // Конструктор
        public OrdLogEntry(StreamDataRequest request, 
                DateTime received, OrdLogFlags flags,
                DateTime dateTime, Int64 orderId, Int32 price,
                Int32 amount, Int32 amountRest, Int64 dealId,
                Int32 dealPrice, Int32 oi)
                : base(request, received) {
            // Each argument is copied unchecked, so zero, negative or sentinel numbers pass
            // through as given. Any validation has to happen where entries are built.
            this.Flags = flags;
            this.DateTime = dateTime;
            this.OrderId = orderId;
            this.Price = price;
            this.Amount = amount;
            this.AmountRest = amountRest;
            this.DealId = dealId;
            this.DealPrice = dealPrice;
            this.OI = oi;
        }
    }
}
