/*
 * Finds the market data request for a security and stream type, or makes a new one. Registering a
 * new request waits until disposal, so the caller can use Request first, for example inside a
 * using block. On disposal a new request is stored, passed to the callback and, when online,
 * subscribed; an existing request is left as it is.
 */
using System;
using System.Collections.Generic;
using TaldaNix.Connector.Manager;
using TaldaNix.Data.Requests;

namespace TaldaNix.Data.Provider
{
    internal sealed class SubscribeContext : IDisposable
    {
        public readonly MarketDataRequest Request;

        private readonly Dictionary<int, MarketDataRequest> requests;

        private readonly DataRequestHandler onAdded;

        private readonly bool isOnline;

        private readonly int key;

        private readonly bool isNew;

        public SubscribeContext(
            Dictionary<int, MarketDataRequest> requests,
            Security s,
            StreamDataRequestType type,
            DataRequestHandler onAdded,
            bool isOnline
            )
        {
            this.requests = requests;
            this.onAdded = onAdded;
            this.isOnline = isOnline;
            key = DataProvider.GetRequestKey(type, s);
            if (!requests.TryGetValue(key, out Request))
            {
                var cc = ConnectorManager.GetConnector(s.CName);
                // A security whose connector is not found still gets a request, bound to
                // ConnectorContainer.Null.
                if (cc == null)
                    cc = ConnectorContainer.Null;
                Request = new MarketDataRequest(type, s, cc);
                isNew = true;
            }
        }

        public void Dispose()
        {
            if (isNew)
            {
                // Dictionary.Add throws if the key is already present, so Dispose must run once,
                // and no other request with this key may be added in between.
                requests.Add(key, Request);
                if (onAdded != null) onAdded(Request);
                if (isOnline) Request.ConnectorContainer.Subscribe(Request);
            }
        }
    }
}
