/*
 * Replays deal history once over FORTS_DEALS_REPL for a DealHistoryRequest, run through
 * TnChannel.ProcessRequest. The constructor keeps only the stream requests whose security has no
 * AuxCode, keyed by Id. OnOpen signals Done, initializes the history request and maps field
 * indexes. OnStreamData turns each matching record whose nosystem flag is zero into a Deal and
 * puts it. The lock is static, so history runs of all instances go one at a time.
 */
using System;
using System.Collections.Generic;

using ru.micexrts.cgate.message;

using TaldaNix.Data;
using TaldaNix.Data.Fixed;

namespace qsc.Plaza2
{
	internal sealed class History : TnChannel
	{
		/// <summary>
		/// Static, so ProcessRequest calls on separate History objects are serialized.
		/// </summary>
		private static readonly object lockObject = new object();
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

		private readonly
			DealHistoryRequest request;
		
		/// <summary>
		/// Security Id to its stream request; only these securities get deals.
		/// </summary>
		private readonly
			Dictionary<int, StreamDataRequest> streamRequests;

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

		public int StreamDataRequestCount
		{
			get { return streamRequests.Count; }
		}
		
		protected override object LockObject { get { return lockObject; } }

		public History(Plaza2 plaza2, DealHistoryRequest request) : base(plaza2, "History", "FORTS_DEALS_REPL")
		{
			this.request = request;

			#region Подписчики

			streamRequests = new Dictionary<int, StreamDataRequest>();

			foreach(StreamDataRequest r in request)
			{
				// Securities with an AuxCode are left out. Dictionary.Add throws if two requests
				// share a security Id.
				if(string.IsNullOrEmpty(r.Security.AuxCode))
					streamRequests.Add(r.Security.Id, r);
			}
			#endregion Подписчики
		}

		protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
		{
			// Ends ProcessRequest's first wait, for open. The second wait then runs until online,
			// error or disconnect sets Done again.
			Done.Set();

			request.Initialize(0);

			fId_deal = fNosystem = fIsinId = fPrice = fAmount = fMoment = fId_ord_buy = fId_ord_sell = fPos = -1;

			if(schemeDesc != null)
			foreach(ru.micexrts.cgate.MessageDesc m in schemeDesc.Messages)
			{
				// Any message other than deal rejects the scheme.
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
			StreamDataRequest streamRequest;
			// Unknown securities are dropped before any other field is read.
			if(!streamRequests.TryGetValue(msg.Fields[fIsinId].asInt(), out streamRequest)) return;
			
			// Сделка задним числом не публикуется
			if(msg.Fields[fNosystem].asInt() != 0) return;

			DealType dt;
			// The larger order id decides the side: 105 sell against 100 buy gives Sell, and equal
			// ids give Buy.
			if(msg.Fields[fId_ord_sell].asLong() > msg.Fields[fId_ord_buy].asLong())
				dt = DealType.Sell;
			else
				dt = DealType.Buy;

			Deal deal = new Deal(
				streamRequest,
				DateTime.UtcNow,
				msg.Fields[fMoment].asDateTime(),
				msg.Fields[fId_deal].asLong(),
				streamRequest.Security.GetTicks(msg.Fields[fPrice].asDouble()),
				msg.Fields[fAmount].asInt(),
				dt,
				msg.Fields[fPos].asInt());

			deal.CheckAndPut();
		}
	}
}
