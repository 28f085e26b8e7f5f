/*
 * Sends and cancels limit and stop-limit orders for one security and account through the static
 * Rithmic API. It also turns Rithmic order events into trader replies. The constructor reads a
 * four-field account, builds a comment that goes out as UserMsg on every order, hooks the events
 * and attaches itself. Dispose undoes this once. Handlers drop reports whose UserMsg, symbol,
 * exchange or account differ, and do nothing when no one listens to TraderReplyHandler. Send
 * methods return a counter value carried in the order Tag, which comes back in reports as the
 * reply id.
 */
using System;
using System.Threading;
using com.omnesys.rapi;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace qsc.Rithmic
{
    sealed class Trader : IConnectionConsumer, ITrader, IDisposable, IStopOrderTrader
    {
        /// <summary>
        /// Seeds the request counter with seconds since the epoch modulo 172800 (two days), e.g.
        /// 100000 seconds in gives 100000; each trader also takes a value of it for its order comment,
        /// so traders, and sessions started at different times, tag their orders differently.
        /// </summary>
        static int lastTId = (int)(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond % 172800);
        
        /// <summary>
        /// Supplies the security and account, and receives status messages.
        /// </summary>
        readonly ITraderContext context;
        readonly Security s;
        /// <summary>
        /// App name, three-part version and a counter value. Reports count as this trader's only
        /// when their UserMsg equals it exactly.
        /// </summary>
        readonly string comment;
        readonly AccountInfo accInfo;
        readonly string tradeRoute;
        
        /// <summary>
        /// Makes a second Dispose a no-op, so detaching and unhooking happen only once.
        /// </summary>
        bool isDisposed;
        
        public event TraderReplyHandler TraderReplyHandler;
        
        public Trader(ITraderContext tc, IConnectorContext cc)
        {
            context = tc;
            s = context.Security;
            
            Account account = context.Account;
            
            // The account must hold exactly four fields. Fields 1, 2 and 0 build the AccountInfo
            // in that argument order, and field 3 is the trade route.
            if (account.DataCount == 0)
                throw new EmptyAccountException();
            if (account.DataCount != 4)
                throw new InvalidAccountException(account);
            
            accInfo = new AccountInfo(account[1], account[2], account[0]);
            tradeRoute = account[3];
            
            // ToString(3) gives three version parts, e.g. "2.1.0". If the counter was 100000, the
            // comment ends in 100001 and the next order id is 100002.
            comment = cc.AppName + " " + cc.AppVersion.ToString(3) + " " + Interlocked.Increment(ref lastTId);
            
            Rithmic.LineUpdate += LineUpdate;
            Rithmic.FillReport += FillReport;
            Rithmic.TriggerReport += TriggerReport;
            Rithmic.FailureReport += OrderFailure;
            Rithmic.RejectReport += OrderFailure;
            Rithmic.OtherReport += OrderFailure;
            Rithmic.NotCancelledReport += NotCancelledReport;
            
            Rithmic.Attach(this);
        }
        
        public void Dispose()
        {
            if (isDisposed)
                return;
            
            isDisposed = true;
            
            // Detaches before unhooking the events, the reverse of the constructor's order.
            Rithmic.Detach(this);
            
            Rithmic.LineUpdate -= LineUpdate;
            Rithmic.FillReport -= FillReport;
            Rithmic.TriggerReport -= TriggerReport;
            Rithmic.FailureReport -= OrderFailure;
            Rithmic.RejectReport -= OrderFailure;
            Rithmic.OtherReport -= OrderFailure;
            Rithmic.NotCancelledReport -= NotCancelledReport;
        }
        
        #region IConnectionConsumer Members
        
        void IConnectionConsumer.OnConnected()
        {
            try
            {
                // A subscription failure is reported as an Error status rather than thrown.
                Rithmic.SubscribeOrders(accInfo);
                context.PutStatus(StatusType.Connected, "Исполнение заявок активировано");
            }
            catch (Exception ex)
            {
                context.PutStatus(StatusType.Error, ex.Message);
            }
        }
        
        void IConnectionConsumer.OnDisconnected(bool detached)
        {
            try
            {
                Rithmic.UnsubscribeOrders(accInfo);
            }
            catch (Exception ex)
            {
                context.PutStatus(StatusType.Error, ex.Message);
            }

            // Disconnected is posted even when unsubscribing failed.
            context.PutStatus(StatusType.Disconnected, "Исполнение заявок остановлено");
        }
        
        void IConnectionConsumer.OnError(string text)
        {}
        
        #endregion
        
        #region ITrader Members
        #region Events
        
        void LineUpdate(LineInfo obj)
        {
            if (obj.UserMsg != comment ||
                obj.Symbol != s.Ticker ||
                obj.Exchange != s.AuxCode ||
                obj.Account.AccountId != accInfo.AccountId ||
                TraderReplyHandler == null)
                return;
            
            // Tag carries the id that SendOrder wrote, and OrderNum is the number Rithmic
            // assigned.
            int tid = StringUtils.ToInt32(obj.Tag);
            long oid = StringUtils.ToInt64(obj.OrderNum);
            
			// A received order pairs the caller's id with the Rithmic order number.
			if (obj.Status == Constants.LINE_STATUS_ORDER_RECEIVED)
                TraderReplyHandler(new AcceptanceReply(tid, oid));
            else if (obj.OrderType == Constants.ORDER_TYPE_LIMIT)
            {
                if (obj.Status == Constants.LINE_STATUS_OPEN ||
                    obj.Status == Constants.LINE_STATUS_COMPLETE)
                {
                    int remains, filled;
                    
                    // Sells are negated so the sign carries the side, e.g. a sell with Unfilled 3
                    // and Filled 2 gives remains -3 and filled -2.
                    if (obj.BuySellType == Constants.BUY_SELL_TYPE_BUY)
                    {
                        remains = obj.Unfilled;
                        filled = obj.Filled;
                    }
                    else
                    {
                        remains = -obj.Unfilled;
                        filled = -obj.Filled;
                    }

                    // This reply passes false as its last argument, while FillReport passes true.
                    TraderReplyHandler(new OrderUpdateReply(tid, oid, remains, filled, false));
                }
            }
            else if (obj.OrderType == Constants.ORDER_TYPE_STOP_LIMIT &&
                     obj.Status == Constants.LINE_STATUS_COMPLETE)
                TraderReplyHandler(new StopOrderReply(tid, oid, 0, 0));
        }
        
        /// <summary>
        /// Applies the same four ownership checks as LineUpdate, leaving the listener check to each
        /// caller.
        /// </summary>
        bool IsOwnReport(OrderReport obj)
        {
            return
                obj.UserMsg == comment &&
                obj.Symbol == s.Ticker &&
                obj.Exchange == s.AuxCode &&
                obj.Account.AccountId == accInfo.AccountId;
        }
        
        void FillReport(OrderFillReport obj)
        {
            if (IsOwnReport(obj) && TraderReplyHandler != null)
            {
                long oid = StringUtils.ToInt64(obj.OrderNum);
                int remains, filled;

                // Uses the total unfilled size and the size of this one fill, negated for sells as
                // in LineUpdate.
                if (obj.BuySellType == Constants.BUY_SELL_TYPE_BUY)
                {
                    remains = obj.TotalUnfilled;
                    filled = obj.FillSize;
                }
                else
                {
                    remains = -obj.TotalUnfilled;
                    filled = -obj.FillSize;
                }

                TraderReplyHandler(new OrderUpdateReply(StringUtils.ToInt32(obj.Tag), oid, remains, filled, true));
                // Trade time comes from the report's Ssboe and Usecs fields, and the price is
                // converted to ticks. The fill size keeps the sign set above.
                TraderReplyHandler(new OwnTradeReply(OwnTradeSource.Exchange, Utils.GetDateTime(obj.Ssboe, obj.Usecs), 0,
                                                     oid, s.GetTicks(obj.FillPrice), filled));
            }
        }
		
		void TriggerReport(OrderTriggerReport obj)
        {
			if (IsOwnReport(obj) && TraderReplyHandler != null)
            {
				int tid = StringUtils.ToInt32(obj.Tag);
				long oid = StringUtils.ToInt64(obj.OrderNum);
				
				// The order number is passed in both the second and fourth fields of the reply.
				TraderReplyHandler(new StopOrderReply(tid, oid, 0, oid));
			}
		}
		
        void NotCancelledReport(OrderNotCancelledReport obj)
        {
            if (IsOwnReport(obj) && TraderReplyHandler != null)
            {
                // The report's Tag is not read here, so the reply id is -1. The message names the
                // order number and the report text.
                TraderReplyHandler(new RejectionReply(-1, "Ошибка снятия заявки " + obj.OrderNum + ", " + obj.Text));
            }
        }
        
        void OrderFailure(OrderReport obj)
        {
            // This handler serves three events, but only failure or reject report types produce a
            // reply, and other reports are dropped.
            if (IsOwnReport(obj) && TraderReplyHandler != null &&
                (obj.ReportType == Constants.REPORT_TYPE_FAILURE || obj.ReportType == Constants.REPORT_TYPE_REJECT))
                TraderReplyHandler(new RejectionReply(StringUtils.ToInt32(obj.Tag), obj.Text + " (#" + obj.OrderNum + ")"));
        }
        
        #endregion
        
        int SendOrder(string type, int price, int quantity)
        {
            // The id comes from the same static counter as the comments, and Interlocked keeps ids
            // distinct across traders on different threads.
            int tid = Interlocked.Increment(ref lastTId);
            
            Rithmic.SendOrder(
                new LimitOrderParams
                {
                    Account = accInfo,
                    BuySellType = type,
                    Duration = Constants.ORDER_DURATION_DAY,
                    EntryType = Constants.ORDER_ENTRY_TYPE_MANUAL,
                    Exchange = s.AuxCode,
                    Price = s.GetPrice(price),
                    Qty = quantity,
                    Symbol = s.Ticker,
                    Tag = tid.ToString(),
                    TradeRoute = tradeRoute,
                    UserMsg = comment
                });
            
            // The returned id matches Tag, which is how later replies are tied back to this call.
            return tid;
        }
        
        public int SendBuyOrder(int price, int quantity)
        {
            return SendOrder(Constants.BUY_SELL_TYPE_BUY, price, quantity);
        }
        
        public int SendSellOrder(int price, int quantity)
        {
            return SendOrder(Constants.BUY_SELL_TYPE_SELL, price, quantity);
        }
        
        public void KillOrder(long oid)
        {
            // Cancels by Rithmic order number under this trader's account and comment.
            // KillStopOrder makes the same call.
            Rithmic.CancelOrder(accInfo, oid, comment);
        }
		
		/// <summary>
		/// Matches SendOrder but builds a stop-limit order with the trigger taken from stopPrice in
		/// ticks.
		/// </summary>
		int SendStopOrder(string type, int stopPrice, int price, int quantity)
        {
            int tid = Interlocked.Increment(ref lastTId);
            
            Rithmic.SendOrder(
                new StopLimitOrderParams
                {
					TriggerPrice = s.GetPrice(stopPrice),
                    Account = accInfo,
                    BuySellType = type,
                    Duration = Constants.ORDER_DURATION_DAY,
                    EntryType = Constants.ORDER_ENTRY_TYPE_MANUAL,
                    Exchange = s.AuxCode,
                    Price = s.GetPrice(price),
                    Qty = quantity,
                    Symbol = s.Ticker,
                    Tag = tid.ToString(),
                    TradeRoute = tradeRoute,
                    UserMsg = comment
                });
            
            return tid;
        }
        
        public int SendBuyStopOrder(int stopPrice, int price, int quantity)
		{
			return SendStopOrder(Constants.BUY_SELL_TYPE_BUY, stopPrice, price, quantity);
		}
        
        public int SendSellStopOrder(int stopPrice, int price, int quantity)
		{
			return SendStopOrder(Constants.BUY_SELL_TYPE_SELL, stopPrice, price, quantity);
		}
        
        public void KillStopOrder(long oid)
        {
            Rithmic.CancelOrder(accInfo, oid, comment);
        }
        
        #endregion
    }
}
