/*
 * Places and maintains automatic stop-loss and take-profit orders for one position in a window. On
 * each position change it first cancels orders that no longer fit. It then sends new ones either
 * at once or, after a configured delay, from a timer callback that locks the transaction list and
 * runs the processing callback. Prices come from the trade manager's average position price plus
 * or minus the configured offsets. A stop that has activated blocks new take-profits until the
 * position changes sign.
 */
using System;
using System.Threading;
using TaldaNix.Lists;

namespace TaldaNix.Trading.Internals
{
    internal sealed class AutoOrders
    {
        private const string stopDescr = "AutoSL";
        private const string takeDescr = "AutoTP";

        private readonly TaldaNix.Context.WindowContext wc;
        private readonly TwoWayNode<Transaction>.List tlist;
        private readonly Action processTList;
        private readonly TradeManager tmgr;
        private readonly Position position;

        /// <summary>
        /// A one-shot timer: each Change resets the due time, so several quick position changes
        /// lead to a single delayed send.
        /// </summary>
        private readonly Timer timer;
        private Transaction stopLoss;
        private Transaction takeProfit;
        /// <summary>
        /// Set when the auto stop activates. While set, no new take-profit is sent and the existing
        /// stop is not replaced on same-sign changes. Only a sign change clears it.
        /// </summary>
        private bool stopActivated;

        public AutoOrders(TaldaNix.Context.WindowContext wc, TwoWayNode<Transaction>.List tlist,
            Action processTList, TradeManager tmgr)
        {
            this.wc = wc;
            this.tlist = tlist;
            this.processTList = processTList;
            this.tmgr = tmgr;
            position = tmgr.Position;

            timer = new Timer(DelayedSendOrders);
        }

        private Transaction ExecAction(string descr, OwnAction action)
        {
            Program.Log.Put(wc.IdText + " >>> " + descr + ": " +
                (action.StopType != StopType.None ? action.StopType.ToString() : "") +
                action.Type + " @" + action.Quote + ":" + action.Value + " " +
                action.QtyType + ":" + action.Quantity);

            Transaction t = new Transaction(descr, action);

            // The InitialPlace setting decides whether the new transaction goes to the head or the
            // tail of the list.
            if (wc.Settings.AutoOrders.InitialPlace == InitialPlace.OnTop)
                tlist.AddFirst(t);
            else
                tlist.AddLast(t);

            return t;
        }

        private void CancelAction(string descr, Transaction t)
        {
            Program.Log.Put(wc.IdText + " >>> " + descr + ": Отмена заявки " + t.Descr + " " +
                t.Source.Type + " T" + t.Id + ", " + t.State);

            t.Cancel();
        }

        public void PositionChanged(bool signChanged)
        {
            if (stopLoss != null)
            {
                // After a sign flip, both old orders are on the wrong side. They are dropped
                // whatever their state, and stopActivated is reset.
                if (signChanged)
                {
                    if (stopLoss.State != Transaction.States.Disposed)
                        CancelAction(stopDescr, stopLoss);
                    stopLoss = null;
                    stopActivated = false;
                }
                else if (!stopActivated && stopLoss.State != Transaction.States.Disposed)
                {
                    CancelAction(stopDescr, stopLoss);
                    stopLoss = null;
                }
            }

            if (takeProfit != null)
            {
                if (signChanged)
                {
                    if (takeProfit.State != Transaction.States.Disposed)
                        CancelAction(takeDescr, takeProfit);
                    takeProfit = null;
                }
                else if (takeProfit.Received == 0 && takeProfit.State != Transaction.States.Disposed)
                {
                    CancelAction(takeDescr, takeProfit);
                    takeProfit = null;
                }
            }

            // Send order(s)
            if (position.Quantity != 0 && (wc.Settings.AutoOrders.StopOffset != 0 ||
                wc.Settings.AutoOrders.TakeOffset != 0))
            {
                if (wc.Settings.AutoOrders.Delay == 0)
                    SendOrders();
                else
                    timer.Change(wc.Settings.AutoOrders.Delay, Timeout.Infinite);
            }
        }

