/*
 * Keeps the application-wide registry of market data requests, keyed by an int, and of local data
 * requests. It also keeps each market request attached to the connector whose name matches its
 * security's CName. The static constructor hooks connector add and remove notifications, so a
 * connector that appears later picks up waiting requests, and a removed one leaves its requests
 * pointing at ConnectorContainer.Null. Subscribe and Unsubscribe pass the dictionary, the matching
 * event and the current online flag to SubscribeContext and UnsubscribeContext objects.
 * SwitchToOffline and SwitchToOnline unsubscribe or resubscribe every market request through its
 * current connector container.
 */
using System.Collections.Generic;
using TaldaNix.Connector.Manager;
using TaldaNix.Context;
using TaldaNix.Data.Requests;

namespace TaldaNix.Data.Provider
{
    internal static class DataProvider
    {
        public static event DataRequestHandler RequestAdded;
        public static event DataRequestHandler RequestRemoved;

        private static readonly Dictionary<int, MarketDataRequest>
            marketRequests = new Dictionary<int, MarketDataRequest>();
        private static readonly List<LocalDataRequest>
            localRequests = new List<LocalDataRequest>();

        /// <summary>
        /// Starts true. The connector handlers only change subscriptions while this is set, and the
        /// Switch methods check it so that a repeated call does nothing.
        /// </summary>
        private static bool isOnline = true;

        static DataProvider()
        {
            ConnectorManager.ConnectorAdded += ConnectorAdded;
            ConnectorManager.ConnectorRemoved += ConnectorRemoved;
        }

        private static void ConnectorAdded(ConnectorContainer cc)
        {
            // Matching is by name, so a request left on ConnectorContainer.Null by an earlier
            // removal is reattached here. It is subscribed only when online.
            foreach (MarketDataRequest i in marketRequests.Values)
                if (i.Security.CName == cc.Name)
                {
                    i.ConnectorContainer = cc;
                    if (isOnline)
                        cc.Subscribe(i);
                }
        }

        private static void ConnectorRemoved(ConnectorContainer cc)
        {
            foreach (MarketDataRequest i in marketRequests.Values)
                if (i.ConnectorContainer == cc)
                {
                    if (isOnline)
                    {
                        cc.Unsubscribe(i);
                        i.PutStatus(StatusType.Error, "Подключение удалено");
                    }
                    // The request stays in marketRequests and only loses its connector link, so a
                    // later ConnectorAdded with the same name can pick it back up.
                    i.ConnectorContainer = ConnectorContainer.Null;
                }
        }

        public static int GetRequestKey(StreamDataRequestType type, Security s)
        {
            // For type 0 the key is just the hash code of s.Entry. For type 1 it is that hash XOR
            // 3987521, so the same security gets a different key per request type.
            return s.Entry.GetHashCode() ^ ((int)type * 3987521);
        }

        public static SubscribeContext Subscribe(StreamDataRequestType type, Security s)
        {
            // isOnline is passed by value, so the context sees the flag as it was at this call.
            return new SubscribeContext(marketRequests, s, type, RequestAdded, isOnline);
        }

        public static UnsubscribeContext Unsubscribe(StreamDataRequestType type, Security s)
        {
            return new UnsubscribeContext(marketRequests, s, type, RequestRemoved, isOnline);
        }

        public static LocalDataRequest CreateLocalRequest(LocalDataType type,
            Security s, WindowContext wc)
        {
            LocalDataRequest ldr = new LocalDataRequest(type, s, wc);
            localRequests.Add(ldr);

            // The event fires after the request is stored, so handlers already find it in
            // LocalRequests.
            if (RequestAdded != null)
                RequestAdded(ldr);

            return ldr;
        }

        public static void RemoveLocalRequest(LocalDataRequest request)
        {
            // Removing a request that is not in the list does nothing and raises no event.
            if (localRequests.Remove(request))
            {
                if (RequestRemoved != null)
                    RequestRemoved(request);
            }
        }

        public static void SwitchToOffline()
        {
            if (isOnline)
            {
                isOnline = false;

                // The requests stay registered and keep their connector links. SwitchToOnline
                // depends on this to resubscribe the same set.
                foreach (MarketDataRequest i in marketRequests.Values)
                    i.ConnectorContainer.Unsubscribe(i);
            }
        }

        public static void SwitchToOnline()
        {
            if (!isOnline)
            {
                isOnline = true;

                foreach (MarketDataRequest i in marketRequests.Values)
                    i.ConnectorContainer.Subscribe(i);
            }
        }

        public static ICollection<MarketDataRequest> MarketRequests
        {
            // Dictionary.Values is a live view, so callers see later additions and removals.
            get { return marketRequests.Values; }
        }

        public static ICollection<LocalDataRequest> LocalRequests
        {
            get { return localRequests; }
        }
    }
}
