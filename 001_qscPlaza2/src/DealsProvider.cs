/*
 * Turns records of the FORTS_DEALS_REPL deal stream into Deal objects for subscribed securities.
 * OnOpen maps the scheme's field names to column indexes each time the stream opens. OnStreamData
 * then reads every record by those indexes, skips records whose nosystem flag is nonzero, finds
 * the bundle by isin_id and publishes a Deal through CheckAndPut.
 */
using ru.micexrts.cgate.message;

using TaldaNix;
using TaldaNix.Data;

namespace qsc.Plaza2
{
	internal sealed class DealsProvider : StmProvider
	{
		private const string

			msgName = "deal",
			
			fnId_deal = "id_deal",
			fnNosystem = "nosystem",
			fnIsinId = "isin_id",
			fnPrice = "price",
			fnAmount = "amount",
			fnMoment = "moment",
			fnId_ord_buy = "id_ord_buy",
			fnId_ord_sell = "id_ord_sell",
			fnPos = "pos";

		/// <summary>
		/// Column indexes in the deal message; -1 means not found.
		/// </summary>
		private int

			fId_deal,		// uint64
			fNosystem,		// uint8
			fIsinId,		// int32
			fPrice,			// double
			fAmount,		// int32
			fMoment,		// datetime
			fId_ord_buy,	// uint64
			fId_ord_sell,	// uint64
			fPos;			// int32

		public DealsProvider(Plaza2 plaza2) : base(plaza2) { }
		protected override void Start() { Start(Plaza2, "Deals", "FORTS_DEALS_REPL", true); }
		/// <summary>
		/// The security's Id is matched against each record's isin_id.
		/// </summary>
		protected override int GetKey(Security security) { return security.Id; }

		protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
		{
			// Reset on every open, so a field missing from a new scheme fails the final check
			// instead of keeping an old index.
			fId_deal = fNosystem = fIsinId = fPrice = fAmount = fMoment = fId_ord_buy = fId_ord_sell = fPos = -1;

			if(schemeDesc != null)
			foreach(ru.micexrts.cgate.MessageDesc m in schemeDesc.Messages)
			{
				// Any message other than deal rejects the whole scheme.
				if(m.Name != msgName) return false;
				
				for(int i = 0; i < m.Fields.Length; i++)
					switch(m.Fields[i].Name)
					{
						case fnId_deal: fId_deal = i; break;
						case fnNosystem: fNosystem = i; break;
						case fnIsinId: fIsinId = i; break;
						case fnPrice: fPrice = i; break;
						case fnAmount: fAmount = i; break;
						case fnMoment: fMoment = i; break;
						case fnId_ord_buy: fId_ord_buy = i; break;
						case fnId_ord_sell: fId_ord_sell = i; break;
						case fnPos: fPos = i; break;
					}
			}

			// Open succeeds only when all nine fields were found.
			return
				fId_deal != -1 &&
				fNosystem != -1 &&
				fIsinId != -1 &&
				fPrice != -1 &&
				fAmount != -1 &&
				fMoment != -1 &&
				fId_ord_buy != -1 &&
				fId_ord_sell != -1 &&
				fPos != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			if(msg.Fields[fNosystem].asInt() != 0) return;
			
			RequestBundle b;
			if(Requests.TryGetValue(msg.Fields[fIsinId].asInt(), out b))
			{
				DealType dt;
				// Side comes from the larger order id. A sell id of 105 against a buy id of 100
				// gives Sell; equal ids fall to Buy.
				if(msg.Fields[fId_ord_sell].asLong() > msg.Fields[fId_ord_buy].asLong())
					dt = DealType.Sell;
				else
					dt = DealType.Buy;

				Deal deal = new Deal(
					b.Request,
					System.DateTime.UtcNow,
					msg.Fields[fMoment].asDateTime(),
					msg.Fields[fId_deal].asLong(),
					b.Request.Security.GetTicks(msg.Fields[fPrice].asDouble()),
					msg.Fields[fAmount].asInt(),
					dt,
					msg.Fields[fPos].asInt());

				deal.CheckAndPut();
			}
		}
	}
}
