/*
 * Collects StreamData items, possibly from several threads, into a locked singly linked chain.
 * Once AttachToRefresher has run, each Fast refresher tick detaches the whole chain and passes
 * every item to the SafeRequest it carries, logging any item whose request is not one.
 */
using System;

using TaldaNix.Data.Requests;
using TaldaNix.Lists;

namespace TaldaNix.Data {
	internal static class DataQueue {
		private static readonly OneWayNode<StreamData>.SynchronizedList queue
			= new OneWayNode<StreamData>.SynchronizedList();

		private static Action refreshHandler;

		public static void AttachToRefresher() {
			// The null check keeps repeated calls from registering the handler twice.
			if (refreshHandler == null) {
				refreshHandler = SafePutData;
				Refresher.Fast.Register(refreshHandler);
			}
		}

		private static void SafePutData() {
			if (queue.DataExist) {
				StreamData data = queue.TakeRoot();
				do {
					SafeRequest request = data.Request as SafeRequest;
					if (request != null) {
						request.SafePutData(data);
					} else {
						string requestType;
						if (data.Request != null) {
							requestType = data.Request.GetType().ToString();
						} else {
							requestType = "{null}";
						}
						Program.Log.Put("Received " + data.GetType() + " with bad request type: " + requestType);
					}
					data = data.Next;
				} while (data != null);
			}
		}

		public static void Enqueue(StreamData data) {
			queue.Add(data);
		}
	}
}
