// A stand-in for the data types of the R|API .NET library (com.omnesys.rapi), written for qsc.Rithmic:
// only the members its connector reads or sets, filled by REngine/RServer of this stand-in.
// The constant values are this stand-in's own.
using System;
using System.Collections.Generic;

namespace com.omnesys.rapi
{
    /// <summary>The engine's connections; the number is the connection's bit in the connector's login mask.</summary>
    public enum ConnectionId { Admin, MarketData, TradingSystem, History, PnL }

    public enum AlertType
    {
        ConnectionOpened, ConnectionClosed, LoginComplete, LoginFailed,
        ForcedLogout, ShutdownSignal, TradingEnabled
    }

    /// <summary>A level update alone (Solo) or the Begin, Middle and End of a batch.</summary>
    public enum UpdateType { Solo, Begin, Middle, End }

    /// <summary>A trade of the live stream (Normal) or one replayed by replayTrades.</summary>
    public enum CallbackType { Normal, LastTradeReplay }

    [Flags]
    public enum SubscriptionFlags { Quotes = 1, Prints = 2, TradeVolume = 4 }

    public static class Constants
    {
        public const string BUY_SELL_TYPE_BUY = "B";
        public const string BUY_SELL_TYPE_SELL = "S";
        public const string ORDER_TYPE_LIMIT = "LMT";
        public const string ORDER_TYPE_STOP_LIMIT = "STP LMT";
        public const string ORDER_DURATION_DAY = "DAY";
        public const string ORDER_ENTRY_TYPE_MANUAL = "manual";
        public const string LINE_STATUS_ORDER_RECEIVED = "order received";
        public const string LINE_STATUS_OPEN = "open";
        public const string LINE_STATUS_TRIGGER_PENDING = "trigger pending";
        public const string LINE_STATUS_COMPLETE = "complete";
        public const string REPORT_TYPE_FAILURE = "failure";
        public const string REPORT_TYPE_REJECT = "reject";
        public const string REPORT_TYPE_FILL = "fill";
        public const string REPORT_TYPE_TRIGGER = "trigger";
        public const string REPORT_TYPE_CANCEL = "cancel";
        public const string REPORT_TYPE_NOT_CANCELLED = "not cancelled";
    }

    public sealed class AccountInfo
    {
        public AccountInfo(string fcmId, string ibId, string accountId)
        {
            FcmId = fcmId;
            IbId = ibId;
            AccountId = accountId;
        }
        public string FcmId { get; private set; }
        public string IbId { get; private set; }
        public string AccountId { get; private set; }
        internal string Key { get { return FcmId + "/" + IbId + "/" + AccountId; } }
    }

    public sealed class AlertInfo
    {
        public ConnectionId ConnectionId { get; internal set; }
        public AlertType AlertType { get; internal set; }
        public int RpCode { get; internal set; }
        public string Message { get; internal set; }
    }

    public sealed class AccountListInfo
    {
        public IList<AccountInfo> Accounts { get; internal set; }
    }

    public sealed class TradeRouteInfo
    {
        public string FcmId { get; internal set; }
        public string IbId { get; internal set; }
        public string Exchange { get; internal set; }
        public string TradeRoute { get; internal set; }
    }

    public sealed class TradeRouteListInfo
    {
        public IList<TradeRouteInfo> TradeRoutes { get; internal set; }
    }

    public abstract class QuoteInfo
    {
        public string Symbol { get; internal set; }
        public string Exchange { get; internal set; }
        public double Price { get; internal set; }
        public int Size { get; internal set; }
        public UpdateType UpdateType { get; internal set; }
    }
    public sealed class AskInfo : QuoteInfo { }
    public sealed class BidInfo : QuoteInfo { }

    public sealed class OrderBookInfo
    {
        public string Symbol { get; internal set; }
        public string Exchange { get; internal set; }
        public IList<AskInfo> Asks { get; internal set; }
        public IList<BidInfo> Bids { get; internal set; }
    }

    public sealed class TradeInfo
    {
        public string Symbol { get; internal set; }
        public string Exchange { get; internal set; }
        public double Price { get; internal set; }
        public int Size { get; internal set; }
        /// <summary>"B", "S" or empty when the aggressor is not known.</summary>
        public string AggressorSide { get; internal set; }
        /// <summary>Seconds since the epoch (UTC) and the microseconds within it.</summary>
        public int Ssboe { get; internal set; }
        public int Usecs { get; internal set; }
        public CallbackType CallbackType { get; internal set; }
    }

    public sealed class TradeReplayInfo
    {
        public string Symbol { get; internal set; }
        public string Exchange { get; internal set; }
    }

