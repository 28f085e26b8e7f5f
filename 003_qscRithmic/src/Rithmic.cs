/*
 * Wraps one Rithmic REngine session behind static methods and events for the rest of the
 * connector. A ConnectionManager created in Initialize drives the lifecycle: its start callback
 * builds engine parameters from RConfig and the settings and logs in, and its stop callback shuts
 * the engine down. The nested callback classes turn engine callbacks into static events, and the
 * class itself listens to Alert to track per-connection login state and to AccountList to note
 * when accounts arrive. Quote, print and order subscriptions are reference-counted so several
 * consumers share one engine subscription, and the counts are dropped when their connection
 * closes.
 */
using System;
using System.Reflection;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using TaldaNix.Shared;
using TaldaNix.Connector;
using com.omnesys.rapi;
using com.omnesys.omne.om;

namespace qsc.Rithmic
{
    static class Rithmic
    {
        /// <summary>
        /// Resolved against the assembly directory into certPath and passed to the engine as its
        /// certificate file.
        /// </summary>
        const string certFile = "cert.pk12";
        /// <summary>
        /// Resolved against the assembly directory into the public SysListPath.
        /// </summary>
        const string sysListFile = "syslist.ini";
        /// <summary>
        /// Joined with Context.LogPath in OnStarting, and only when Settings.EnableLog is set.
        /// </summary>
        public const string LogFile = "rithmic.log";
        /// <summary>
        /// Bit mask of the connection ids that must all report LoginComplete before the manager is
        /// told the session is connected; Rithmic_Alert compares connectedIds against every bit of
        /// it.
        /// </summary>
        const int allConnected = 0xE;
        /// <summary>
        /// Message passed to FatalError from OnStarting when the user name or password is empty, so
        /// the manager reports the connector as not set up.
        /// </summary>
        const string notActiveText = "Подключение не настроено";

        // индекс -> счётчик подписок
        static readonly Dictionary<int, int> ssQuotes = new Dictionary<int, int>();
        /// <summary>
        /// Same key and meaning as ssQuotes, but for print subscriptions. Both tables are guarded
        /// by the lock on ssQuotes, because subscribing to one kind reads and rewrites the other.
        /// </summary>
        static readonly Dictionary<int, int> ssPrints = new Dictionary<int, int>();
        // номер счета -> счётчик подписок
        static readonly Dictionary<int, int> ssOrders = new Dictionary<int, int>();

        /// <summary>
        /// Called when the market data connection closes, so the next subscription after reconnect
        /// goes to the engine again instead of only raising an old count.
        /// </summary>
        static void ClearMdSubscriptions()
        {
            lock (ssQuotes)
            {
                ssQuotes.Clear();
                ssPrints.Clear();
            }
        }
        /// <summary>
        /// Called when the trading system connection closes, for the same reason as
        /// ClearMdSubscriptions.
        /// </summary>
        static void ClearTsSubscriptions()
        {
            lock (ssOrders)
                ssOrders.Clear();
        }

        /// <summary>
        /// Builds the dictionary key for a symbol on an exchange by XOR of the symbol hash with the
        /// bitwise complement of the exchange hash. Both strings must be non-null.
        /// </summary>
        static int GetKey(string symbol, string exchange)
        {
            return symbol.GetHashCode() ^ (~exchange.GetHashCode());
        }
        /// <summary>
        /// Key for an account, mixing the hashes of AccountId, the complement of the FcmId hash,
        /// and IbId. The same key is used to subscribe and unsubscribe, so both calls must pass
        /// equal field values.
        /// </summary>
        static int GetKey(AccountInfo info)
        {
            return info.AccountId.GetHashCode() ^ (~info.FcmId.GetHashCode()) ^ info.IbId.GetHashCode();
        }

