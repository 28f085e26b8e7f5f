/*
 * Entry point of the Plaza2 connector. It builds one Plaza2 session, creates the FORTS, index and
 * Mx providers and the trading objects on it, and routes each request to them. Streaming requests
 * are routed by the security's aux code and the request type. Fixed-data requests (securities,
 * accounts, deal history) run on a thread-pool thread and report back through Complete or
 * SetError. A static flag allows only one live connector at a time, and settings are read from and
 * written to the session object.
 */
using System;
using System.Threading;
using System.Windows;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TaldaNix.Shared;
using qsc.Plaza2.Indices;
using qsc.Plaza2.Micex;

namespace qsc.Plaza2
{
    /// <summary>
    /// Declares to the host which kinds of data this connector supplies.
    /// </summary>
    [Connector("Plaza2",
        QuotesProvider = true, DealsProvider = true, AuxInfoProvider = true,
        DealsHistoryProvider = true, TraderProvider = true)]
    public sealed class Plaza2Connector : IConnector, ITraderProvider, IConfigurable
    {
        /// <summary>
        /// Holds 0 while no connector exists and 1 while one does. The constructor sets it; Dispose
        /// or a failed construction clears it.
        /// </summary>
        private static int instances;

        private readonly Plaza2 plaza2;

        private readonly QuotesProvider quotesProvider;
        private readonly DealsProvider dealsProvider;
        private readonly AuxInfoProvider auxInfoProvider;

        // Индексы:
        private readonly IdxProvider idxProvider;

        // МосБиржа:
        private readonly MxQuotesProvider mxQuotesProvider;
        private readonly MxDealsProvider mxDealsProvider;
        private readonly MxAuxInfoProvider mxAuxInfoProvider;

        private readonly P2Trader p2trader;
        private readonly OwnOrders ownOrders;

        // IConnector:

        public Type SettingsType { get { return typeof(Settings); } }


        public Plaza2Connector(IConnectorContext context)
        {
            // The first instance changes 0 to 1. Any later one sees 1 and throws before doing
            // anything, leaving the flag as the live instance set it.
            if(Interlocked.CompareExchange(ref instances, 1, 0) != 0)
                throw new MultipleNotSupportedException();

            try
            {
                // Old log files matching these patterns, where ??? matches any three characters,
                // are cleaned using the context's log file TTL.
                LogHelper.CleanFiles(context.LogPath, "Plaza2-Router.???.log", context.LogFilesTtl);
                LogHelper.CleanFiles(context.LogPath, "Plaza2-CGate.???.log", context.LogFilesTtl);

                plaza2 = new Plaza2(context);

                quotesProvider = new QuotesProvider(plaza2);
                dealsProvider = new DealsProvider(plaza2);
                auxInfoProvider = new AuxInfoProvider(plaza2);

                idxProvider = new IdxProvider(plaza2);

                mxQuotesProvider = new MxQuotesProvider(plaza2);
                mxDealsProvider = new MxDealsProvider(plaza2);
                mxAuxInfoProvider = new MxAuxInfoProvider(plaza2);

                p2trader = new P2Trader(plaza2);
                ownOrders = new OwnOrders(plaza2);
            }
            catch
            {
                // The providers only keep the session until they are subscribed, so the session is
                // all there is to release.
                if(plaza2 != null) plaza2.Dispose();

                // Resetting the flag lets a later attempt construct a connector again; the
                // exception is rethrown unchanged.
                Interlocked.Exchange(ref instances, 0);
                throw;
            }
        }

        public void Dispose()
        {
            // Providers and trading objects are disposed before the session they were built on.
            quotesProvider.Dispose();
            dealsProvider.Dispose();
            auxInfoProvider.Dispose();
            idxProvider.Dispose();

            mxQuotesProvider.Dispose();
            mxDealsProvider.Dispose();
            mxAuxInfoProvider.Dispose();

            p2trader.Dispose();
            ownOrders.Dispose();
            plaza2.Dispose();

            // The flag is cleared last, so a new connector can start only once this one has
            // released everything.
            Interlocked.Exchange(ref instances, 0);
        }

