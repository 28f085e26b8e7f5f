/*
 * Fetches deal history for several securities at once. Each stream request is indexed by its
 * ticker-and-auxcode key. Every record in the transfer is parsed into a deal for the matching
 * request, or skipped if no request matches.
 */
using System.Collections.Generic;
using TaldaNix.Data.Fixed;
using TaldaNix.Connector;
using TaldaNix.Data;

namespace qsc.Quik
{
	internal sealed class History : TnChannel
	{
		private readonly DealHistoryRequest request;
		private readonly Dictionary<int, StreamDataRequest> requests = 
			new Dictionary<int, StreamDataRequest>();

		public History(
			AgentManager amgr,
			DealHistoryRequest request
		)
			: base(amgr, REQUEST_HISTORY, request)
		{
			this.request = request;
			
			foreach (StreamDataRequest r in request)
			{
				// Add throws if two requests produce the same key.
				requests.Add(
					QuikConnector.GetKey(r.Security.Ticker, r.Security.AuxCode),
					r
				);
			}
		}

		protected override void ReadData(ShMemory mem)
		{
			int key = DealReader.ReadKey(mem);
			if (requests.TryGetValue(key, out var r))
			{
				DealReader.ReadDeal(mem, r);
			}
			else
			{
				DealReader.SkipDeal(mem);
			}
		}
	}
}
