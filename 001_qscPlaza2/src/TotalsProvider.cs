/*
 * Publishes the total buy and sell order volume per instrument from the common stream, unless the
 * order log is configured instead. Requests are keyed by instrument id. Each row is matched to its
 * request and turned into an AuxInfo only when a total has changed.
 */
using System;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
	sealed class TotalsProvider : StmProvider
	{
		const string msgName = "common";

		const string fnIsinId = "isin_id";
		const string fnOrdersSellAmount = "orders_sell_amount";
		const string fnOrdersBuyAmount = "orders_buy_amount";

		int fIsinId;
		int fOrdersSellAmount;
		int fOrdersBuyAmount;

		public TotalsProvider(Plaza2 plaza2) : base(plaza2) { }

		protected override void Start()
		{
			if (!Plaza2.Settings.UseOrdLog)
				Start(Plaza2, "Totals", "FORTS_FUTCOMMON_REPL", false);
		}

		protected override int GetKey(Security security)
		{
			return security.Id;
		}

		/// <summary>
		/// A new request reopens the stream, so its replay brings the current totals of the new
		/// instrument too.
		/// </summary>
		protected override RequestBundle GetRequestBundle(StreamDataRequest request)
		{
			// Requests is still the map from before this request is added, so a restart happens
			// only when other requests exist. For the first request, the attach in Subscribe
			// starts the stream.
			Plaza2.Detach(this);
			if (Requests.Count > 0)
				Plaza2.Attach(this);
			return new RequestBundle(request);
		}

		protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
		{
			fIsinId = -1;
			fOrdersSellAmount = -1;
			fOrdersBuyAmount = -1;
			if (schemeDesc != null)
			{
				foreach (var md in schemeDesc.Messages)
				{
					if (md.Name != msgName)
						return false;

					for (int i = 0; i < md.Fields.Length; i++)
					{
						switch (md.Fields[i].Name)
						{
							case fnIsinId: fIsinId = i; break;
							case fnOrdersSellAmount: fOrdersSellAmount = i; break;
							case fnOrdersBuyAmount: fOrdersBuyAmount = i; break;
						}
					}
				}
			}
			// All three fields must be present for the scheme to be accepted.
			return fIsinId >= 0 && fOrdersSellAmount >= 0 && fOrdersBuyAmount >= 0;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			RequestBundle bundle;
			if (Requests.TryGetValue(msg.Fields[fIsinId].asInt(), out bundle))
			{
				// Requests on this stream must be AuxInfoRequest, otherwise the cast throws.
				var request = (AuxInfoRequest)bundle.Request;
				var ask = msg.Fields[fOrdersSellAmount].asInt();
				var bid = msg.Fields[fOrdersBuyAmount].asInt();
				// Unchanged totals are dropped: with ask 10 and bid 12 stored, a row with 10 and
				// 12 sends nothing, while 10 and 13 sends one update.
				if (request.AskTotal != ask || request.BidTotal != bid)
				{
					request.AskTotal = ask;
					request.BidTotal = bid;

					var info = new AuxInfo(request.SrcRequest, DateTime.UtcNow, DateTime.MinValue,
						0, ask, bid, 0, request.HiLimit, request.LoLimit);
					request.SrcRequest.PutData(info);
				}
			}
		}
	}
}