        /// <summary>
        /// Adds one quote subscriber. Only the first subscriber reaches the engine; later ones only
        /// raise the count.
        /// </summary>
        public static void SubscribeQuotes(string symbol, string exchange)
        {
            int key = GetKey(symbol, exchange), count;
            lock (ssQuotes)
            {
                // Already subscribed: bump the count, e.g. 2 becomes 3, and make no engine call.
                if (ssQuotes.TryGetValue(key, out count))
                {
                    ssQuotes[key] = count + 1;
                    return;
                }
                int prints;
                // The engine holds one subscription per symbol, so when prints are already active
                // it is dropped and recreated with prints and quotes together. The prints count is
                // kept across this, e.g. prints 2 stays 2 while quotes becomes 1.
                if (ssPrints.TryGetValue(key, out prints))
                {
                    rEngine.unsubscribe(exchange, symbol);
                    ssPrints.Remove(key);
                    rEngine.subscribe(exchange, symbol, SubscriptionFlags.TradeVolume |
                        SubscriptionFlags.Prints | SubscriptionFlags.Quotes, null);
                    ssPrints.Add(key, prints);
                }
                else
                    rEngine.subscribe(exchange, symbol, SubscriptionFlags.Quotes, null);
                // Runs for both branches above, so a new quote entry always starts at 1.
                ssQuotes.Add(key, 1);
            }
        }
        /// <summary>
        /// Removes one quote subscriber. An unknown key is ignored, and the engine is only touched
        /// when the last subscriber leaves.
        /// </summary>
        public static void UnsubscribeQuotes(string symbol, string exchange)
        {
            int key = GetKey(symbol, exchange), count;
            lock (ssQuotes)
                if (ssQuotes.TryGetValue(key, out count))
                    if (count > 1)
                        ssQuotes[key] = count - 1;
                    else
                    {
                        // Dropping the last quote subscriber removes the whole engine subscription
                        // for the symbol, prints included.
                        rEngine.unsubscribe(exchange, symbol);
                        ssQuotes.Remove(key);
                        int prints;
                        // If prints are still wanted, they are subscribed again without quotes and
                        // keep their count, e.g. quotes 1 to 0 with prints 3 leaves one engine
                        // subscription for prints and volume and a prints count of 3.
                        if (ssPrints.TryGetValue(key, out prints))
                        {
                            ssPrints.Remove(key);
                            rEngine.subscribe(exchange, symbol, SubscriptionFlags.TradeVolume |
                                SubscriptionFlags.Prints, null);
                            ssPrints.Add(key, prints);
                        }
                    }
        }

        /// <summary>
        /// Mirror of SubscribeQuotes for prints and trade volume, which are always requested
        /// together. It takes the ssQuotes lock so both tables change as one step.
        /// </summary>
        public static void SubscribePrints(string symbol, string exchange)
        {
            int key = GetKey(symbol, exchange), count;
            lock (ssQuotes)
            {
                if (ssPrints.TryGetValue(key, out count))
                {
                    ssPrints[key] = count + 1;
                    return;
                }
                int quotes;
                // Quotes already active: resubscribe with all three flags and keep the quotes
                // count unchanged.
                if (ssQuotes.TryGetValue(key, out quotes))
                {
                    rEngine.unsubscribe(exchange, symbol);
                    ssQuotes.Remove(key);
                    rEngine.subscribe(exchange, symbol, SubscriptionFlags.TradeVolume |
                        SubscriptionFlags.Prints | SubscriptionFlags.Quotes, null);
                    ssQuotes.Add(key, quotes);
                }
                else
                    rEngine.subscribe(exchange, symbol, SubscriptionFlags.TradeVolume |
                        SubscriptionFlags.Prints, null);
                ssPrints.Add(key, 1);
            }
        }
        /// <summary>
        /// Mirror of UnsubscribeQuotes: after the last print subscriber leaves, quotes alone are
        /// subscribed again if any quote subscriber remains.
        /// </summary>
        public static void UnsubscribePrints(string symbol, string exchange)
        {
            int key = GetKey(symbol, exchange), count;
            lock (ssQuotes)
                if (ssPrints.TryGetValue(key, out count))
                    if (count > 1)
                        ssPrints[key] = count - 1;
                    else
                    {
                        rEngine.unsubscribe(exchange, symbol);
                        ssPrints.Remove(key);
                        int quotes;
                        if (ssQuotes.TryGetValue(key, out quotes))
                        {
                            ssQuotes.Remove(key);
                            rEngine.subscribe(exchange, symbol, SubscriptionFlags.Quotes, null);
                            ssQuotes.Add(key, quotes);
                        }
                    }
        }

