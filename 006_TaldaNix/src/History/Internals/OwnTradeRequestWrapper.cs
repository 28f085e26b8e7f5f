/*
 * Pairs a stream request with a fresh Position. Dispose closes any open quantity by sending the
 * position a manual trade of the opposite quantity at its GeneralPrice, rounded.
 */
using TaldaNix.Data;
using TaldaNix.Trading;

namespace TaldaNix.History.Internals {
	internal struct OwnTradeRequestWrapper {
		public readonly StreamDataRequest Request;
		public readonly Position Position;

		public OwnTradeRequestWrapper(StreamDataRequest request) {
			Request = request;
			Position = new Position();
		}

		public void Dispose() {
			if (Position.Quantity != 0)
				Position.ProcessReply(Request,
					new OwnTradeReply(OwnTradeSource.Manual, System.DateTime.MinValue,
					0, 0, (int)System.Math.Round(Position.GeneralPrice), -Position.Quantity));
		}
	}
}