        public void Subscribe(StreamDataRequest request)
        {
            // Routing rule: #IDX goes to the index provider (deals only). A null, empty or
            // whitespace code goes to the FORTS providers, and any other code goes to the Mx
            // providers.
            string auxCode = request.Security.AuxCode;

            if(auxCode == IdxSecurities.AuxCode)
            {
                // Данные индексов только в виде "тиков" Deal, т.к. индекс не торгуется, 
                // то аналогия с любой другой свечкой или стаканом неочевидна:
                if(request.Type == StreamDataRequestType.Deals)
                    idxProvider.Subscribe(request);
                else throw new RequestNotSupportedException();
            }
            else if(string.IsNullOrWhiteSpace(auxCode))
            {
                // ФОРТС:
                switch(request.Type)
                {
                    case StreamDataRequestType.Quotes: quotesProvider.Subscribe(request); break;
                    case StreamDataRequestType.Deals: dealsProvider.Subscribe(request); break;
                    case StreamDataRequestType.AuxInfo: auxInfoProvider.Subscribe(request); break;
                    default: throw new RequestNotSupportedException();
                }
            }
            else
            {
                // МосБиржа:
                switch(request.Type)
                {
                    case StreamDataRequestType.Quotes: mxQuotesProvider.Subscribe(request); break;
                    case StreamDataRequestType.Deals: mxDealsProvider.Subscribe(request); break;
                    case StreamDataRequestType.AuxInfo: mxAuxInfoProvider.Subscribe(request); break;
                    default: throw new RequestNotSupportedException();
                }
            }
        }

        public void Unsubscribe(StreamDataRequest request)
        {
            // Uses the same routing as Subscribe, so the request reaches the provider that took
            // it, as long as its aux code and type are unchanged.
            string auxCode = request.Security.AuxCode;

            if(auxCode == IdxSecurities.AuxCode)
            {
                if(request.Type == StreamDataRequestType.Deals)
                    idxProvider.Unsubscribe(request);
                else throw new RequestNotSupportedException();
            }
            else if(string.IsNullOrWhiteSpace(auxCode))
            {
                switch(request.Type)
                {
                    case StreamDataRequestType.Quotes: quotesProvider.Unsubscribe(request); break;
                    case StreamDataRequestType.Deals: dealsProvider.Unsubscribe(request); break;
                    case StreamDataRequestType.AuxInfo: auxInfoProvider.Unsubscribe(request); break;
                    default: throw new RequestNotSupportedException();
                }
            }
            else
            {
                switch(request.Type)
                {
                    case StreamDataRequestType.Quotes: mxQuotesProvider.Unsubscribe(request); break;
                    case StreamDataRequestType.Deals: mxDealsProvider.Unsubscribe(request); break;
                    case StreamDataRequestType.AuxInfo: mxAuxInfoProvider.Unsubscribe(request); break;
                    default: throw new RequestNotSupportedException();
                }
            }
        }

        public void RequestFixedData(FixedDataRequest request)
        {
            // Returns at once; the work runs on a thread-pool thread, and the request learns the
            // outcome only through Complete or SetError.
            ThreadPool.QueueUserWorkItem(ProcessFixedDataRequest, request);
        }

