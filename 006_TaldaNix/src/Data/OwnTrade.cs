using System;

namespace TaldaNix.Data {
    // Результат исполнения заявок или стоп-заявок
    internal sealed class OwnTrade : StreamData {
        // Ответ на операцию
        public readonly OwnTradeReply Reply;
        // Действия с позицией
        public readonly PositionAction Action;
        // Исполненный объем сделки
        public readonly Int32 Quantity;
        // Суммарная цена сделки
        public readonly Int32 PriceSum;
        // Фактический результат сделки
        public readonly Double Result;
        // Размер позиции
        public readonly Int32 PosQuantity;
        // Средняя цена общей позиции
        public readonly Double GeneralPosPrice;
        // Средняя цена зафиксированной позиции
        public readonly Double ReducedPosPrice;

        /// <summary>
        /// The receive time is always DateTime.MinValue. Quantity and PriceSum are integer totals,
        /// while Result and both average position prices are Double.
        /// </summary>
        public OwnTrade(StreamDataRequest request, OwnTradeReply reply,
                PositionAction action, Int32 quantity, Int32 pricesum, Double result,
                Int32 posQuantity, Double generalPosPrice, Double reducedPosPrice)
                : base(request, DateTime.MinValue) {
            this.Reply = reply;
            this.Action = action;
            this.Quantity = quantity;
            this.PriceSum = pricesum;
            this.Result = result;
            this.PosQuantity = posQuantity;
            this.GeneralPosPrice = generalPosPrice;
            this.ReducedPosPrice = reducedPosPrice;
        }
    }
}
