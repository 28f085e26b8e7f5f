/*
 * Publishes auxiliary data for subscribed securities by merging two streams: quotations supply
 * total ask and bid depth, and security info messages supply the upper and lower price limits
 * converted to ticks. Each subscription caches the latest values in an AuxInfoBundle, so every
 * published AuxInfo carries the newest of both.
 */
using System;
using TaldaNix.Data;
using TXml;

namespace qsc.Transaq {
    internal sealed class AuxInfoProvider : StmChannel {
        protected override string Entity {
            get { return "quotations"; }
        }

        protected override RequestBundle GetRequestBundle(StreamDataRequest request) {
            return new AuxInfoBundle(request);
        }

        /// <summary>
        /// Cached values are reset so that nothing from an earlier subscription reaches the first
        /// published record.
        /// </summary>
        protected override void OnSubscribing(RequestBundle rb) {
            var s = rb.Request.Security;
            var b = (AuxInfoBundle)rb;
            b.Market = Core.GetBoardMarket(s.AuxCode);
            b.LastAskTotal = 0;
            b.LastBidTotal = 0;
            b.LastHiLimit = 0;
            b.LastLoLimit = 0;
            // A market of 0 means no board mapping was found; the request gets an error status and
            // no info is requested.
            if(b.Market == 0) {
                rb.Request.PutStatus(StatusType.Error, "Не найден код рынка для " + s.ToString("t.a"));
                return;
            }
            // A failed info request is reported on the request's status instead of being thrown to
            // the caller.
            try {
                Core.Commander.GetSecuritiesInfo(b.Market, s.Ticker);
            } catch(Exception e) {
                rb.Request.PutStatus(StatusType.Error, "Ошибка запроса информации о " + s.ToString("t.a") + ": " + e.Message);
            }
        }

        public AuxInfoProvider(ConnectorCore core)
            : base(core) {
            Core.Messenger.QuotationHandler += QuotationHandler;
            Core.Messenger.SecInfoHandler += SecInfoHandler;
            Core.Messenger.SecInfoUpdHandler += SecInfoUpdHandler;
            Core.Attach(this);
        }

        /// <summary>
        /// Detaches before unhooking, which reverses the constructor's order.
        /// </summary>
        public void Dispose() {
            Core.Detach(this);
            Core.Messenger.QuotationHandler -= QuotationHandler;
            Core.Messenger.SecInfoHandler -= SecInfoHandler;
            Core.Messenger.SecInfoUpdHandler -= SecInfoUpdHandler;
        }

        void QuotationHandler(TXmlQuotation q) {
            RequestBundle rb;
            // Quotations are matched by security code and board through the keyed Requests lookup;
            // unsubscribed securities are ignored.
            if(Requests.TryGetValue(TransaqConnector.GetKey(q.SecCode, q.Board), out rb)) {
                bool changed = false;
                var b = (AuxInfoBundle)rb;
                // Zero or negative depth counts as absent and keeps the cached total; for example,
                // with a cached ask of 500, an offer of 0 and a bid equal to the cached bid,
                // changed stays false and nothing is published.
                if(q.OfferDepthT > 0 && b.LastAskTotal != q.OfferDepthT) {
                    b.LastAskTotal = q.OfferDepthT;
                    changed = true;
                }
                if(q.BidDepthT > 0 && b.LastBidTotal != q.BidDepthT) {
                    b.LastBidTotal = q.BidDepthT;
                    changed = true;
                }
                if(changed) {
                    var d = new AuxInfo(
                        rb.Request,
                        DateTime.UtcNow,
                        DateTime.MinValue,
                        0,
                        b.LastAskTotal,
                        b.LastBidTotal,
                        0,
                        b.LastHiLimit,
                        b.LastLoLimit);
                    rb.Request.PutData(d);
                }
            }
        }

        void SecInfoHandler(TXmlSecInfo obj) {
            foreach(var rb in Requests.Values) {
                var s = rb.Request.Security;
                var b = (AuxInfoBundle)rb;
                // Matched by market and ticker rather than by board, scanning every request, so
                // several subscriptions can receive the same limits.
                if(obj.Market == b.Market && obj.SecCode == s.Ticker) {
                    // Limits are stored in ticks of the subscribed security and published every
                    // time, even when unchanged.
                    b.LastHiLimit = s.GetTicks(obj.MaxPrice);
                    b.LastLoLimit = s.GetTicks(obj.MinPrice);
                    var d = new AuxInfo(
                        rb.Request,
                        DateTime.UtcNow,
                        DateTime.MinValue,
                        0,
                        b.LastAskTotal,
                        b.LastBidTotal,
                        0,
                        b.LastHiLimit,
                        b.LastLoLimit);
                    rb.Request.PutData(d);
                }
            }
        }

        void SecInfoUpdHandler(TXmlSecInfoUpd obj) {
            foreach(var rb in Requests.Values) {
                var s = rb.Request.Security;
                var b = (AuxInfoBundle)rb;
                // Handled the same way as full security info, but for an update message.
                if(obj.Market == b.Market && obj.SecCode == s.Ticker) {
                    b.LastHiLimit = s.GetTicks(obj.MaxPrice);
                    b.LastLoLimit = s.GetTicks(obj.MinPrice);
                    var d = new AuxInfo(
                        rb.Request,
                        DateTime.UtcNow,
                        DateTime.MinValue,
                        0,
                        b.LastAskTotal,
                        b.LastBidTotal,
                        0,
                        b.LastHiLimit,
                        b.LastLoLimit);
                    rb.Request.PutData(d);
                }
            }
        }

        /// <summary>
        /// Per-subscription state: the resolved market and the last published depth totals and
        /// limits in ticks.
        /// </summary>
        sealed class AuxInfoBundle : RequestBundle {
            public int Market;
            public int LastAskTotal, LastBidTotal, LastHiLimit, LastLoLimit;

            public AuxInfoBundle(StreamDataRequest request)
                : base(request) {
            }
        }
    }
}
