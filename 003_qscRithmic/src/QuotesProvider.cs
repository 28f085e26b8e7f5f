/*
 * Keeps one order book per stream request and publishes it as Quotes snapshots. GetRequestBundle
 * gives each request a QuotesBundle holding ask and bid price-to-size maps. AddHandler and
 * RmvHandler hook and unhook the three Rithmic book events, and Subscribe and Unsubscribe forward
 * the request's ticker and AuxCode. Each event finds its bundle in Requests by
 * Utils.GetKey(symbol, exchange). A full book replaces both maps and single updates change one
 * level. PutQuotes then builds a price-ordered array from the maps and puts it to the request.
 */
using System;
using System.Collections.Generic;
using com.omnesys.rapi;
using TaldaNix;
using TaldaNix.Data;

namespace qsc.Rithmic
{
    sealed class QuotesProvider : StmChannel
    {
        sealed class QuotesBundle : RequestBundle
        {
            /// <summary>
            /// Price maps to size; SortedDictionary enumerates prices in ascending order, which is
            /// the order PutQuotes relies on to place levels.
            /// </summary>
            public readonly SortedDictionary<double, int> AskQuotes, BidQuotes;
            
            public QuotesBundle(StreamDataRequest request)
                : base(request)
            {
                AskQuotes = new SortedDictionary<double, int>();
                BidQuotes = new SortedDictionary<double, int>();
            }
        }
        
        protected override RequestBundle GetRequestBundle(StreamDataRequest request)
        {
            return new QuotesBundle(request);
        }
        
        protected override void AddHandler()
        {
            Rithmic.LimitOrderBook += Rithmic_LimitOrderBook;
            Rithmic.AskQuote += Rithmic_AskQuote;
            Rithmic.BidQuote += Rithmic_BidQuote;
        }
        
        protected override void RmvHandler()
        {
            Rithmic.LimitOrderBook -= Rithmic_LimitOrderBook;
            Rithmic.AskQuote -= Rithmic_AskQuote;
            Rithmic.BidQuote -= Rithmic_BidQuote;
        }

        protected override void Subscribe(RequestBundle rb)
        {
            Rithmic.SubscribeQuotes(rb.Request.Security.Ticker, rb.Request.Security.AuxCode);
        }

        protected override void Unsubscribe(RequestBundle rb)
        {
            Rithmic.UnsubscribeQuotes(rb.Request.Security.Ticker, rb.Request.Security.AuxCode);
        }
        
        /// <summary>
        /// Fills the array from the end: bids in ascending order go into the tail, so the highest
        /// bid sits just after the asks; asks then fill the head, with the lowest ask last. E.g.
        /// asks 101,102 and bids 99,100 give [102,101,100,99], with askIndex=1 and bidIndex=2.
        /// </summary>
        void PutQuotes(QuotesBundle qb)
        {
            // One slot per level. With both maps empty the array is empty and both indices end as
            // -1.
            Quote[] qs = new Quote[qb.AskQuotes.Count + qb.BidQuotes.Count];
            Security s = qb.Request.Security;
            // Starts one past the end and is pre-decremented, so writing runs from the last slot
            // backward.
            int i = qs.Length;
            
            int askIndex, bestbid, bidIndex, bestask;

            if (qb.BidQuotes.Count > 0)
            {
                foreach (var kv in qb.BidQuotes)
                    qs[--i] = new Quote(s.GetTicks(kv.Key), kv.Value, QuoteType.Bid);

                // After the loop i points at the last bid written, the highest price, which is the
                // best bid.
                bidIndex = i;
                bestbid = qs[bidIndex].Price;
                qs[bidIndex].Type = QuoteType.BestBid;
            }
            else
            {
                // Without bids the best-bid index is -1 and the price is int.MinValue.
                bidIndex = -1;
                bestbid = int.MinValue;
            }

            if (qb.AskQuotes.Count > 0)
            {
                // askIndex is the slot right before the best bid, which the first, lowest ask will
                // fill.
                askIndex = i - 1;
                // With no bids, i is still qs.Length, so askIndex is the last slot, and the asks
                // fill the whole array downward.
                foreach (var kv in qb.AskQuotes)
                    qs[--i] = new Quote(s.GetTicks(kv.Key), kv.Value, QuoteType.Ask);

                bestask = qs[askIndex].Price;
                qs[askIndex].Type = QuoteType.BestAsk;
            }
            else
            {
                // Without asks the best-ask index is -1 and the price is int.MaxValue.
                askIndex = -1;
                bestask = int.MaxValue;
            }

            // The timestamp is the local UTC time when the snapshot is built, not a time from the
            // feed.
            Quotes q = new Quotes(qb.Request, DateTime.UtcNow, qs, bestask, bestbid, askIndex, bidIndex);
            qb.Request.PutData(q);
        }
        
        void Rithmic_LimitOrderBook(OrderBookInfo obj)
        {
            RequestBundle rb;
            
            if (Requests.TryGetValue(Utils.GetKey(obj.Symbol, obj.Exchange), out rb))
            {
                QuotesBundle qb = rb as QuotesBundle;

                // Both sides are cleared first, so levels missing from the new book do not linger
                // from earlier updates.
                qb.AskQuotes.Clear();
                qb.BidQuotes.Clear();

                // Assigning through the indexer means a repeated price keeps its last size rather
                // than throwing.
                foreach (AskInfo x in obj.Asks)
                    qb.AskQuotes[x.Price] = x.Size;
                
                foreach (BidInfo x in obj.Bids)
                    qb.BidQuotes[x.Price] = x.Size;
                
                PutQuotes(qb);
            }
        }
        
        void Rithmic_AskQuote(AskInfo obj)
        {
            RequestBundle rb;
            
            if (Requests.TryGetValue(Utils.GetKey(obj.Symbol, obj.Exchange), out rb))
            {
                QuotesBundle qb = rb as QuotesBundle;

                // A size of zero or less deletes the level. Removing a price that is not present
                // does nothing.
                if (obj.Size > 0)
                    qb.AskQuotes[obj.Price] = obj.Size;
                else
                    qb.AskQuotes.Remove(obj.Price);
                
                // Updates marked as neither Solo nor End only change the map, so a batch publishes
                // one snapshot at its End.
                if (obj.UpdateType == UpdateType.Solo || obj.UpdateType == UpdateType.End)
                    PutQuotes(qb);
            }
        }
        
        void Rithmic_BidQuote(BidInfo obj)
        {
            RequestBundle rb;
            
            if (Requests.TryGetValue(Utils.GetKey(obj.Symbol, obj.Exchange), out rb))
            {
                QuotesBundle qb = rb as QuotesBundle;

                // Same handling as asks, for the bid side.
                if (obj.Size > 0)
                    qb.BidQuotes[obj.Price] = obj.Size;
                else
                    qb.BidQuotes.Remove(obj.Price);
                
                if (obj.UpdateType == UpdateType.Solo || obj.UpdateType == UpdateType.End)
                    PutQuotes(qb);
            }
        }
    }
}
