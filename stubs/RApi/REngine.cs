// A stand-in for the engine of the R|API .NET library (com.omnesys.rapi): REngineParams and REngine with
// the calls qsc.Rithmic makes. An engine joins the RServer of this stand-in that listens at its
// DmnSrvrAddr (in this process), forwards each call to it and delivers the callbacks the server posts
// from the engine's own thread, in order, after the call has returned.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using com.omnesys.omne.om;

namespace com.omnesys.rapi
{
    public sealed class REngineParams
    {
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public AdmCallbacks AdmCallbacks { get; set; }
        public string AdmCnnctPt { get; set; }
        public string CertFile { get; set; }
        public string DmnSrvrAddr { get; set; }
        public string DomainName { get; set; }
        public string LicSrvrAddr { get; set; }
        public string LocBrokAddr { get; set; }
        public string LoggerAddr { get; set; }
        /// <summary>When set, the engine appends each alert to this file.</summary>
        public string LogFilePath { get; set; }
    }

    public sealed class REngine
    {
        readonly RServer server;
        readonly AdmCallbacks admCallbacks;
        readonly string logFilePath;
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        internal RCallbacks Callbacks;
        /// <summary>The user logged in on each connection (by ConnectionId), null while not logged in.</summary>
        internal readonly string[] Users = new string[Enum.GetValues(typeof(ConnectionId)).Length];
        /// <summary>Market data subscriptions: RServer.Key(exchange, symbol) -> flags.</summary>
        internal readonly Dictionary<string, SubscriptionFlags> Subscriptions = new Dictionary<string, SubscriptionFlags>();
        /// <summary>Accounts whose order updates this engine gets (AccountInfo.Key).</summary>
        internal readonly HashSet<string> OrderAccounts = new HashSet<string>();

        /// <summary>Throws OmneException when no system listens at DmnSrvrAddr or it serves no such admin point.</summary>
        public REngine(REngineParams p)
        {
            server = RServer.Find(p.DmnSrvrAddr);
            if (server == null)
                throw new OmneException(OMErrors.NO_SERVICE, "domain server " + p.DmnSrvrAddr);
            admCallbacks = p.AdmCallbacks;
            logFilePath = p.LogFilePath;
            server.Open(this, p.AdmCnnctPt);
            thread = new Thread(Run) { IsBackground = true, Name = "REngine" };
            thread.Start();
        }

        void Run()
        {
            foreach (Action a in queue.GetConsumingEnumerable())
                try { a(); }
                catch (Exception ex) { Log("callback failed: " + ex.Message); }
        }

        /// <summary>Queues a callback; after shutdown nothing more is delivered.</summary>
        internal void Call(Action<RCallbacks> a)
        {
            try { queue.Add(() => { RCallbacks c = Callbacks; if (c != null) a(c); }); }
            catch (InvalidOperationException) { }
        }

        internal void Alert(ConnectionId id, AlertType type, int code, string text)
        {
            AlertInfo info = new AlertInfo { ConnectionId = id, AlertType = type, RpCode = code, Message = text };
            try
            {
                queue.Add(() =>
                {
                    Log(id + " " + type + " " + code + " " + text);
                    if (id != ConnectionId.Admin)
                    {
                        RCallbacks c = Callbacks;
                        if (c != null) c.Alert(info);
                    }
                    else if (admCallbacks != null) admCallbacks.Alert(info);
                });
            }
            catch (InvalidOperationException) { }
        }

        void Log(string text)
        {
            if (logFilePath != null)
                try { File.AppendAllText(logFilePath, DateTime.Now.ToString("HH:mm:ss.fff ") + text + Environment.NewLine); }
                catch (IOException) { }
        }

        /// <summary>Logs in on each connection point given (an empty one is not opened); History last.</summary>
        public void login(RCallbacks callbacks, string mdUser, string mdPassword, string mdCnnctPt,
            string tsUser, string tsPassword, string tsCnnctPt, string pnlCnnctPt, string ihCnnctPt)
        {
            Callbacks = callbacks;
            server.Login(this, ConnectionId.MarketData, mdCnnctPt, mdUser, mdPassword);
            server.Login(this, ConnectionId.TradingSystem, tsCnnctPt, tsUser, tsPassword);
            server.Login(this, ConnectionId.PnL, pnlCnnctPt, tsUser, tsPassword);
            server.Login(this, ConnectionId.History, ihCnnctPt, mdUser, mdPassword);
        }

        /// <summary>Closes every connection (their ConnectionClosed alerts are delivered before it returns).</summary>
        public void shutdown()
        {
            server.Close(this);
            queue.CompleteAdding();
            if (Thread.CurrentThread != thread) thread.Join(5000);
        }

        public void subscribe(string exchange, string symbol, SubscriptionFlags flags, object context)
        {
            server.Subscribe(this, exchange, symbol, flags);
        }
        public void unsubscribe(string exchange, string symbol)
        {
            server.Unsubscribe(this, exchange, symbol);
        }
        /// <summary>Trades of the session between start and end (seconds since the epoch, 0 = open end).</summary>
        public void replayTrades(string exchange, string symbol, int start, int end, object context)
        {
            server.ReplayTrades(this, exchange, symbol, start, end);
        }
        public void getInstrumentByUnderlying(string underlying, string exchange, string expiration, object context)
        {
            server.InstrumentByUnderlying(this, underlying, exchange, context);
        }
        public void getRefData(string exchange, string symbol, object context)
        {
            server.RefData(this, exchange, symbol, context);
        }
        public void getPriceIncrInfo(string exchange, string symbol, object context)
        {
            server.PriceIncr(this, exchange, symbol, context);
        }

        public void getAccounts()
        {
            server.GetAccounts(this);
        }
        public void listTradeRoutes(object context)
        {
            server.ListTradeRoutes(this);
        }
        public void subscribeOrder(AccountInfo account)
        {
            server.SubscribeOrder(this, account, true);
        }
        public void unsubscribeOrder(AccountInfo account)
        {
            server.SubscribeOrder(this, account, false);
        }
        public void sendOrder(LimitOrderParams p)
        {
            server.SendOrder(this, p, null);
        }
        public void sendOrder(StopLimitOrderParams p)
        {
            server.SendOrder(this, p, p.TriggerPrice);
        }
        public void cancelOrder(AccountInfo account, string orderNum, string entryType, string userTag, string userMsg, object context)
        {
            server.CancelOrder(this, account, orderNum, userTag, userMsg);
        }
    }
}