        private void ProcessFixedDataRequest(object state)
        {
            FixedDataRequest request = (FixedDataRequest)state;
            // Stays null on success; any non-null text left at the end becomes the request's
            // error.
            string error = null;

            try
            {
                switch(request.Type)
                {
                    case FixedDataType.Securities:
                        SecuritiesRequest secRequest = (SecuritiesRequest)request;
                        secRequest.SetDataTtl(86400); // 24 часа в секундах
                        secRequest.Initialize(0); // Для запросов из других каналов

                        // ФОРТС:
                        error = new Securities(plaza2, secRequest).ProcessRequest();

                        // The index and Mx lists load only after the FORTS list succeeds, into the
                        // same request. Their failures become warnings and error is reset to null,
                        // so only a FORTS failure fails the request.
                        if(error == null)
                        {
                            error = new IdxSecurities(plaza2, secRequest).ProcessRequest();
                            
                            // Ошибка не критична -- только оповещаем о ней
                            if(error != null)
                            {
                                plaza2.Context.PutStatus(StatusType.Warning, "Ошибка загрузки списка индексов: " + error);
                                error = null;
                            }


                            // МосБиржа:
                            if(plaza2.Settings.UseMicex)
                            {
                                error = new MxSecurities(plaza2, secRequest).ProcessRequest();

                                // Ошибка не критична -- только оповещаем о ней
                                if(error != null)
                                {
                                    plaza2.Context.PutStatus(StatusType.Warning, "Ошибка загрузки списка акций: " + error);
                                    error = null;
                                }
                            }
                        }
                        break;

                    case FixedDataType.Accounts:
                        error = new Accounts(plaza2, (AccountsRequest)request).ProcessRequest();
                        break;

                    case FixedDataType.DealHistory:
                        History history = new History(plaza2, (DealHistoryRequest)request);
                        // Both objects are built up front; StreamDataRequestCount and UseMicex
                        // decide which of them actually run.
                        MxHistory mxHistory = new MxHistory(plaza2, (DealHistoryRequest)request);

                        // ФОРТС:
                        if(history.StreamDataRequestCount != 0)
                            error = history.ProcessRequest();

                        // МосБиржа:
                        if((mxHistory.StreamDataRequestCount != 0) && plaza2.Settings.UseMicex)
                        {
                            string miceError = mxHistory.ProcessRequest();

                            // Example: FORTS failing with a and MICEX with b gives "FORTS: a;
                            // MICEX: b". If only MICEX fails its text is used alone, and a lone
                            // FORTS error is kept as it is.
                            if(error != null && miceError != null)
                                error = "FORTS: " + error + "; MICEX: " + miceError;
                            else if(miceError != null)
                                error = miceError;
                        }
                        break;

                    // Thrown inside the try, so it is caught below and reported through SetError
                    // instead of escaping the thread-pool thread.
                    default: throw new RequestNotSupportedException();
                }
            }
            catch(Exception e)
            {
                // Any exception, including a failed cast of the request, ends up as the error
                // text.
                error = e.Message;
            }

            // Exactly one of Complete and SetError is called for each request.
            if(error == null)
                request.Complete();
            else request.SetError(error);
        }


        // ITraderProvider:

        public ITrader GetTrader(ITraderContext context)
        {
            // Only FORTS securities can be traded, so any non-empty aux code is refused. A
            // whitespace-only code is refused here even though Subscribe treats it as FORTS.
            if(!string.IsNullOrEmpty(context.Security.AuxCode))
                throw new RequestNotSupportedException();

            // Each call creates a new Trader that shares the connector's P2Trader and OwnOrders.
            return new Trader(plaza2, p2trader, ownOrders, context, plaza2.Context);
        }
        

        // IConfigurable:

        public object Settings
        {
            get { return plaza2.Settings; }
            set
            {
                // A null value, or a value of another type, throws InvalidSettingsException and
                // leaves the current settings in place.
                Settings s = value as Settings;
                if(s == null) throw new InvalidSettingsException();
                plaza2.Settings = s;
            }
        }

        public FrameworkElement GetConfigElement()
        {
            // The control edits a clone, so changes reach the live settings only through
            // ApplyConfig.
            return new ConfigControl((Settings)plaza2.Settings.Clone());
        }

        public void ApplyConfig(FrameworkElement element)
        {
            ConfigControl c = (ConfigControl)element;
            // The setter checks the type before the control's Apply runs; if the setter throws,
            // Apply is not called.
            Settings = c.Settings;
            c.Apply();
        }
    }


    /// <summary>
    /// Connection options for the session; the connector reads and writes them through
    /// plaza2.Settings.
    /// </summary>
    public sealed class Settings : ICloneable
    {
        public bool UsePrivateRouter { get; set; }
        public string Protocol { get; set; }
        public string Address { get; set; }
        public string AuxParameters { get; set; }
        public string Login { get; set; }
        public Password Password { get; set; }
        /// <summary>
        /// When true, LimitsProvider does not start its stream.
        /// </summary>
        public bool UseOrdLog { get; set; }
        public bool UseIndices { get; set; }
        /// <summary>
        /// When true, fixed-data requests also load Mx securities and deal history.
        /// </summary>
        public bool UseMicex { get; set; }
        public string AppNamePrefix { get; set; }
        public bool UseTestKey { get; set; }


        /// <summary>
        /// Defaults: private router on, protocol p2lrpcq, a local address on port 4001, an empty
        /// login and the prefix qs. The other flags start false, and AuxParameters and Password
        /// start null.
        /// </summary>
        public Settings()
        {
            UsePrivateRouter = true;
            Protocol = "p2lrpcq";
            Address = "127.0.0.1:4001";
            Login = String.Empty;
            AppNamePrefix = "qs";
        }

        public object Clone()
        {
            // MemberwiseClone copies fields one by one, so reference-type values such as Password
            // stay shared with the original.
            return this.MemberwiseClone();
        }
    }
}
