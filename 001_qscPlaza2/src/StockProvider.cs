/*
 * Presents one stock provider over two sources, the aggregated book and the order-log book, and
 * lets the UseOrdLog setting pick which one runs. Each event accessor attaches or detaches the
 * handler on both sources, so subscribers hear from whichever source is active.
 */
using TaldaNix;
using TaldaNix.Connector;

namespace qsc.Plaza2
{
    internal sealed class StockProvider : IStockProvider
    {
        public event StatusUpdateHandler Connected
        {
            add { aggr.Connected += value; ordLog.Connected += value; }
            remove { aggr.Connected -= value; ordLog.Connected -= value; }
        }

        public event StatusUpdateHandler Disconnected
        {
            add { aggr.Disconnected += value; ordLog.Disconnected += value; }
            remove { aggr.Disconnected -= value; ordLog.Disconnected -= value; }
        }

        public event StatusUpdateHandler Error
        {
            add { aggr.Error += value; ordLog.Error += value; }
            remove { aggr.Error -= value; ordLog.Error -= value; }
        }

        public event StockHandler StockHandler
        {
            add { aggr.StockHandler += value; ordLog.StockHandler += value; }
            remove { aggr.StockHandler -= value; ordLog.StockHandler -= value; }
        }

        public void Subscribe(Security s)
        {
            // The source not chosen is stopped before the chosen one subscribes.
            if (Settings.UseOrdLog)
            {
                aggr.Stop();
                ordLog.Subscribe(s);
            }
            else
            {
                ordLog.Stop();
                aggr.Subscribe(s);
            }
        }

        public void Unsubscribe()
        {
            // Both sources are stopped, whichever of them was in use.
            aggr.Stop();
            ordLog.Stop();
        }

        /// <summary>
        /// Both sources are created with the provider and reused across Subscribe calls, even when
        /// the setting switches between them.
        /// </summary>
        private StockAggr aggr = new StockAggr();
        private StockOrdLog ordLog = new StockOrdLog();
    }
}