        /// <summary>
        /// Reference-counted order subscription per account. Only the first caller for a key calls
        /// subscribeOrder, and later calls raise the count.
        /// </summary>
        public static void SubscribeOrders(AccountInfo info)
        {
            int key = GetKey(info), count;
            lock (ssOrders)
            {
                if (ssOrders.TryGetValue(key, out count))
                {
                    ssOrders[key] = count + 1;
                    return;
                }
                rEngine.subscribeOrder(info);
                ssOrders.Add(key, 1);
            }
        }
        /// <summary>
        /// Calls unsubscribeOrder only when the count for the account falls from 1. Unknown
        /// accounts are ignored.
        /// </summary>
        public static void UnsubscribeOrders(AccountInfo info)
        {
            int key = GetKey(info), count;
            lock (ssOrders)
                if (ssOrders.TryGetValue(key, out count))
                    if (count > 1)
                        ssOrders[key] = count - 1;
                    else
                    {
                        rEngine.unsubscribeOrder(info);
                        ssOrders.Remove(key);
                    }
        }

        public static IConnectorContext Context { get; private set; } // может меняться при реконнекте клиента
        /// <summary>
        /// Set by Rithmic_AccountList and reset when the session starts or when
        /// GetAccountsAndRoutes asks for the list again.
        /// </summary>
        public static bool AccountsReceived { get; private set; }
        /// <summary>
        /// Directory of the executing assembly; the certificate and system list files are looked up
        /// there.
        /// </summary>
        static readonly string location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        static readonly string certPath = Path.Combine(location, certFile);
        public static readonly string SysListPath = Path.Combine(location, sysListFile);
        static ConnectionManager cmgr;
        /// <summary>
        /// Created in OnStarting and set back to null after a successful shutdown in OnStopped.
        /// Every public request method calls it directly.
        /// </summary>
        static REngine rEngine;
        /// <summary>
        /// One bit per connection id, set on LoginComplete and cleared on close, logout or shutdown
        /// alerts.
        /// </summary>
        static int connectedIds;
        static Settings settings = new Settings();
        /// <summary>
        /// Assigning new settings restarts the connection manager so OnStarting runs with them.
        /// Initialize must have run first, since cmgr is created there.
        /// </summary>
        public static Settings Settings
        {
            get { return settings; }
            set { settings = value; cmgr.Restart(); }
        }

