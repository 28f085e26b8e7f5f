/*
 * Tracks the order book of one security. Subscribe chooses the security, the channel base listens
 * on its ticker, and UpdateBidAsk fills a quotes array row by row. After the last row it passes
 * the array and the spread to StockHandler subscribers. Row 0 must come first, because it sizes
 * the array and sets the spread.
 */
using System.Collections.Generic;

namespace qsc.SmartCom
{
	using TaldaNix.Connector;

	sealed class StockProvider : StmChannel, IStockProvider
	{
		TaldaNix.Security s = TaldaNix.Security.Empty;
		TaldaNix.Quote[] quotes = new TaldaNix.Quote[0];
		TaldaNix.Spread spread;

		event StockHandler handlers;
		public event StockHandler StockHandler
		{
			// Lock-free add: it retries Combine until no other thread has changed handlers between
			// the read and the CompareExchange.
			add { for(var current = handlers; ;) { var prev = current; var next = (StockHandler)System.Delegate.Combine(prev, value); current = System.Threading.Interlocked.CompareExchange(ref handlers, next, prev); if(current == prev) break; } }
			remove { for(var current = handlers; ;) { var prev = current; var next = (StockHandler)System.Delegate.Remove(prev, value); current = System.Threading.Interlocked.CompareExchange(ref handlers, next, prev); if(current == prev) break; } }
		}
		public void Subscribe(TaldaNix.Security s)
		{
			// A new entry first stops listening on the old ticker; the same entry just
			// resubscribes.
			if(this.s.Entry != s.Entry)
			{
				Unsubscribe();
				this.s = s;
			}
			Subscribe();
		}

		protected override ICollection<string> GetObjectsToListen()
		{
			return new[] { s.Ticker };
		}
		protected override void StartListen(string obj)
		{
			Server.ListenBidAsks(obj);
		}
		protected override void StopListen(string obj)
		{
			Server.CancelBidAsks(obj);
		}
		void UpdateBidAsk(string symbol, int row, int nrows, double bid, double bidsize, double ask, double asksize)
		{
			int iask, ibid;
			iask = s.GetTicks(ask);
			ibid = s.GetTicks(bid);
			if(row == 0)
			{
				if(nrows > 0)
				{
					// Asks fill downward from index nrows-1 and bids upward from nrows; for nrows
					// = 3, row 0 goes to 2 and 3, and row 2 goes to 0 and 5.
					quotes = new TaldaNix.Quote[nrows * 2];
					spread = new TaldaNix.Spread(iask, ibid);
					quotes[nrows - 1] = new TaldaNix.Quote(iask, (int)asksize, TaldaNix.QuoteType.BestAsk);
					quotes[nrows] = new TaldaNix.Quote(ibid, (int)bidsize, TaldaNix.QuoteType.BestBid);
				}
				else
				{
					OnError("Пустой набор данных");
					return;
				}
			}
			else if(quotes.Length == nrows * 2)
			{
				quotes[nrows - row - 1] = new TaldaNix.Quote(iask, (int)asksize, TaldaNix.QuoteType.Ask);
				quotes[nrows + row] = new TaldaNix.Quote(ibid, (int)bidsize, TaldaNix.QuoteType.Bid);
			}
			else
			{
				OnError("Ошибка размерности набора данных");
				return;
			}
			if(row == nrows - 1)
			{
				if(spread.Ask == 0 || spread.Bid == 0)
				{
					OnError("Неполный спред");
					return;
				}
				// Only the two outer ends are checked, and if either has no price, every
				// non-positive quote is dropped.
				if(quotes[0].Price <= 0 || quotes[quotes.Length - 1].Price <= 0)
					quotes = System.Array.FindAll(quotes, q => q.Price > 0);
				if(quotes.Length < 2)
				{
					OnError("Стакан пуст");
					return;
				}
				if(handlers != null)
					handlers(quotes, spread);
			}
		}
	}
}
