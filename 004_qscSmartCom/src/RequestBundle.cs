/*
 * Pairs one stream request with the state kept for its subscription; QuotesBundle extends it with
 * book data.
 */
using TaldaNix.Data;

namespace qsc.SmartCom {
	internal class RequestBundle {
		public readonly StreamDataRequest Request;
		public RequestBundle(StreamDataRequest request) { Request = request; }
	}
}
