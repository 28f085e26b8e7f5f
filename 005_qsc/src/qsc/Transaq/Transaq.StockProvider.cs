/*
 * Keeps the order book for one security and passes it to StockHandler after every quotes batch.
 * Subscribe switches securities and, while inactive, hooks QuotesHandler and attaches the channel
 * to Transaq; Unsubscribe reverses both. rawQuotes is handled through its
 * SortedDictionary<int,int> view, keyed by price in ticks, with buy volume stored as negative
 * numbers and sell volume as positive ones. The book is cleared on disconnect and on a change of
 * security.
 */
using System.Collections.Generic;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Shared;
using TXml;

namespace qsc.Transaq
{
    internal sealed class StockProvider: StmChannel, IStockProvider
    {
        Security s;
        RawQuotes rawQuotes;

        /// <summary>
        /// Guards against hooking the handler or attaching the channel twice.
        /// </summary>
        bool isActive;
        
        protected override string Entity { get { return "quotes"; } }
        
        /// <summary>
        /// Always a single-element collection holding the current security.
        /// </summary>
        protected override ICollection<Security> Securities { get { return new[] { s }; } }

        public event StockHandler StockHandler;
        
        public StockProvider()
        {
            s = Security.Empty;
            rawQuotes = new RawQuotes();

            // Clears the book on disconnect so that no old price levels remain after a reconnect.
            Disconnected += delegate { ((SortedDictionary<int, int>)rawQuotes).Clear(); };
        }
        
        /// <summary>
        /// A new security entry drops the old subscription and the book before taking the new one.
        /// A repeated call with the same entry only re-activates if the provider is inactive.
        /// </summary>
        public void Subscribe(Security s)
        {
            if (this.s.Entry != s.Entry)
            {
                Unsubscribe();
                this.s = s;
                ((SortedDictionary<int, int>)rawQuotes).Clear();
            }

            if (!isActive)
            {
                isActive = true;
                TXmlMessenger.Quotes.Handler += QuotesHandler;
                Transaq.Attach(this);
            }
        }

        public void Unsubscribe()
        {
            if (isActive)
            {
                isActive = false;
                Transaq.Detach(this);
                TXmlMessenger.Quotes.Handler -= QuotesHandler;
            }
        }

        void QuotesHandler(TXmlQuote[] obj)
        {
            // With no subscribers the batch is skipped entirely, so those updates never reach the
            // book.
            if (StockHandler == null) return;

            foreach (var i in obj)
            {
                // Matches the quote's seccode to the ticker and its board to the security's aux
                // code.
                if (i.SecCode == s.Ticker && i.Board == s.AuxCode)
                {
                    int ticks = s.GetTicks(i.Price);

                    // Example: Buy 5 at a price of 100 ticks stores -5 under key 100. A later
                    // update at that price with Buy and Sell both 0 removes the level.
                    if (i.Buy > 0)
                    {
                        ((SortedDictionary<int, int>)rawQuotes)[ticks] = -i.Buy;
                    }
                    else if (i.Sell > 0)
                    {
                        ((SortedDictionary<int, int>)rawQuotes)[ticks] = i.Sell;
                    }
                    else
                    {
                        ((SortedDictionary<int, int>)rawQuotes).Remove(ticks);
                    }
                }
            }

            Quote[] quotes;
            Spread sp;
            
            rawQuotes.GetQuotes(out quotes, out sp);

            // Publishes only when both sides of the spread are positive; otherwise it reports an
            // error and keeps the book for the next batch.
            if (sp.Ask <= 0 || sp.Bid <= 0)
            {
                OnError("Неполный спред");
                return;
            }
            
            StockHandler(quotes, sp);
        }
    }
}
