/*
 * Sends each aux-info subscription to a totals provider and a limits provider. Both get the same
 * AuxInfoRequest wrapper, while unsubscribe hands them the original request, and Dispose closes
 * both.
 */
using System;

using TaldaNix.Data;

namespace qsc.Plaza2
{
	internal sealed class AuxInfoProvider
	{
		private readonly TotalsProvider totals;
		private readonly LimitsProvider limits;

		public AuxInfoProvider(Plaza2 plaza2)
		{
			totals = new TotalsProvider(plaza2);
			limits = new LimitsProvider(plaza2);
		}

		public void Subscribe(StreamDataRequest request)
		{
			AuxInfoRequest air = new AuxInfoRequest(request);
			totals.Subscribe(air);
			limits.Subscribe(air);
		}

		public void Unsubscribe(StreamDataRequest request)
		{
			totals.Unsubscribe(request);
			limits.Unsubscribe(request);
		}

		public void Dispose()
		{
			totals.Dispose();
			limits.Dispose();
		}
	}
}