    public sealed class InstrumentByUnderlyingInfo
    {
        public IList<string> Underlyings { get; internal set; }
        public IList<string> Exchanges { get; internal set; }
        public object Context { get; internal set; }
    }

    public sealed class RefDataInfo
    {
        /// <summary>Null for an instrument the system doesn't list.</summary>
        public string Description { get; internal set; }
        public object Context { get; internal set; }
    }

    public sealed class PriceIncrRow
    {
        public double PriceIncr { get; internal set; }
    }

    public sealed class PriceIncrInfo
    {
        /// <summary>Empty for an instrument the system doesn't list.</summary>
        public IList<PriceIncrRow> Rows { get; internal set; }
        public object Context { get; internal set; }
    }

    /// <summary>The state of an order after a change (one line of the order book of an account).</summary>
    public sealed class LineInfo
    {
        public AccountInfo Account { get; internal set; }
        public string Symbol { get; internal set; }
        public string Exchange { get; internal set; }
        public string OrderNum { get; internal set; }
        public string Tag { get; internal set; }
        public string UserMsg { get; internal set; }
        public string Status { get; internal set; }
        public string OrderType { get; internal set; }
        public string BuySellType { get; internal set; }
        public int Filled { get; internal set; }
        public int Unfilled { get; internal set; }
    }

    public class OrderReport
    {
        public AccountInfo Account { get; internal set; }
        public string Symbol { get; internal set; }
        public string Exchange { get; internal set; }
        public string OrderNum { get; internal set; }
        public string Tag { get; internal set; }
        public string UserMsg { get; internal set; }
        public string ReportType { get; internal set; }
        public string Text { get; internal set; }
    }
    public sealed class OrderFillReport : OrderReport
    {
        public string BuySellType { get; internal set; }
        public double FillPrice { get; internal set; }
        public int FillSize { get; internal set; }
        public int TotalUnfilled { get; internal set; }
        public int Ssboe { get; internal set; }
        public int Usecs { get; internal set; }
    }
    public sealed class OrderTriggerReport : OrderReport { }
    public sealed class OrderCancelReport : OrderReport { }
    public sealed class OrderNotCancelledReport : OrderReport { }
    public sealed class OrderRejectReport : OrderReport { }
    public sealed class OrderFailureReport : OrderReport { }
    // Reports and infos this stand-in never produces; the connector's callbacks name them.
    public sealed class OrderBustReport : OrderReport { }
    public sealed class OrderModifyReport : OrderReport { }
    public sealed class OrderNotModifiedReport : OrderReport { }
    public sealed class OrderStatusReport : OrderReport { }
    public sealed class OrderTradeCorrectReport : OrderReport { }
    public sealed class OrderTriggerPulledReport : OrderReport { }
    public sealed class SodReport { }
    public sealed class BinaryContractListInfo { }
    public sealed class ClosePriceInfo { }
    public sealed class ClosingIndicatorInfo { }
    public sealed class EndQuoteInfo { }
    public sealed class EquityOptionStrategyListInfo { }
    public sealed class ExchangeListInfo { }
    public sealed class ExecutionReplayInfo { }
    public sealed class HighPriceInfo { }
    public sealed class LowPriceInfo { }
    public sealed class MarketModeInfo { }
    public sealed class OpenInterestInfo { }
    public sealed class OpenPriceInfo { }
    public sealed class OpeningIndicatorInfo { }
    public sealed class OptionListInfo { }
    public sealed class OrderReplayInfo { }
    public sealed class PasswordChangeInfo { }
    public sealed class PnlReplayInfo { }
    public sealed class PnlInfo { }
    public sealed class ProductRmsListInfo { }
    public sealed class SettlementPriceInfo { }
    public sealed class SingleOrderReplayInfo { }
    public sealed class StrategyInfo { }
    public sealed class StrategyListInfo { }
    public sealed class TradeVolumeInfo { }

    /// <summary>What a limit order and a stop-limit order share.</summary>
    public abstract class OrderParams
    {
        public AccountInfo Account { get; set; }
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public string BuySellType { get; set; }
        public double Price { get; set; }
        public int Qty { get; set; }
        public string Duration { get; set; }
        public string EntryType { get; set; }
        public string TradeRoute { get; set; }
        public string Tag { get; set; }
        public string UserMsg { get; set; }
    }
    public sealed class LimitOrderParams : OrderParams { }
    /// <summary>Rests unseen until a trade at or beyond TriggerPrice, then becomes a limit order at Price.</summary>
    public sealed class StopLimitOrderParams : OrderParams
    {
        public double TriggerPrice { get; set; }
    }
}
