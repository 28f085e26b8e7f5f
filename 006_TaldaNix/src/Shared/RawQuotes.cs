using System;
using System.Collections.Generic;
using TaldaNix.Data;

namespace TaldaNix.Shared
{
	/// <summary>
	/// Стакан как есть: цена в тиках -> объем со знаком (больше нуля - предложение, меньше - спрос).
	/// </summary>
	public sealed class RawQuotes : SortedDictionary<int, int>
	{
		/// <summary>
		/// Снимок стакана: цены по убыванию, сверху предложения, снизу спрос, лучшие цены отмечены.
		/// У пустой стороны цена и индекс те же, что у <see cref="Quotes.Empty"/>.
		/// </summary>
		public Quotes GetQuotes(StreamDataRequest request, DateTime received)
		{
			var list = new Quote[Count];
			int ask = Quotes.Empty.Ask, bid = Quotes.Empty.Bid;
			int askIndex = Quotes.Empty.AskIndex, bidIndex = Quotes.Empty.BidIndex;
			// The dictionary ascends, so the array is filled from its end.
			int i = list.Length;
			foreach (KeyValuePair<int, int> kv in this) {
				i--;
				if (kv.Value > 0) {
					list[i] = new Quote(kv.Key, kv.Value, QuoteType.Ask);
					if (askIndex < 0) {
						askIndex = i;
						ask = kv.Key;
					}
				} else {
					list[i] = new Quote(kv.Key, -kv.Value, QuoteType.Bid);
					bidIndex = i;
					bid = kv.Key;
				}
			}
			if (askIndex >= 0) list[askIndex].Type = QuoteType.BestAsk;
			if (bidIndex >= 0) list[bidIndex].Type = QuoteType.BestBid;
			return new Quotes(request, received, list, ask, bid, askIndex, bidIndex);
		}
	}
}
