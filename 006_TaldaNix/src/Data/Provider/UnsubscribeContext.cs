/*
 * Looks up a request by a key built from data type and security when created; on Dispose, if that
 * request exists and no handlers remain, it is removed from the dictionary, unsubscribed through
 * its connector container when online, and passed to onRemoved. Wrapping handler removal in a
 * using block ties cleanup to its end.
 */
using System.Collections.Generic;
using TaldaNix.Data.Requests;

namespace TaldaNix.Data.Provider
{
	/// <summary>
	/// Автоматической удаление запроса из специального списка, если у него нет обработчиков.
	/// </summary>
	internal sealed class UnsubscribeContext : System.IDisposable
	{
		public readonly MarketDataRequest Request;	// ! Может быть null
		readonly Dictionary<int, MarketDataRequest> requests;
		readonly DataRequestHandler onRemoved;
		readonly bool isOnline;
		readonly int key;

		public UnsubscribeContext(Dictionary<int, MarketDataRequest> requests, Security s,
			StreamDataRequestType type, DataRequestHandler onRemoved, bool isOnline)
		{
			this.requests = requests;
			this.onRemoved = onRemoved;
			this.isOnline = isOnline;
			key = DataProvider.GetRequestKey(type, s);
			// A missing key leaves Request null, and Dispose then does nothing.
			requests.TryGetValue(key, out Request);
		}

		public void Dispose()
		{
			if (Request != null && Request.HandlerCount == 0) {
				requests.Remove(key);
				if (isOnline)
					Request.ConnectorContainer.Unsubscribe(Request);
				if (onRemoved != null)
					onRemoved(Request);
			}
		}
	}
}
