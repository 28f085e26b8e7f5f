using System;

namespace TaldaNix.Data {
    // Сделка
    public sealed class Deal : StreamData {
        public readonly DateTime DateTime;
        public readonly Int64 Id;
        public readonly Int32 Price;
        public readonly Int32 Volume;
        public readonly DealType Type;
        public readonly Int32 OI;

        // Конструктор
        public Deal(StreamDataRequest request, DateTime received,
                DateTime dateTime, Int64 id, Int32 price, Int32 volume,
                DealType type, Int32 oi)
                : base(request, received) {
            this.DateTime = dateTime;
            this.Id = id;
            this.Price = price;
            this.Volume = volume;
            this.Type = type;
            this.OI = oi;
        }

        public override string ToString() {
            // Format: <ticker> time id price*volume type iOI.
            return "<" + Request.Security.Ticker + "> " + DateTime +
                " " + Id + " " + Price + "*" + Volume + " " + Type +
                " i" + OI;
        }

        // Запуск/проверка
        public void CheckAndPut() {
            // A deal is rejected when price is Int32.MinValue or volume is negative;
            // either condition alone is enough. A zero volume passes: index ticks carry none.
            if (this.Price == Int32.MinValue || this.Volume < 0) {
                Request.PutStatus(StatusType.Error,
                    "Получена некорректная сделка: " + ToString());
                return;
            }
            Request.PutData(this);
        }

        // Создает новую сделку по мотивам текущей (разделение)
        public Deal Separate(Int32 newVolume) {
            // Same deal with only the volume changed, e.g. a 10-lot deal split into 4 and 6.
            return new Deal(Request, Received, DateTime, Id, Price,
                newVolume, Type, OI);
        }

        public static readonly Deal Empty = new Deal(StreamDataRequest.Empty,
            DateTime.MinValue, DateTime.MinValue, Int64.MinValue, 0, 0,
            DealType.Unknown, 0);
    }
}