        /// <summary>
        /// A static constructor runs before any static member is used, so these two handlers are
        /// first in the Alert and AccountList invocation lists, ahead of any consumer handler.
        /// </summary>
        static Rithmic()
        {
            Alert += new Action<AlertInfo>(Rithmic_Alert);
            AccountList += new Action<AccountListInfo>(Rithmic_AccountList);
        }
        /// <summary>
        /// Must be called before Settings is assigned or any session method is used, because it
        /// creates the connection manager with the start and stop callbacks.
        /// </summary>
        public static void Initialize(IConnectorContext context)
        {
            Context = context;
            cmgr = new ConnectionManager(context, -1, -1, true, OnStateCheck, OnStarting, OnStopped);
        }
        /// <summary>
        /// Start callback from the connection manager. It resets login tracking, then creates the
        /// engine and logs in; any exception, including the missing-credentials one, becomes a
        /// fatal error on the manager instead of escaping.
        /// </summary>
        static void OnStarting()
        {
            connectedIds = 0;
            AccountsReceived = false;
            try
            {
                if (string.IsNullOrEmpty(settings.User) || settings.Password.IsEmpty) throw new Exception(notActiveText);
                RConfig cfg = new RConfig(settings.System);
                // Addresses come from the RConfig for the selected system, and the admin callbacks
                // forward alerts into the same Alert event. CertFile resolves to certPath itself,
                // since Path.Combine returns its second argument when that argument is rooted.
                REngineParams p = new REngineParams
                {
                    AdmCnnctPt = cfg.AdmCnnctPt,
                    AppName = Context.AppName,
                    AppVersion = Context.AppVersion.ToString(3), // 3 цифры в строке достаточно
                    AdmCallbacks = new AdmCallbacksImpl(),
                    CertFile = Path.Combine(location, certPath),
                    DmnSrvrAddr = cfg.DmnSrvrAddr,
                    DomainName = cfg.DomainName,
                    LicSrvrAddr = cfg.LicSrvrAddr,
                    LocBrokAddr = cfg.LocBrokAddr,
                    LoggerAddr = cfg.LoggerAddr,
                };
                if (settings.EnableLog) p.LogFilePath = Path.Combine(Context.LogPath, LogFile);
                rEngine = new REngine(p);
                // The market data point is the aggregated one only when AggrQuotes is on and that
                // point is configured and not blank; otherwise it is the plain point.
                rEngine.login(new RCallbacksImpl(), settings.User, settings.Password,
                    settings.AggrQuotes && !string.IsNullOrWhiteSpace(cfg.MdCnnctPtAggr) ? cfg.MdCnnctPtAggr : cfg.MdCnnctPt,
                    settings.User, settings.Password,
                    cfg.TsCnnctPt, string.Empty, cfg.IhCnnctPt);
            }
            catch (Exception ex)
            {
                cmgr.FatalError(ex.Message);
            }
        }
        static void OnStateCheck()
        {
        }
        /// <summary>
        /// Stop callback. If shutdown throws, the error is reported through the manager and rEngine
        /// keeps its value.
        /// </summary>
        static void OnStopped()
        {
            if (rEngine != null)
                try
                {
                    rEngine.shutdown();
                    rEngine = null;
                }
                catch (Exception ex)
                {
                    cmgr.PutError(ex.Message);
                }
        }
        public static void Stop() { cmgr.Stop(); }

        /// <summary>
        /// Forwards a trade replay request for the symbol; results come back through the
        /// TradeReplay event.
        /// </summary>
        public static void ReplayTrades(string symbol, string exchange)
        {
            rEngine.replayTrades(exchange, symbol, 0, 0, null);
        }
        /// <summary>
        /// Accounts are requested again only if an earlier list has already arrived, and the flag
        /// is cleared so callers can wait for Rithmic_AccountList to set it. While a list is still
        /// pending, no second request is sent. Trade routes are requested on every call.
        /// </summary>
        public static void GetAccountsAndRoutes()
        {
            if (AccountsReceived)
            {
                AccountsReceived = false; // только запрос => ждем получения
                rEngine.getAccounts();
            }
            rEngine.listTradeRoutes(null);
        }
        /// <summary>
        /// The context object is handed to the engine with the request, and the answer arrives
        /// through the InstrumentByUnderlying event.
        /// </summary>
        public static void GetInstrumentByUnderlying(string underlying, object context)
        {
            rEngine.getInstrumentByUnderlying(underlying, null, null, context);
        }
        /// <summary>
        /// Answer arrives through the RefData event.
        /// </summary>
        public static void GetRefData(string symbol, string exchange, object context)
        {
            rEngine.getRefData(exchange, symbol, context);
        }
        /// <summary>
        /// Answer arrives through the PriceIncrUpdate event.
        /// </summary>
        public static void GetPriceIncrInfo(string symbol, string exchange, object context)
        {
            rEngine.getPriceIncrInfo(exchange, symbol, context);
        }

