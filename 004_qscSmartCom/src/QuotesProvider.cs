/*
 * Stream channel that assembles order-book snapshots from SmartCOM bid/ask rows. Each event
 * carries one row index, the row count and one bid and one ask level. Row 0 starts a new array in
 * the subscription's QuotesBundle, later rows fill it, and the last row publishes a Quotes object.
 * The array holds asks then bids, with the best ask and best bid meeting in the middle, and unset
 * levels at the ends are trimmed before publishing.
 */
using System;
using System.Collections.Generic;
using TaldaNix.Shared;
using TaldaNix.Data;

namespace qsc.SmartCom {
	/// <summary>
	/// Per-subscription buffer of the book being built, plus the best prices and their indices
	/// within List.
	/// </summary>
	internal sealed class QuotesBundle: RequestBundle {
		public Quote[] List;
		public int Ask, Bid, AskIndex, BidIndex;
		
		public QuotesBundle(StreamDataRequest request): base(request) { }
	}

	internal sealed class QuotesProvider: StmChannel {
		/// <summary>
		/// Overridden so each subscription gets a QuotesBundle, which UpdateBidAsk casts back to.
		/// </summary>
		protected override RequestBundle GetRequestBundle(StreamDataRequest request) {
			return new QuotesBundle(request);
		}

		protected override void AddHandler() { Server.UpdateBidAsk += UpdateBidAsk; }
		protected override void RmvHandler() { Server.UpdateBidAsk -= UpdateBidAsk; }
		protected override void StartListen(RequestBundle rb) {
			Server.ListenBidAsks(rb.Request.Security.Ticker);
		}
		protected override void StopListen(RequestBundle rb) {
			Server.CancelBidAsks(rb.Request.Security.Ticker);
		}

		/// <summary>
		/// Publishes a book with no levels, using int.MaxValue and int.MinValue as ask and bid and
		/// -1 for both indices to mark missing sides.
		/// </summary>
		private static void PutEmptyQuotes(StreamDataRequest request) {
			var q = new Quotes(request, DateTime.UtcNow, new Quote[0],
				int.MaxValue, int.MinValue, -1, -1);
			request.PutData(q);
		}

		private void UpdateBidAsk(string symbol, int row, int nrows,
			double bid, double bidsize, double ask, double asksize)
		{
			RequestBundle request;
			if(!Requests.TryGetValue(symbol, out request)) return;

			var s = request.Request.Security;
			var qb = (QuotesBundle)request;
			int iask = s.GetTicks(ask), ibid = s.GetTicks(bid);

			// Layout for nrows 3: row 0 puts its ask at index 2 and bid at 3, row 1 at 1 and 4,
			// row 2 at 0 and 5, so asks run from farthest to best and bids from best to farthest.
			if(row == 0) {
				if(nrows > 0) {	// nrows для S_ASK и S_BID одинакова
					qb.List = new Quote[nrows * 2];
					qb.List[nrows - 1] = new Quote(iask, (int)asksize, QuoteType.BestAsk);
					qb.List[nrows] = new Quote(ibid, (int)bidsize, QuoteType.BestBid);
					qb.Ask = iask; qb.Bid = ibid;
					qb.AskIndex = nrows - 1;
					qb.BidIndex = nrows;
				}
				else {
					// A first row announcing no rows at all means an empty book.
					PutEmptyQuotes(request.Request);
					return;
				}
			}
			else if(qb.List.Length == nrows * 2) {
				// Rows after the first are written only while the array still has 2 * nrows slots
				// from the row-0 update; a mismatch gives the request an error status.
				qb.List[nrows - row - 1] = new Quote(iask, (int)asksize, QuoteType.Ask);
				qb.List[nrows + row] = new Quote(ibid, (int)bidsize, QuoteType.Bid);
			}
			else {
				request.Request.PutStatus(StatusType.Error, "Ошибка размерности набора данных");
				return;
			}

			// Only the last row publishes, so intermediate rows never produce a partial book.
			if(row == nrows - 1) {
				Quote[] ql = qb.List;
				// Unset levels keep price 0; if either end is unset, the contiguous run of priced
				// levels from the first priced one is kept. Example: [0, 0, A, B, B1, B2] with B
				// the best bid becomes [A, B, B1, B2], giving BidIndex 1 and AskIndex 0.
				if(ql[0].Price <= 0 || ql[ql.Length - 1].Price <= 0) {
					int f = 0;
					// If every level is unset, an empty book is published instead.
					while(ql[f].Price == 0) if(++f >= ql.Length) {
						PutEmptyQuotes(request.Request);

						return;
					}
					int n = f + 1;
					while(n < ql.Length && ql[n].Price != 0) n++;
					Quote[] nql = new Quote[n - f];
					Array.Copy(ql, f, nql, 0, nql.Length);
					ql = nql;
					
					f = 0;
					while(f < ql.Length) {
						if(ql[f].Type == QuoteType.BestBid) {
							qb.Bid = ql[f].Price;
							qb.BidIndex = f;
							break;
						}
						f++;
					}
					if(f >= ql.Length) {
						qb.Bid = int.MinValue;
						qb.BidIndex = -1;
					}
					
					// The level just before the best bid becomes the best ask; a bid at index 0
					// means no ask side, and if no best bid was found the last level is taken.
					if(--f < 0) {
						qb.Ask = int.MaxValue;
						qb.AskIndex = -1;
					}
					else {
						qb.Ask = ql[f].Price;
						qb.AskIndex = f;
					}
				}

				var q = new Quotes(request.Request, DateTime.UtcNow, ql,
					qb.Ask, qb.Bid, qb.AskIndex, qb.BidIndex);
				request.Request.PutData(q);
			}
		}
	}
}
