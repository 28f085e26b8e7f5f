/*
 * Turns the quote feed into auxiliary-info data for subscribed securities. Each quote update is
 * matched to its subscription by ticker. A new AuxInfo is published only when the order totals,
 * the open interest or either price limit differs from what the subscription last saw.
 */
using System;
using TaldaNix.Data;

namespace qsc.SmartCom {
	internal sealed class AuxInfoBundle: RequestBundle {
		/// <summary>
		/// Starts as AuxInfo.Empty; the first update is compared against it.
		/// </summary>
		public AuxInfo LastAuxInfo = AuxInfo.Empty;
		/// <summary>
		/// These hold the limits as the server sent them. The published AuxInfo holds the same
		/// limits converted to ticks.
		/// </summary>
		public double LastHiLimit, LastLoLimit;
		
		public AuxInfoBundle(StreamDataRequest request): base(request) { }
	}

	internal sealed class AuxInfoProvider: StmChannel {
		protected override RequestBundle GetRequestBundle(StreamDataRequest request) {
			// Each subscription gets its own bundle, so UpdateQuote can always cast its looked-up
			// bundle to AuxInfoBundle.
			return new AuxInfoBundle(request);
		}

		protected override void AddHandler() { Server.UpdateQuote += UpdateQuote; }
		protected override void RmvHandler() { Server.UpdateQuote -= UpdateQuote; }
		protected override void StartListen(RequestBundle rb) {
			Server.ListenQuotes(rb.Request.Security.Ticker);
		}
		protected override void StopListen(RequestBundle rb) {
			Server.CancelQuotes(rb.Request.Security.Ticker);
		}

		private void UpdateQuote(string symbol, DateTime datetime, double open,
			double high, double low, double close,
			double last, double volume, double size, double bid, double ask,
			double bidsize, double asksize, double open_int, double go_buy, double go_sell,
			double go_base, double go_base_backed, double high_limit, double low_limit,
			int trading_status, double volat, double theor_price)
		{
			RequestBundle request;
			// Updates for a symbol that has no subscription are dropped.
			if(!Requests.TryGetValue(symbol, out request)) return;

			var ab = (AuxInfoBundle)request;

			// Data is published only when sizes, open interest or price limits change; the raw
			// limit doubles are kept for comparison.
			if(ab.LastAuxInfo.AskTotal != asksize || ab.LastAuxInfo.BidTotal != bidsize ||
			ab.LastAuxInfo.OI != open_int ||
			ab.LastHiLimit != high_limit || ab.LastLoLimit != low_limit)
			{
				var s = request.Request.Security;
				// The (int) casts truncate any fractional sizes or open interest. The last price
				// and both limits are converted to ticks of the subscribed security.
				var ai = new AuxInfo(request.Request, DateTime.UtcNow, datetime,
					s.GetTicks(last), (int)asksize, (int)bidsize, (int)open_int,
					s.GetTicks(high_limit), s.GetTicks(low_limit));
				request.Request.PutData(ai);
				// The stored copy is the one compared on the next update, so an unchanged repeat
				// produces no data.
				ab.LastAuxInfo = ai;

				ab.LastHiLimit = high_limit; ab.LastLoLimit = low_limit;
			}
		}
	}
}