        public static void SendOrder(LimitOrderParams order)
        {
            rEngine.sendOrder(order);
        }
        public static void SendOrder(StopLimitOrderParams order)
        {
            rEngine.sendOrder(order);
        }
        /// <summary>
        /// The engine takes the order number as text, and the cancel is sent with the manual order
        /// entry type.
        /// </summary>
        public static void CancelOrder(AccountInfo accInfo, long orderNum, string userMsg)
        {
            rEngine.cancelOrder(accInfo, orderNum.ToString(), Constants.ORDER_ENTRY_TYPE_MANUAL, null, userMsg, null);
        }

        #region События
        /// <summary>
        /// Each event below is raised by the callback class method of the same name. When it has no
        /// handlers, the callback does nothing.
        /// </summary>
        public static event Action<AccountListInfo> AccountList;
        /// <summary>
        /// Also raised by the admin callbacks, so admin alerts pass through Rithmic_Alert as well.
        /// </summary>
        public static event Action<AlertInfo> Alert;
        public static event Action<AskInfo> AskQuote;
        public static event Action<BidInfo> BidQuote;
        public static event Action<AskInfo> BestAskQuote;
        public static event Action<BidInfo> BestBidQuote;
        public static event Action<BinaryContractListInfo> BinaryContractList;
        public static event Action<OrderBustReport> BustReport;
        public static event Action<OrderCancelReport> CancelReport;
        public static event Action<ClosePriceInfo> ClosePrice;
        public static event Action<ClosingIndicatorInfo> ClosingIndicator;
        public static event Action<EndQuoteInfo> EndQuote;
        public static event Action<EquityOptionStrategyListInfo> EquityOptionStrategyList;
        public static event Action<ExchangeListInfo> ExchangeList;
        public static event Action<ExecutionReplayInfo> ExecutionReplay;
        public static event Action<OrderFailureReport> FailureReport;
        public static event Action<OrderFillReport> FillReport;
        public static event Action<HighPriceInfo> HighPrice;
        public static event Action<InstrumentByUnderlyingInfo> InstrumentByUnderlying;
        public static event Action<OrderBookInfo> LimitOrderBook;
        public static event Action<LineInfo> LineUpdate;
        public static event Action<LowPriceInfo> LowPrice;
        public static event Action<MarketModeInfo> MarketMode;
        public static event Action<OrderModifyReport> ModifyReport;
        public static event Action<OrderNotCancelledReport> NotCancelledReport;
        public static event Action<OrderNotModifiedReport> NotModifiedReport;
        public static event Action<OpenInterestInfo> OpenInterest;
        public static event Action<OrderReplayInfo> OpenOrderReplay;
        public static event Action<OpenPriceInfo> OpenPrice;
        public static event Action<OpeningIndicatorInfo> OpeningIndicator;
        public static event Action<OptionListInfo> OptionList;
        public static event Action<OrderReplayInfo> OrderReplay;
        public static event Action<OrderReport> OtherReport;
        public static event Action<PasswordChangeInfo> PasswordChange;
        public static event Action<PnlReplayInfo> PnlReplay;
        public static event Action<PnlInfo> PnlUpdate;
        public static event Action<PriceIncrInfo> PriceIncrUpdate;
        public static event Action<ProductRmsListInfo> ProductRmsList;
        public static event Action<RefDataInfo> RefData;
        public static event Action<OrderRejectReport> RejectReport;
        public static event Action<SettlementPriceInfo> SettlementPrice;
        public static event Action<SingleOrderReplayInfo> SingleOrderReplay;
        public static event Action<SodReport> SodUpdate;
        public static event Action<OrderStatusReport> StatusReport;
        public static event Action<StrategyInfo> Strategy;
        public static event Action<StrategyListInfo> StrategyList;
        public static event Action<TradeInfo> TradeCondition;
        public static event Action<OrderTradeCorrectReport> TradeCorrectReport;
        public static event Action<TradeInfo> TradePrint;
        public static event Action<TradeReplayInfo> TradeReplay;
        public static event Action<TradeRouteInfo> TradeRoute;
        public static event Action<TradeRouteListInfo> TradeRouteList;
        public static event Action<TradeVolumeInfo> TradeVolume;
        public static event Action<OrderTriggerPulledReport> TriggerPulledReport;
        public static event Action<OrderTriggerReport> TriggerReport;
        #endregion

