/*
 * Keeps the user's own orders for one security and window, grouped by price, and tells subscribers
 * which price changed after each incoming record. Records arrive through a local data request.
 * Each record replaces, adds or removes an order by Id within its price bucket. A cleaner record
 * empties everything and reports every former price. Handlers receive the price and a read-only
 * view of that price's list, or null when no orders remain there. UpdateSecurity swaps the request
 * for a new security and context, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TaldaNix.Data;
using TaldaNix.Data.Provider;
using TaldaNix.Data.Requests;
using TaldaNix.Shared;

namespace TaldaNix.Context
{
    internal sealed class OrderList : IDisposable
    {
        /// <summary>
        /// A price key exists only while its list is non-empty: the add path always creates the
        /// list with one order, and a delete of the last order removes the key.
        /// </summary>
        private readonly Dictionary<int, List<OwnOrder>> list;
        private OrderListHandler[] handlers;

        public LocalDataRequest Request { get; private set; }

        public event OrderListHandler Handler
        {
            add { ArrayUtils.AddItem(ref handlers, value); }
            remove { ArrayUtils.RemoveItem(ref handlers, value); }
        }

        public OrderList(Security s, WindowContext wc)
        {
            list = new Dictionary<int, List<OwnOrder>>();

            handlers = new OrderListHandler[0];

            Request = DataProvider.CreateLocalRequest(LocalDataType.OwnOrder, s, wc);
            Request.SafeHandler += OwnOrderHandler;
        }

        public void Dispose()
        {
            DataProvider.RemoveLocalRequest(Request);
            Request.SafeHandler -= OwnOrderHandler;
        }

        public void UpdateSecurity(Security s, WindowContext wc)
        {
            DataProvider.RemoveLocalRequest(Request);
            Request.SafeHandler -= OwnOrderHandler;

            Request = DataProvider.CreateLocalRequest(LocalDataType.OwnOrder, s, wc);
            Request.SafeHandler += OwnOrderHandler;
        }

        private void OwnOrderHandler(StreamData data)
        {
            OwnOrder order = (OwnOrder)data;

            // The keys are copied before Clear, which would otherwise empty the key collection
            // being read. Each handler then gets every old price with null; with prices 100 and
            // 105 and two handlers, that makes four calls.
            if (order.Type == OwnOrderType.Cleaner)
            {
                int[] prices = new int[list.Keys.Count];
                list.Keys.CopyTo(prices, 0);
                list.Clear();
                for (int j = 0; j < handlers.Length; j++)
                    foreach (int cleanPrice in prices)
                        handlers[j].Invoke(cleanPrice, null);
                return;
            }

            List<OwnOrder> ol;
            if (list.TryGetValue(order.Price, out ol))
            {
                int index = ol.FindIndex(item => item.Id == order.Id);
                if (index >= 0)
                {
                    if (order.Type != OwnOrderType.Delete)
                    {
                        ol[index] = order; // A
                    }
                    else
                    {
                        // When the last order at a price goes, the key is removed, so Contains
                        // returns false and the indexer returns null for it.
                        if (ol.Count > 1)
                        {
                            ol.RemoveAt(index); // C
                        }
                        else
                        {
                            list.Remove(order.Price); // D
                            ol = null;
                        }
                    }
                }
                else if (order.Type != OwnOrderType.Delete)
                {
                    ol.Add(order);
                }
            }
            else if (order.Type != OwnOrderType.Delete)
            {
                ol = new List<OwnOrder>();
                ol.Add(order);
                list.Add(order.Price, ol); // B
            }

            // AsReadOnly wraps the live list rather than a snapshot, so later changes show through
            // any view handed out.
            var readOnlyList = (ol != null ? ol.AsReadOnly() : null);
            for (int i = 0; i < handlers.Length; i++)
                handlers[i].Invoke(order.Price, readOnlyList);
        }

        public bool Contains(int price) { return list.ContainsKey(price); }

        /// <summary>
        /// Returns the dictionary's live key collection, not a copy.
        /// </summary>
        public IEnumerable<int> GetPrices() { return list.Keys; }

        public ReadOnlyCollection<OwnOrder> this[int price]
        {
            get
            {
                List<OwnOrder> ol;
                // Gives null for a price with no orders.
                return list.TryGetValue(price, out ol) ? ol.AsReadOnly() : null;
            }
        }
    }
}
