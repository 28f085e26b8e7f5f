/*
 * Adds a separate list of real-time handlers on top of SafeRequest. HandlerCount sums both lists,
 * and RealTimePutData sends data only to the real-time handlers.
 */
namespace TaldaNix.Data.Requests {
	internal abstract class DataRequest: SafeRequest {
		public DataRequest(StreamDataRequestType type, Security security)
			: base(type, security) {
			realTimeHandlers = new StreamDataHandler[0];
		}

		public override int HandlerCount {
			get { return realTimeHandlers.Length + base.HandlerCount; }
		}

		public event StreamDataHandler RealTimeHandler {
			add { TaldaNix.Shared.ArrayUtils.AddItem(ref realTimeHandlers, value); }
			remove { TaldaNix.Shared.ArrayUtils.RemoveItem(ref realTimeHandlers, value); }
		}

		protected void RealTimePutData(StreamData data) {
			foreach (StreamDataHandler h in realTimeHandlers)
				h(data);
		}

		private StreamDataHandler[] realTimeHandlers;
	}
}