        /// <summary>
        /// Logs every alert, then turns login and close alerts into connected and disconnected
        /// states on the manager.
        /// </summary>
        static void Rithmic_Alert(AlertInfo obj)
        {
            cmgr.PutInfo(obj.ConnectionId + " " + obj.AlertType);
            switch (obj.AlertType)
            {
                case AlertType.LoginComplete:
                    // Example: with connectedIds at 0, LoginComplete on a connection id of value 1
                    // sets bit 0x2. SetConnected is called only once every bit of allConnected is
                    // present.
                    connectedIds |= 1 << (int)obj.ConnectionId;
                    if ((connectedIds & allConnected) == allConnected) cmgr.SetConnected();
                    break;
                case AlertType.ConnectionClosed:
                case AlertType.ForcedLogout:
                case AlertType.ShutdownSignal:
                    // Clears that connection's bit, so a later LoginComplete is needed before
                    // SetConnected fires again. Closing a connection also empties the matching
                    // subscription table.
                    connectedIds &= ~(1 << (int)obj.ConnectionId);
                    cmgr.SetDisconnected(null);
                    switch (obj.ConnectionId)
                    {
                        case ConnectionId.MarketData: ClearMdSubscriptions(); break;
                        case ConnectionId.TradingSystem: ClearTsSubscriptions(); break;
                    }
                    break;
                case AlertType.LoginFailed:
                    // A failed login stops the session with the text the engine library gives for
                    // the alert's code.
                    cmgr.FatalError(OMErrors.OMgetErrorDesc(obj.RpCode));
                    break;
                case AlertType.ConnectionOpened:
                case AlertType.TradingEnabled:
                    break;
                // Any other alert type is logged as an error with its message.
                default:
                    cmgr.PutError(obj.Message);
                    break;
            }
        }
        /// <summary>
        /// Only records that the list arrived. Consumers read the accounts through their own
        /// AccountList handlers.
        /// </summary>
        static void Rithmic_AccountList(AccountListInfo obj)
        {
            cmgr.PutInfo("AccountList received, count = " + obj.Accounts.Count);
            AccountsReceived = true;
        }

        public static void Attach(IConnectionConsumer c) { cmgr.Attach(c); }
        public static void Detach(IConnectionConsumer c) { cmgr.Detach(c); }

        /// <summary>
        /// The admin side forwards only alerts.
        /// </summary>
        sealed class AdmCallbacksImpl : AdmCallbacks
        {
            public override void Alert(AlertInfo oInfo) { if (Rithmic.Alert != null) Rithmic.Alert(oInfo); }
        }

