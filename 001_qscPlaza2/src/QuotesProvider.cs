/*
 * Passes each quotes subscription and unsubscription to the order-log provider first and then the
 * aggregated one. The order-log provider runs its stream only when UseOrdLog is set.
 */
using System;

namespace qsc.Plaza2
{
	internal sealed class QuotesProvider
	{
		private readonly QuotesAggr aggr;
		private readonly QuotesOrdLog ordLog;

		public QuotesProvider(Plaza2 plaza2)
		{
			aggr = new QuotesAggr(plaza2);
			ordLog = new QuotesOrdLog(plaza2);
		}
		
		public void Subscribe(TaldaNix.Data.StreamDataRequest request)
		{
			ordLog.Subscribe(request);
			aggr.Subscribe(request);
		}

		public void Unsubscribe(TaldaNix.Data.StreamDataRequest request)
		{
			ordLog.Unsubscribe(request);
			aggr.Unsubscribe(request);
		}

		public void Dispose()
		{
			// Disposes the aggregated provider first, the reverse of subscribe order.
			aggr.Dispose();
			ordLog.Dispose();
		}
	}
}
