/*
 * Replays trade history once over MCXSPOT_MDTRADE_REPL for a DealHistoryRequest, through
 * TnChannel.ProcessRequest. The constructor keeps only the stream requests whose security has an
 * AuxCode other than "#IDX", keyed by ticker and board. OnOpen signals Done and maps the
 * ALL_TRADES field indexes. OnStreamData keys each record by trimmed code and board and turns
 * matches into Deal objects put through CheckAndPut. The static lock makes runs of all instances
 * go one at a time.
 */
using System;
using System.Collections.Generic;

using ru.micexrts.cgate.message;

using TaldaNix.Data;
using TaldaNix.Data.Fixed;

namespace qsc.Plaza2.Micex
{
	internal sealed class MxHistory : TnChannel
	{
		private static readonly object lockObject = new object();
		private const string

			msgName = "ALL_TRADES",

			fnTradeNo = "TRADENO",
			fnSecBoard = "SECBOARD",
			fnSecCode = "SECCODE",
			fnPrice = "PRICE",
			fnQuantity = "QUANTITY",
			fnTradeTime = "TRADETIME",
			fnBuySell = "BUYSELL";

		private readonly
			DealHistoryRequest request;
		
		/// <summary>
		/// Ticker-and-board key to its stream request; records with other keys are dropped.
		/// </summary>
		private readonly
			Dictionary<int, StreamDataRequest> streamRequests;

		private int

			fTradeNo, // Int64
			fSecBoard, fSecCode, // char(12)
			fPrice, // double
			fQuantity, // Int32
			fTradeTime, // datetime
			fBuySell; // char(1)

		public int StreamDataRequestCount
		{
			get { return streamRequests.Count; }
		}
		
		protected override object LockObject { get { return lockObject; } }

		public MxHistory(Plaza2 plaza2, DealHistoryRequest request) : base(plaza2, "MxHistory", "MCXSPOT_MDTRADE_REPL")
		{
			this.request = request;
			
			#region Подписчики

			streamRequests = new Dictionary<int, StreamDataRequest>();

			foreach(StreamDataRequest r in request)
			{
				// Requests with no AuxCode, or with "#IDX", are left out. Dictionary.Add throws if
				// two share a key.
				if(!string.IsNullOrEmpty(r.Security.AuxCode) && r.Security.AuxCode != "#IDX")
					streamRequests.Add(SecKey.GetKey(r.Security.Ticker, r.Security.AuxCode), r);
			}
			#endregion Подписчики
		}

		protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
		{
			// Ends ProcessRequest's wait for open; the wait for data follows.
			Done.Set();

			fTradeNo = fSecBoard = fSecCode = fPrice = fQuantity = fTradeTime = fBuySell = -1;

			if(schemeDesc != null)
			foreach(ru.micexrts.cgate.MessageDesc m in schemeDesc.Messages)
			{
				// Any message other than ALL_TRADES rejects the scheme.
				if(m.Name != msgName) return false;
				
				for(int i = 0; i < m.Fields.Length; i++)
					switch(m.Fields[i].Name)
					{
						case fnTradeNo: fTradeNo = i; break;
						case fnSecBoard: fSecBoard = i; break;
						case fnSecCode: fSecCode = i; break;
						case fnPrice: fPrice = i; break;
						case fnQuantity: fQuantity = i; break;
						case fnTradeTime: fTradeTime = i; break;
						case fnBuySell: fBuySell = i; break;
					}
			}

			// Open succeeds only when all seven fields were found.
			return
				fTradeNo != -1 &&
				fSecBoard != -1 &&
				fSecCode != -1 &&
				fPrice != -1 &&
				fQuantity != -1 &&
				fTradeTime != -1 &&
				fBuySell != -1;
		}

		protected override void OnStreamData(StreamDataMessage msg)
		{
			// The code is trimmed before keying, the same as the keys built from Ticker and
			// AuxCode.
			int secKey = SecKey.GetKey(
				msg.Fields[fSecCode].asString().Trim(),
				msg.Fields[fSecBoard].asString());
			
			StreamDataRequest streamRequest;
			if(!streamRequests.TryGetValue(secKey, out streamRequest)) return;

			DealType dt;
			// BUYSELL "B" gives Buy and "S" gives Sell. Any other value, empty included, gives
			// Unknown.
			switch(msg.Fields[fBuySell].asString())
			{
				case "B": dt = DealType.Buy; break;
				case "S": dt = DealType.Sell; break;
				default: dt = DealType.Unknown; break;
			}
			
			// The exchange time comes from TRADETIME and the receive time from the local UTC
			// clock.
			Deal deal = new Deal(
				streamRequest,
				DateTime.UtcNow,
				msg.Fields[fTradeTime].asDateTime(),
				msg.Fields[fTradeNo].asLong(),
				streamRequest.Security.GetTicks(msg.Fields[fPrice].asDouble()),
				msg.Fields[fQuantity].asInt(),
				dt,
				0);				// Нет в списке сделок

			deal.CheckAndPut();
		}
	}
}
