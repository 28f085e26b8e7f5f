/*
 * Turns a window's own trades into trade-log rows and running statistics. OwnTradeHandler only
 * stores each trade and schedules one Refresh. Refresh consumes the unprocessed trades in arrival
 * order. An Open starts a new position bundle, Upsize and Downsize extend it, and Close finishes
 * it, updates the totals and reports to the risk manager. Fills close in time merge into one row.
 * The trade list is trimmed when an Open arrives on a new day. Changing the security clears rows
 * and statistics, and handlers are detached when the context is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TaldaNix.Context;
using TaldaNix.Data;
using TaldaNix.RiskMan;
using TaldaNix.TradeLog.View;

namespace TaldaNix.TradeLog {
    internal sealed class TradeLogView :
        ObservableCollection<TradeLogRec> {

        private readonly WindowContext wc;
        /// <summary>
        /// Every trade received since the last reset. listIndex is the first one Refresh has not
        /// handled yet.
        /// </summary>
        private readonly List<OwnTrade> list;
        /// <summary>
        /// Keeps at most one Refresh queued. Trades arriving meanwhile are picked up by that same
        /// Refresh.
        /// </summary>
        private bool refreshEnqueued;
        private int listIndex;
        private int bundleId;
        /// <summary>
        /// Sum of absolute quantities opened and closed in the current position.
        /// </summary>
        private int cTurnover;
        private TradeBundle cBundle;
        private TradeLogRec cRecord;
        private DateTime lastOpen;
        private DateTime lastClose;
        public readonly DataConverter DataConverter;

        public event Action Updated;

        public double CurrentTotal { get; private set; }
        public int TradeCount { get; private set; }
        public int Turnover { get; private set; }
        public double OverallResult { get; private set; }
        public double AverageResult { get; private set; }
        public double OverallResultPerLot { get; private set; }
        public double AverageResultPerLot { get; private set; }
        public DateTime PosOpenDateTime { get; private set; }
        public TimeSpan PosDuration { get { return cBundle.Duration; } }

        public TradeLogView(WindowContext wc) {
            this.wc = wc;
            list = new List<OwnTrade>();
            DataConverter = new DataConverter();
            wc.ContextChanged += ContextChanged;
            wc.ContextDisposing += ContextDisposing;
            wc.DataProvider.OwnTrades.Handler += OwnTradeHandler;
            RiskManager.OnActivating += Refresh;
            Initialize();
        }
        private void ContextDisposing() {
            wc.DataProvider.OwnTrades.Handler -= OwnTradeHandler;
            RiskManager.OnActivating -= Refresh;
        }
        private void ContextChanged(WindowContext wc, WindowContextEventArgs e) {
            if(e.SecurityChanged) {
                Clear();
                ClearStat();
            }
        }
        private void OwnTradeHandler(StreamData data) {
            list.Add((OwnTrade)data);
            if(!refreshEnqueued) {
                refreshEnqueued = true;
                Refresher.Slow.Enqueue(Refresh);
            }
        }
        private void Initialize() {
            // CreateBundle
            cBundle = new TradeBundle(0, DataConverter, Security.Empty);
            cRecord = new TradeLogRec(cBundle);
            // This placeholder row is never added to the collection. The first Open replaces the
            // bundle and starts a real row.
            cRecord.SetClose(default(DateTime), 0, 0, 0);
        }
        /// <summary>
        /// Clearing the collection also drops every stored trade and resets the bundle numbering
        /// and the log date. Only CurrentTotal among the statistics is reset; ClearStat resets the
        /// others.
        /// </summary>
        protected override void ClearItems() {
            new InternalEvent(delegate {
                base.ClearItems();
                wc.Data.TradeLogDate = DateTime.Now.Date;
                list.Clear();
                listIndex = 0;
                bundleId = 0;
                Initialize();
                CurrentTotal = 0;
                if(Updated != null) Updated();
            }).Generate();
        }
        private void AddOpen(DateTime dateTime, int quantity, int psum) {
            // A new row starts when at least SingleTradeTimeout milliseconds have passed since the
            // previous open, or when the current row already has a close. The gap is measured from
            // the last fill, so with 500 ms, fills at 0, 300 and 700 ms all merge into one row.
            if(dateTime.Ticks - lastOpen.Ticks >=
                wc.Settings.TradeLog.SingleTradeTimeout * TimeSpan.TicksPerMillisecond
                || cRecord.IsClose) {
                cRecord = new TradeLogRec(cBundle);
                cRecord.SetOpen(dateTime, quantity, psum);
                Add(cRecord);
            } else
                cRecord.AddOpen(quantity, psum);
            lastOpen = dateTime;
        }
        private void AddClose(DateTime dateTime, int quantity, int psum,
            double result) {

            // The first close fills in the current row. Later closes merge unless they come at
            // least the timeout after the previous close.
            if(!cRecord.IsClose)
                cRecord.SetClose(dateTime, quantity, psum, result);
            else if(dateTime.Ticks - lastClose.Ticks >=
                wc.Settings.TradeLog.SingleTradeTimeout * TimeSpan.TicksPerMillisecond) {
                cRecord = new TradeLogRec(cBundle);
                cRecord.SetClose(dateTime, quantity, psum, result);
                Add(cRecord);
            } else
                cRecord.AddClose(quantity, psum, result);
            lastClose = dateTime;
        }
        public void Refresh() {
            refreshEnqueued = false;
            while(listIndex < list.Count) {
                var t = list[listIndex];
                switch(t.Action) {
                    case PositionAction.Open:
                        var now = DateTime.Now.Date;
                        // The day is checked only on Open, so a position held over midnight stays
                        // in one bundle.
                        if(wc.Data.TradeLogDate < now) {
                            // Day changed
                            wc.Data.TradeLogDate = now;
                            // base.ClearItems bypasses the override, which would also wipe every
                            // stored trade.
                            base.ClearItems();
                            // This keeps the current trade, which now sits at index 0.
                            list.RemoveRange(0, listIndex);
                            listIndex = 0;
                            bundleId = 0;
                            Initialize();
                            InternalClearStat();
                        }

                        cTurnover = Math.Abs(t.Quantity);
                        CurrentTotal = 0;
                        cBundle = new TradeBundle(++bundleId, DataConverter,
                            wc.Settings.Security);
                        AddOpen(t.Reply.DateTime, t.Quantity, t.PriceSum);
                        PosOpenDateTime = t.Reply.DateTime;
                        break;
                    case PositionAction.Upsize:
                        cTurnover += Math.Abs(t.Quantity);
                        AddOpen(t.Reply.DateTime, t.Quantity, t.PriceSum);
                        break;
                    case PositionAction.Downsize:
                        cTurnover += Math.Abs(t.Quantity);
                        CurrentTotal += t.Result;
                        AddClose(t.Reply.DateTime, t.Quantity, t.PriceSum, t.Result);
                        break;
                    case PositionAction.Close:
                        cTurnover += Math.Abs(t.Quantity);
                        CurrentTotal += t.Result;

                        TradeCount++;
                        Turnover += cTurnover;
                        OverallResult += CurrentTotal;
                        AverageResult = OverallResult / TradeCount;
                        // Turnover counts both the opening and the closing lots. For example,
                        // opening 2 and closing 2 gives cTurnover 4, and a total of 10 yields 10 *
                        // 2 / 4 = 5 per lot.
                        OverallResultPerLot += CurrentTotal * 2 / cTurnover;
                        AverageResultPerLot = OverallResultPerLot / TradeCount;

                        AddClose(t.Reply.DateTime, t.Quantity, t.PriceSum, t.Result);
                        // The final row gets the span from the position's first open to this
                        // close.
                        cRecord.SetIsTotal(t.Reply.DateTime - PosOpenDateTime);

                        if(RiskManager.Instance != null)
                            RiskManager.Instance.ProcessResult(CurrentTotal, cTurnover);

                        break;
                }
                // Trades whose action matches no case are passed over here.
                listIndex++;
            }
            if(Updated != null) Updated();
        }
        private void InternalClearStat() {
            TradeCount = 0;
            Turnover = 0;
            OverallResult = 0;
            OverallResultPerLot = 0;
            AverageResult = 0;
            AverageResultPerLot = 0;
        }
        public void ClearStat() {
            new InternalEvent(delegate {
                // Queued trades are processed first, so their results cannot be added after the
                // counters are zeroed.
                Refresh(); // handle OwnTrade if exists
                InternalClearStat();
                if(Updated != null) Updated();
            }).Generate();
        }
        public ReadOnlyCollection<OwnTrade> GetTrades() {
            // A read-only wrapper over the live list, so it reflects later additions and clears.
            return list.AsReadOnly();
        }
    } // class TradeLogView
} // namespace TaldaNix.TradeLog
