/*
 * Keeps a raw order book for each request, updated from single quote messages and published once
 * per batch. QuoteHandler updates the bundle's RawQuotes and queues the bundle at most once.
 * QuotesDone builds quotes from each queued bundle, passes them to its request, and empties the
 * queue.
 */
using System;
using System.Collections.Generic;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace qsc.Transaq
{
    // получает котировки через StreamDataRequest
    internal sealed class QuotesProvider : StmChannel
    {
        private sealed class QuotesBundle : RequestBundle
        {
            /// <summary>
            /// True while the bundle is in putQueue, which keeps it from being queued twice in one
            /// batch.
            /// </summary>
            public bool Enqueued;
            public readonly RawQuotes RawQuotes = new RawQuotes();

            public QuotesBundle(StreamDataRequest request)
                : base(request)
            { }
        }

        /// <summary>
        /// Number of used slots in putQueue; the slots past it are null.
        /// </summary>
        private int queueCount;
        private QuotesBundle[] putQueue = new QuotesBundle[4];

        public QuotesProvider(ConnectorCore core) : base(core)
        {
            Core.Messenger.QuoteHandler +=
                QuoteHandler;
            Core.Messenger.QuotesDone +=
                QuotesDone;
            Core.Attach(this);
        }

        public void Dispose()
        {
            Core.Detach(this);
            Core.Messenger.QuoteHandler -=
                QuoteHandler;
            Core.Messenger.QuotesDone -=
                QuotesDone;
        }

        protected override string Entity
        {
            get { return "quotes"; }
        }

        protected override RequestBundle GetRequestBundle(
            StreamDataRequest request) => new QuotesBundle(request);
        /// <summary>
        /// Each new subscription starts from an empty book, so levels from an earlier one do not
        /// remain.
        /// </summary>
        protected override void OnSubscribing(RequestBundle rb) =>
            ((QuotesBundle)rb).RawQuotes.Clear();

        private void QuoteHandler(TXml.TXmlQuote q)
        {
            var key = TransaqConnector.GetKey(q.SecCode, q.Board);
            RequestBundle rbBase;
            var rb = Requests.TryGetValue(key, out rbBase) ? (QuotesBundle)rbBase : null;
            if (rb == null) return;
            var price = rb.Request.Security.GetTicks(q.Price);
            // Bid volumes are stored negated and offer volumes as is. Buy 10 gives -10, sell 7
            // gives 7, and a quote with neither positive removes the level.
            if (q.Buy > 0) rb.RawQuotes[price] = -q.Buy;
            else if (q.Sell > 0) rb.RawQuotes[price] = q.Sell;
            else rb.RawQuotes.Remove(price);
            if (rb.Enqueued) return;
            // Capacity doubles when full, so a fifth distinct bundle grows the array from 4 to 8.
            if (queueCount == putQueue.Length)
                System.Array.Resize(ref putQueue, putQueue.Length * 2);
            putQueue[queueCount++] = rb;
            rb.Enqueued = true;
        }

        private void QuotesDone()
        {
            for (int i = 0; i < queueCount; i++)
            {
                var rb = putQueue[i];
                putQueue[i] = null; // для gc
                var q = rb.RawQuotes.GetQuotes(rb.Request, DateTime.UtcNow);
                rb.Request.PutData(q);
                // Cleared after publishing, so the next quote for this bundle queues it again.
                rb.Enqueued = false;
            }
            queueCount = 0;
        }
    }
}
