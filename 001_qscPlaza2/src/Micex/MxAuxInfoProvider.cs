/*
 * Publishes bid and offer depth totals from the COMMON message of MCXSPOT_MDCOMMON_REPL. The
 * stream is started only when UseOrdLog is off. Requests are keyed by ticker and board through
 * SecKey, and each new request detaches the stream and reattaches it if requests remain.
 * OnStreamData keeps the last totals per bundle and puts an AuxInfo only when either total differs
 * from them.
 */
using System;

using ru.micexrts.cgate.message;

using TaldaNix;
using TaldaNix.Data;

namespace qsc.Plaza2.Micex
{
	internal sealed class MxAuxInfoProvider : StmProvider
	{
		/// <summary>
		/// Holds the totals last published for one request. Both start at 0, so a first record with
		/// 0 and 0 publishes nothing.
		/// </summary>
		private sealed class AuxInfoBundle : RequestBundle
		{
			public int AskTotal;
			public int BidTotal;

			public AuxInfoBundle(StreamDataRequest request) : base(request) { }
		}
	
		private const string

			msgName = "COMMON",

			fnSecBoard = "SECBOARD",
			fnSecCode = "SECCODE",
			fnBidDepthT = "BIDDEPTHT",
			fnOfferDepthT = "OFFERDEPTHT";

		/// <summary>
		/// Column indexes in the COMMON message; -1 means not found.
		/// </summary>
		private int
			fSecBoard, fSecCode,	// char(12)
			
			fBidDepthT,		// Int64
			fOfferDepthT;	// Int64

		public MxAuxInfoProvider(Plaza2 plaza2) : base(plaza2) { }

		protected override void Start()
		{
			// По ордерлогу достоверно получается, поэтому если ордерлог есть - AuxInfo здесь не нужен
			if(!Plaza2.Settings.UseOrdLog)
				Start(Plaza2, "MxAuxInfo", "MCXSPOT_MDCOMMON_REPL", false);
		}

		protected override int GetKey(Security security)
		{
			// Ticker and AuxCode form the key, matched against the code and board read from
			// records.
			return SecKey.GetKey(security.Ticker, security.AuxCode);
		}

		protected override RequestBundle GetRequestBundle(StreamDataRequest request)
		{
			// A new request reopens the stream, so its replay brings the new instrument's current
			// totals too.
			Plaza2.Detach(this);
			if(Requests.Count > 0) Plaza2.Attach(this);
			return new AuxInfoBundle(request);
		}

		protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
		{
			fSecBoard = fSecCode = fBidDepthT = fOfferDepthT = -1;

			if(schemeDesc != null)
			foreach(ru.micexrts.cgate.MessageDesc m in schemeDesc.Messages)
			{
				// Any message other than COMMON rejects the scheme.
				if(m.Name != msgName) return false;
				
				for(int i = 0; i < m.Fields.Length; i++)
					switch(m.Fields[i].Name)
					{
						case fnSecBoard: fSecBoard = i; break;
						case fnSecCode: fSecCode = i; break;
						case fnBidDepthT: fBidDepthT = i; break;
						case fnOfferDepthT: fOfferDepthT = i; break;
					}
			}

			// Open succeeds only when all four fields were found.
			return
				fSecBoard != -1 &&
				fSecCode != -1 &&
				fBidDepthT != -1 &&
				fOfferDepthT != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			// The code is trimmed of spaces before keying; the board is used as read.
			int secKey = SecKey.GetKey(
				msg.Fields[fSecCode].asString().Trim(),
				msg.Fields[fSecBoard].asString());

			RequestBundle b;
			if(Requests.TryGetValue(secKey, out b))
			{
				AuxInfoBundle ab = (AuxInfoBundle)b;

				int ask = msg.Fields[fOfferDepthT].asInt();
				int bid = msg.Fields[fBidDepthT].asInt();

				// Records that repeat the stored totals publish nothing.
				if(ab.AskTotal != ask || ab.BidTotal != bid)
				{	// Есть изменения
					ab.AskTotal = ask;
					ab.BidTotal = bid;

					// Only the ask and bid totals carry values; the time slot is MinValue and the
					// trailing numbers are zero.
					AuxInfo ai = new AuxInfo(
						ab.Request,
						DateTime.UtcNow,
						DateTime.MinValue,
						/* Filter */ 0,
						ask, bid,
						0, 0, 0);

					ab.Request.PutData(ai);
				}
			}
		}
	}
}
