/*
 * The base stream data item: its owning request and receive time, linkable as a one-way list node.
 */
using System;
using TaldaNix.Lists;

namespace TaldaNix.Data {
	public class StreamData: OneWayNode<StreamData> {
		public readonly StreamDataRequest Request;
		public readonly DateTime Received;

		public StreamData(StreamDataRequest request, DateTime received) {
			Request = request;
			Received = received;
		}
	}
}
