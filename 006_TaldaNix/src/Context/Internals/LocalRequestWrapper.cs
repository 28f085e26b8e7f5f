/*
 * Wraps a local data request obtained from DataProvider and keeps its own copy of the subscribed
 * handlers. When UpdateRequest rebuilds the request for a new type, security or window context,
 * every handler moves from the old request to the new one. Dispose removes the current request
 * from the provider.
 */
using System.Collections.Generic;
using TaldaNix.Data;
using TaldaNix.Data.Provider;
using TaldaNix.Data.Requests;

namespace TaldaNix.Context.Internals {
	internal sealed class LocalRequestWrapper {
		/// <summary>
		/// Mirrors the handlers attached to Request.SafeHandler, because a subscriber list can't be
		/// read back from an event.
		/// </summary>
		private readonly List<StreamDataHandler> handlers;

		public LocalDataRequest Request { get; private set; }

		public event StreamDataHandler Handler {
			add {
				Request.SafeHandler += value;
				handlers.Add(value);
			}
			remove {
				Request.SafeHandler -= value;
				handlers.Remove(value);
			}
		}

		public LocalRequestWrapper(LocalDataType type, Security s, WindowContext wc) {
			Request = DataProvider.CreateLocalRequest(type, s, wc);
			handlers = new List<StreamDataHandler>();
		}

		public void UpdateRequest(LocalDataType type, Security s, WindowContext wc) {
			DataProvider.RemoveLocalRequest(Request);
			// Handlers are detached from the old request before it is replaced, so it no longer
			// calls them.
			foreach (StreamDataHandler h in handlers)
				Request.SafeHandler -= h;
			Request = DataProvider.CreateLocalRequest(type, s, wc);
			foreach (StreamDataHandler h in handlers)
				Request.SafeHandler += h;
		}

		public void Dispose() {
			DataProvider.RemoveLocalRequest(Request);
		}
	}
}