        /// <summary>
        /// Forwards each engine callback to the static event of the same name.
        /// </summary>
        sealed class RCallbacksImpl : RCallbacks
        {
            public override void AccountList(AccountListInfo oInfo) { if (Rithmic.AccountList != null) Rithmic.AccountList(oInfo); }
            public override void Alert(AlertInfo oInfo) { if (Rithmic.Alert != null) Rithmic.Alert(oInfo); }
            public override void AskQuote(AskInfo oInfo) { if (Rithmic.AskQuote != null) Rithmic.AskQuote(oInfo); }
            public override void BidQuote(BidInfo oInfo) { if (Rithmic.BidQuote != null) Rithmic.BidQuote(oInfo); }
            public override void BestAskQuote(AskInfo oInfo) { if (Rithmic.BestAskQuote != null) Rithmic.BestAskQuote(oInfo); }
            public override void BestBidQuote(BidInfo oInfo) { if (Rithmic.BestBidQuote != null) Rithmic.BestBidQuote(oInfo); }
            public override void BinaryContractList(BinaryContractListInfo oInfo) { if (Rithmic.BinaryContractList != null) Rithmic.BinaryContractList(oInfo); }
            public override void BustReport(OrderBustReport oReport) { if (Rithmic.BustReport != null) Rithmic.BustReport(oReport); }
            public override void CancelReport(OrderCancelReport oReport) { if (Rithmic.CancelReport != null) Rithmic.CancelReport(oReport); }
            public override void ClosePrice(ClosePriceInfo oInfo) { if (Rithmic.ClosePrice != null) Rithmic.ClosePrice(oInfo); }
            public override void ClosingIndicator(ClosingIndicatorInfo oInfo) { if (Rithmic.ClosingIndicator != null) Rithmic.ClosingIndicator(oInfo); }
            public override void EndQuote(EndQuoteInfo oInfo) { if (Rithmic.EndQuote != null) Rithmic.EndQuote(oInfo); }
            public override void EquityOptionStrategyList(EquityOptionStrategyListInfo oInfo) { if (Rithmic.EquityOptionStrategyList != null) Rithmic.EquityOptionStrategyList(oInfo); }
            public override void ExchangeList(ExchangeListInfo oInfo) { if (Rithmic.ExchangeList != null) Rithmic.ExchangeList(oInfo); }
            public override void ExecutionReplay(ExecutionReplayInfo oInfo) { if (Rithmic.ExecutionReplay != null) Rithmic.ExecutionReplay(oInfo); }
            public override void FailureReport(OrderFailureReport oReport) { if (Rithmic.FailureReport != null) Rithmic.FailureReport(oReport); }
            public override void FillReport(OrderFillReport oReport) { if (Rithmic.FillReport != null) Rithmic.FillReport(oReport); }
            public override void HighPrice(HighPriceInfo oInfo) { if (Rithmic.HighPrice != null) Rithmic.HighPrice(oInfo); }
            public override void InstrumentByUnderlying(InstrumentByUnderlyingInfo oInfo) { if (Rithmic.InstrumentByUnderlying != null) Rithmic.InstrumentByUnderlying(oInfo); }
            public override void LimitOrderBook(OrderBookInfo oInfo) { if (Rithmic.LimitOrderBook != null) Rithmic.LimitOrderBook(oInfo); }
            public override void LineUpdate(LineInfo oInfo) { if (Rithmic.LineUpdate != null) Rithmic.LineUpdate(oInfo); }
            public override void LowPrice(LowPriceInfo oInfo) { if (Rithmic.LowPrice != null) Rithmic.LowPrice(oInfo); }
            public override void MarketMode(MarketModeInfo oInfo) { if (Rithmic.MarketMode != null) Rithmic.MarketMode(oInfo); }
            public override void ModifyReport(OrderModifyReport oReport) { if (Rithmic.ModifyReport != null) Rithmic.ModifyReport(oReport); }
            public override void NotCancelledReport(OrderNotCancelledReport oReport) { if (Rithmic.NotCancelledReport != null) Rithmic.NotCancelledReport(oReport); }
            public override void NotModifiedReport(OrderNotModifiedReport oReport) { if (Rithmic.NotModifiedReport != null) Rithmic.NotModifiedReport(oReport); }
            public override void OpenInterest(OpenInterestInfo oInfo) { if (Rithmic.OpenInterest != null) Rithmic.OpenInterest(oInfo); }
            public override void OpenOrderReplay(OrderReplayInfo oInfo) { if (Rithmic.OpenOrderReplay != null) Rithmic.OpenOrderReplay(oInfo); }
            public override void OpenPrice(OpenPriceInfo oInfo) { if (Rithmic.OpenPrice != null) Rithmic.OpenPrice(oInfo); }
            public override void OpeningIndicator(OpeningIndicatorInfo oInfo) { if (Rithmic.OpeningIndicator != null) Rithmic.OpeningIndicator(oInfo); }
            public override void OptionList(OptionListInfo oInfo) { if (Rithmic.OptionList != null) Rithmic.OptionList(oInfo); }
            public override void OrderReplay(OrderReplayInfo oInfo) { if (Rithmic.OrderReplay != null) Rithmic.OrderReplay(oInfo); }
            public override void OtherReport(OrderReport oReport) { if (Rithmic.OtherReport != null) Rithmic.OtherReport(oReport); }
            public override void PasswordChange(PasswordChangeInfo oInfo) { if (Rithmic.PasswordChange != null) Rithmic.PasswordChange(oInfo); }
            public override void PnlReplay(PnlReplayInfo oInfo) { if (Rithmic.PnlReplay != null) Rithmic.PnlReplay(oInfo); }
            public override void PnlUpdate(PnlInfo oInfo) { if (Rithmic.PnlUpdate != null) Rithmic.PnlUpdate(oInfo); }
            public override void PriceIncrUpdate(PriceIncrInfo oInfo) { if (Rithmic.PriceIncrUpdate != null) Rithmic.PriceIncrUpdate(oInfo); }
            public override void ProductRmsList(ProductRmsListInfo oInfo) { if (Rithmic.ProductRmsList != null) Rithmic.ProductRmsList(oInfo); }
            public override void RefData(RefDataInfo oInfo) { if (Rithmic.RefData != null) Rithmic.RefData(oInfo); }
            public override void RejectReport(OrderRejectReport oReport) { if (Rithmic.RejectReport != null) Rithmic.RejectReport(oReport); }
            public override void SettlementPrice(SettlementPriceInfo oInfo) { if (Rithmic.SettlementPrice != null) Rithmic.SettlementPrice(oInfo); }
            public override void SingleOrderReplay(SingleOrderReplayInfo oInfo) { if (Rithmic.SingleOrderReplay != null) Rithmic.SingleOrderReplay(oInfo); }
            public override void SodUpdate(SodReport oReport) { if (Rithmic.SodUpdate != null) Rithmic.SodUpdate(oReport); }
            public override void StatusReport(OrderStatusReport oReport) { if (Rithmic.StatusReport != null) Rithmic.StatusReport(oReport); }
            public override void Strategy(StrategyInfo oInfo) { if (Rithmic.Strategy != null) Rithmic.Strategy(oInfo); }
            public override void StrategyList(StrategyListInfo oInfo) { if (Rithmic.StrategyList != null) Rithmic.StrategyList(oInfo); }
            public override void TradeCondition(TradeInfo oInfo) { if (Rithmic.TradeCondition != null) Rithmic.TradeCondition(oInfo); }
            public override void TradeCorrectReport(OrderTradeCorrectReport oReport) { if (Rithmic.TradeCorrectReport != null) Rithmic.TradeCorrectReport(oReport); }
            public override void TradePrint(TradeInfo oInfo) { if (Rithmic.TradePrint != null) Rithmic.TradePrint(oInfo); }
            public override void TradeReplay(TradeReplayInfo oInfo) { if (Rithmic.TradeReplay != null) Rithmic.TradeReplay(oInfo); }
            public override void TradeRoute(TradeRouteInfo oInfo) { if (Rithmic.TradeRoute != null) Rithmic.TradeRoute(oInfo); }
            public override void TradeRouteList(TradeRouteListInfo oInfo) { if (Rithmic.TradeRouteList != null) Rithmic.TradeRouteList(oInfo); }
            public override void TradeVolume(TradeVolumeInfo oInfo) { if (Rithmic.TradeVolume != null) Rithmic.TradeVolume(oInfo); }
            public override void TriggerPulledReport(OrderTriggerPulledReport oReport) { if (Rithmic.TriggerPulledReport != null) Rithmic.TriggerPulledReport(oReport); }
            public override void TriggerReport(OrderTriggerReport oReport) { if (Rithmic.TriggerReport != null) Rithmic.TriggerReport(oReport); }
            /// <summary>
            /// Raises no event; this class has no combined best bid and ask event.
            /// </summary>
            public override void BestBidAskQuote(BidInfo oBid, AskInfo oAsk) { }
        }
    }
}
