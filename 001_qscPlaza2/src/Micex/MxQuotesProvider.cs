/*
 * Keeps the aggregated order book for each subscribed security from the replication stream and
 * sends each changed book out once per transaction. Each row arrives under a replID. The first row
 * for a wanted security starts tracking that replID in replIds, together with its tick price and
 * its bundle. Later rows with the same replID update, move or remove that price level, or hand it
 * over to another subscribed security. OnStreamData only marks bundles as changed. OnTnCommit
 * turns each changed RawQuotes into quotes and passes them to the request. A new replication
 * lifetime or an open clears all tracked rows and books.
 */
using System;
using System.Collections.Generic;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using TaldaNix;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace qsc.Plaza2.Micex
{
	// Поставщик котировок

	internal sealed class MxQuotesProvider : StmProvider
	{
		#region Идентификаторы

		private const string
			msgName = "ORDERBOOK",
			fnReplId = "replID",
			fnReplAct = "replAct",
			fnSecBoard = "SECBOARD",
			fnSecCode = "SECCODE",
			fnPrice = "PRICE",
			fnQuantity = "QUANTITY",
			fnBuySell = "BUYSELL";

		#endregion

		// ----------------------------------

		private struct Repl
		{
			/// <summary>
			/// Price level in ticks that this row last wrote into the bundle's RawQuotes, so a
			/// later change or delete can remove exactly that level.
			/// </summary>
			public int Price;
			public QuotesBundle QuotesBundle;

			public Repl(int price, QuotesBundle qb)
			{
				Price = price;
				QuotesBundle = qb;
			}
		}

		/// <summary>
		/// Maps replID to the level it occupies; it holds only rows that currently contribute
		/// volume to some bundle.
		/// </summary>
		private Dictionary<long, Repl> replIds;

		/// <summary>
		/// Set when any bundle changes in the current transaction, so OnTnCommit can skip scanning
		/// bundles when nothing changed.
		/// </summary>
		private bool quotesUpdated;

		private int
			fReplId, fReplAct,
			fSecBoard, fSecCode,
			fPrice, fQuantity, fBuySell;

		public MxQuotesProvider(Plaza2 plaza2) : base(plaza2)
		{
		}

		protected override void Start()
		{
			// The stream is opened only when the order log is not used as the quote source.
			if (!Plaza2.Settings.UseOrdLog)
				Start(Plaza2, "MxQuotes", "MCXSPOT_AGGR_REPL", false);
		}

		protected override int GetKey(Security security)
		{
			return SecKey.GetKey(security.Ticker, security.AuxCode);
		}

		protected override RequestBundle GetRequestBundle(StreamDataRequest request)
		{
			// Detaches from Plaza2, then attaches again only if Requests is non-empty at this
			// point.
			Plaza2.Detach(this);
			if (Requests.Count > 0) Plaza2.Attach(this);
			return new QuotesBundle(request);
		}


		protected override void OnReplLifeNum()
		{
			// Replaced rather than cleared, and every book is emptied, because replIDs from the
			// previous lifetime no longer identify the same rows.
			replIds = new Dictionary<long, Repl>();
			quotesUpdated = false;

			foreach (var requestBundle in Requests.Values)
			{
				var qb = (QuotesBundle)requestBundle;
				qb.RawQuotes.Clear();
			}
		}

		protected override bool OnOpen(SchemeDesc schemeDesc)
		{
			// Resets the book state before the field indexes are resolved again.
			OnReplLifeNum();

			fReplId = fReplAct = fSecBoard = fSecCode =
				fPrice = fQuantity = fBuySell = -1;

			if (schemeDesc != null)
			{
				foreach (var mDesc in schemeDesc.Messages)
				{
					// Any message other than ORDERBOOK in the scheme rejects it outright.
					if (mDesc.Name != msgName) return false;

					for (var i = 0; i < mDesc.Fields.Length; i++)
					{
						switch (mDesc.Fields[i].Name)
						{
							case fnReplId: fReplId = i; break;
							case fnReplAct: fReplAct = i; break;
							case fnSecBoard: fSecBoard = i; break;
							case fnSecCode: fSecCode = i; break;
							case fnPrice: fPrice = i; break;
							case fnQuantity: fQuantity = i; break;
							case fnBuySell: fBuySell = i; break;
						}
					}
				}
			}

			// A null scheme, or one that lacks any required field, leaves an index at -1 and fails
			// the open.
			return fReplId != -1 && fReplAct != -1 && fSecBoard != -1 &&
				fSecCode != -1 && fPrice != -1 && fQuantity != -1 && fBuySell != -1;
		}

		/// <summary>
		/// Signs the quantity by side: "B" with quantity 10 gives -10, "S" gives +10, and any other
		/// side gives 0, which callers treat like a delete.
		/// </summary>
		private int GetVolume(StreamDataMessage msg)
		{
			switch (msg.Fields[fBuySell].asString())
			{
				case "B":
					return -msg.Fields[fQuantity].asInt();

				case "S":
					return msg.Fields[fQuantity].asInt();
			}

			return 0;
		}


		protected override void OnStreamData(StreamDataMessage msg)
		{
			var replId = msg.Fields[fReplId].asLong();
			var secCode = msg.Fields[fSecCode].asString().TrimEnd();
			var secBoard = msg.Fields[fSecBoard].asString();

			// Запись уже отслеживается?
			Repl repl;
			if (replIds.TryGetValue(replId, out repl))
			{
				var qb = repl.QuotesBundle;

				// A non-zero replAct marks the row as deleted, so its level is dropped whatever
				// the other fields say.
				if (msg.Fields[fReplAct].asLong() != 0)
				{
					replIds.Remove(replId);
					qb.RawQuotes.Remove(repl.Price);
				}
				else if (secCode == qb.Request.Security.Ticker &&
					secBoard == qb.Request.Security.AuxCode)
				{
					var price = qb.Request.Security.GetTicks(
						msg.Fields[fPrice].asDouble());

					var volume = GetVolume(msg);

					// A zero tick price or zero volume means the row no longer holds a level.
					if (price == 0 || volume == 0)
					{
						replIds.Remove(replId);
						qb.RawQuotes.Remove(repl.Price);
					}
					else
					{
						// When the price moved, say from 1500 to 1501 ticks, the old level is
						// dropped and the record is rewritten before the new level is stored.
						if (price != repl.Price)
						{
							replIds[replId] = new Repl(price, qb);
							qb.RawQuotes.Remove(repl.Price);
						}
						qb.RawQuotes[price] = volume;
					}
				}
				else
				{
					// Запись сменила инструмент
					qb.RawQuotes.Remove(repl.Price);

					var price = msg.Fields[fPrice].asDouble();
					var volume = GetVolume(msg);

					var secKey = SecKey.GetKey(secCode, secBoard);

					RequestBundle requestBundle;
					// The row is tracked again only if it now belongs to another subscribed
					// security and carries a real price and volume.
					if (price != 0 && volume != 0 &&
						Requests.TryGetValue(secKey, out requestBundle))
					{
						// Перескочила в наш инструмент
						var qbn = (QuotesBundle)requestBundle;
						var priceTicks = qbn.Request.Security.GetTicks(price);

						replIds[replId] = new Repl(priceTicks, qbn);

						qbn.RawQuotes[priceTicks] = volume;
						qbn.Updated = true;
					}
					else
						// Просто вышла за пределы
						replIds.Remove(replId);
				}

				// The original bundle is flagged in every tracked case, since its book has
				// changed.
				qb.Updated = quotesUpdated = true;
			}
			else
			{
				// Добавление новой записи
				var secKey = SecKey.GetKey(secCode, secBoard);

				RequestBundle requestBundle;
				// Rows that are untracked and already deleted, or that belong to securities nobody
				// requested, are ignored.
				if (Requests.TryGetValue(secKey, out requestBundle) &&
					msg.Fields[fReplAct].asLong() == 0)
				{
					var qb = (QuotesBundle)requestBundle;
					var price = qb.Request.Security.GetTicks(
						msg.Fields[fPrice].asDouble());
					var volume = GetVolume(msg);

					if (price != 0 && volume != 0)
					{
						replIds.Add(replId, new Repl(price, qb));
						qb.RawQuotes[price] = volume;
						qb.Updated = quotesUpdated = true;
					}
				}
			}
		}

		protected override void OnTnCommit()
		{
			if (quotesUpdated)
			{
				quotesUpdated = false;

				foreach (var requestBundle in Requests.Values)
				{
					var qb = (QuotesBundle)requestBundle;

					if (!qb.Updated) continue;
					qb.Updated = false;

					// Quotes carry the current UTC time, not a time from the stream.
					var data = qb.RawQuotes.GetQuotes(
						qb.Request, DateTime.UtcNow);

					qb.Request.PutData(data);
				}
			}
		}


		#region Вложенные типы

		private sealed class QuotesBundle : RequestBundle
		{
			public readonly RawQuotes RawQuotes;
			public bool Updated;

			public QuotesBundle(StreamDataRequest request) : base(request)
			{
				RawQuotes = new RawQuotes();
			}
		}

		#endregion
	}
}
