/*
 * Reads order-book updates for one security from a history stream and forwards them to subscribed
 * quote requests. Each record holds a count of entries, and each entry is a price delta followed
 * by a volume, both LEB128-encoded. Prices accumulate into lastPrice. A zero volume deletes that
 * price level and any other volume sets it. When push is true, every subscriber receives a quotes
 * object built from the whole current book.
 */
using System;
using System.Collections.Generic;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace TaldaNix.History.Reader.V4 {
	internal sealed class QuotesStream: QshReaderStream {
		private readonly RawQuotes rawQuotes;
		private StreamDataRequest[] requests;
		private int lastPrice;

		public QuotesStream(DataReader dr): base(QshStreamType.Quotes, dr) {
			this.Security = new Security(dr.ReadString());
			rawQuotes = new RawQuotes();
			requests = EmptyRequests;
		}

		public override void Subscribe(StreamDataRequest request) {
			// Requests of any other type are ignored silently.
			if (request.Type == StreamDataRequestType.Quotes)
				ArrayUtils.AddItem(ref requests, request);
		}

		public override void Unsubscribe(StreamDataRequest request) {
			ArrayUtils.RemoveItem(ref requests, request);
		}

		public override void Read(bool push, DateTime received) {
			int count = (int)dr.ReadLeb128();
			for (int i = 0; i < count; i++) {
				// Deltas are relative to the previous entry and to earlier records. For example,
				// with lastPrice at 100, deltas of 2 and then 3 address the levels 102 and 105.
				lastPrice += (int)dr.ReadLeb128();
				int volume = (int)dr.ReadLeb128();
				if (volume == 0) {
					rawQuotes.Remove(lastPrice);
				} else {
					rawQuotes[lastPrice] = volume;
				}
			}
			if (push)
				foreach (StreamDataRequest r in requests)
					r.PutData(rawQuotes.GetQuotes(r, received));
		}
	}
}
