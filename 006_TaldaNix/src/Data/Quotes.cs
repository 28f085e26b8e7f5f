/*
 * Represents an order-book snapshot: an array of Quote values exposed read-only through Count and
 * the indexer. The creator computes the best ask and bid prices and their array indexes and passes
 * them in. The array reference is kept, not copied, so the caller must not change it afterwards.
 */
using System;

namespace TaldaNix.Data {
    // Котировка
    public struct Quote {
        public int Price;
        public int Volume;
        public QuoteType Type;

        // Конструктор
        public Quote(int price, int volume, QuoteType type) {
            Price = price;
            Volume = volume;
            Type = type;
        }
    }

    // Стаканы
    public sealed class Quotes : StreamData {
        // Собственно котировки
        private readonly Quote[] list;

        // Лучшие цены
        public readonly int Ask;
        public readonly int Bid;
        // Индексы лучших цен в массиве
        public readonly int AskIndex;
        public readonly int BidIndex;

        // Количество котировок
        public int Count {
            get { return list.Length; }
        }

        // Индексатор
        public Quote this[int index] {
            // An index outside 0..Count-1 throws IndexOutOfRangeException from the array access.
            get { return list[index]; }
        }

        // Конструктор
        public Quotes(StreamDataRequest request, DateTime received, 
                Quote[] list, int ask, int bid, int askIndex, int bidIndex) 
                : base(request, received) {
            this.list = list;
            this.Ask = ask;
            this.Bid = bid;
            this.AskIndex = askIndex;
            this.BidIndex = bidIndex;
        }

        /// <summary>
        /// Empty has no quotes, Ask at Int32.MaxValue and Bid at Int32.MinValue. Both indexes are
        /// -1, which points to no array element.
        /// </summary>
        public static readonly Quotes Empty = new Quotes(
            StreamDataRequest.Empty, DateTime.MinValue, new Quote[0],
            Int32.MaxValue, Int32.MinValue, -1, -1);
    }
}