        private void SendOrders()
        {
            // The null check skips sending when PositionChanged kept the existing stop.
            if (wc.Settings.AutoOrders.StopOffset != 0 && stopLoss == null)
            {
                if (position.Quantity > 0)
                {
                        // Long position example: average 100.4 and offset 5 give Ceiling 101 - 5 =
                        // 96, a sell stop for the full quantity.
                        stopLoss = ExecAction(stopDescr, new OwnAction(ActionType.Sell,
                            Env.Workspace.AutoStopId, BaseQuote.Absolute,
                            (int)Math.Ceiling(tmgr.AvgPosPrice) -
                                wc.Settings.AutoOrders.StopOffset,
                            QtyType.Absolute, position.Quantity,
                            wc.Settings.AutoOrders.StopType,
                            wc.Settings.AutoOrders.StopSlippage,
                            wc.Settings.AutoOrders.StopTrailStart,
                            wc.Settings.AutoOrders.StopTrailOffset));
                }
                else
                {
                        // Short position example: quantity -3, average 100.6 and offset 5 give a
                        // buy stop for 3 at Floor 100 + 5 = 105.
                        stopLoss = ExecAction(stopDescr, new OwnAction(ActionType.Buy,
                            Env.Workspace.AutoStopId, BaseQuote.Absolute,
                            (int)Math.Floor(tmgr.AvgPosPrice) +
                                wc.Settings.AutoOrders.StopOffset,
                            QtyType.Absolute, -position.Quantity,
                            wc.Settings.AutoOrders.StopType,
                            wc.Settings.AutoOrders.StopSlippage,
                            wc.Settings.AutoOrders.StopTrailStart,
                            wc.Settings.AutoOrders.StopTrailOffset));
                }
            }

            if (wc.Settings.AutoOrders.TakeOffset != 0 &&
                takeProfit == null && !stopActivated)
            {
                if (position.Quantity > 0)
                {
                        // Long position example: average 100.4 and TakeOffset 8 give a sell limit
                        // at 101 + 8 = 109.
                        takeProfit = ExecAction(takeDescr, new OwnAction(ActionType.Sell,
                            Env.Workspace.AutoTakeId, BaseQuote.Absolute,
                            (int)Math.Ceiling(tmgr.AvgPosPrice) + wc.Settings.AutoOrders.TakeOffset,
                            QtyType.Absolute, position.Quantity, StopType.None, 0, 0, 0));
                }
                else
                {
                        // Short position example: average 100.6 and TakeOffset 8 give a buy limit
                        // at 100 - 8 = 92.
                        takeProfit = ExecAction(takeDescr, new OwnAction(ActionType.Buy,
                            Env.Workspace.AutoTakeId, BaseQuote.Absolute,
                            (int)Math.Floor(tmgr.AvgPosPrice) - wc.Settings.AutoOrders.TakeOffset,
                            QtyType.Absolute, -position.Quantity, StopType.None, 0, 0, 0));
                }
            }
        }

        private void DelayedSendOrders(object state)
        {
            // Runs on a timer thread, so it takes the tlist lock and checks the quantity again,
            // since the position may have closed during the delay. It calls processTList itself to
            // act on the newly queued transactions.
            lock (tlist)
                if (position.Quantity != 0)
                {
                    SendOrders();
                    processTList();
                }
        }

        public void StopOrderActivated(Transaction t)
        {
            // Only the auto stop-loss matters here; any other activated stop is ignored.
            if (t == stopLoss)
            {
                stopActivated = true;

                if (takeProfit != null && takeProfit.State != Transaction.States.Disposed)
                    CancelAction(stopDescr, takeProfit);
            }
        }
    }
}
