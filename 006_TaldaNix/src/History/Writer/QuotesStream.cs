using System;
using System.Collections.Generic;
using TaldaNix.Data;

namespace TaldaNix.History.Writer
{
	/// <summary>
	/// Пишет стакан одного инструмента. Запись - только изменения относительно прошлой записи:
	/// количество, затем пары (приращение цены от прошлой записанной цены, объем). Объем со
	/// знаком, как в RawQuotes: покупка отрицательная, продажа положительная; 0 удаляет уровень.
	/// </summary>
	sealed class QuotesStream : IQshWriterStream
	{
		readonly DataWriter dw;
		readonly int sid;
		// Записанный в файл стакан: цена - объем со знаком
		Dictionary<int, int> book = new Dictionary<int, int>();
		readonly List<KeyValuePair<int, int>> changes = new List<KeyValuePair<int, int>>();
		int lastPrice;

		public QuotesStream(DataWriter dw, int sid, Security s)
		{
			this.dw = dw;
			this.sid = sid;

			dw.Write((byte)QshStreamType.Quotes);
			dw.Write(s.Entry);
		}

		public void Write(DateTime dateTime, StreamData data)
		{
			Quotes q = (Quotes)data;

			var newBook = new Dictionary<int, int>(q.Count);
			for (int i = 0; i < q.Count; i++)
			{
				Quote quote = q[i];
				switch (quote.Type)
				{
					case QuoteType.Ask:
					case QuoteType.BestAsk:
						if (quote.Volume != 0)
							newBook[quote.Price] = quote.Volume;
						break;
					case QuoteType.Bid:
					case QuoteType.BestBid:
						if (quote.Volume != 0)
							newBook[quote.Price] = -quote.Volume;
						break;
				}
			}

			changes.Clear();
			foreach (var level in book)
				if (!newBook.ContainsKey(level.Key))
					changes.Add(new KeyValuePair<int, int>(level.Key, 0));
			foreach (var level in newBook)
			{
				int old;
				if (!book.TryGetValue(level.Key, out old) || old != level.Value)
					changes.Add(level);
			}
			changes.Sort((a, b) => a.Key.CompareTo(b.Key));
			book = newBook;

			dw.WriteRecHeader(sid, dateTime);
			dw.WriteLeb128(changes.Count);
			foreach (var c in changes)
			{
				dw.WriteLeb128(c.Key - lastPrice);
				lastPrice = c.Key;
				dw.WriteLeb128(c.Value);
			}
		}
	}
}
