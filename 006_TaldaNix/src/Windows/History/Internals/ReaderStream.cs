/*
 * Connects one stream of a history reader to a data request picked from the provider's lists, so
 * the stream's data goes to the chosen request. The constructor fills ReqList with the "no
 * playback" entry first, then the market or local requests whose security step matches the
 * stream's. If a request's entry also matches, it subscribes that request at once. Afterwards,
 * provider events keep ReqList and the selection in step, and the Request setter moves the
 * subscription when another entry is picked. UpdateSource moves the subscription to a new reader,
 * and Dispose detaches from the provider and drops the subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using TaldaNix.Data;
using TaldaNix.Data.Provider;
using TaldaNix.Data.Requests;
using TaldaNix.History;
using TaldaNix.History.Reader;
namespace TaldaNix.Windows.History.Internals
{
    internal sealed class ReaderStream : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = null;
        public readonly QshStreamType Type;
        public Security Security
        {
            get { return source.Security; }
        }
        public string Title { get; private set; }
        /// <summary>
        /// Holds the empty entry first, so a single real match makes Count equal 2.
        /// </summary>
        public ObservableCollection<StreamDataRequest> ReqList { get; private set; }
        /// <summary>
        /// Setting the same value does nothing and raises no event. Null selects the empty entry.
        /// The old request is unsubscribed before the new one is subscribed, so the stream holds at
        /// most one subscription.
        /// </summary>
        public StreamDataRequest Request
        {
            get { return request; }
            set
            {
                if (request != value)
                {
                    if (request != EmptyRequest.Instance)
                        source.Unsubscribe(request);
                    if (value == null)
                        request = EmptyRequest.Instance;
                    else
                    {
                        if (value != EmptyRequest.Instance)
                            source.Subscribe(value);
                        request = value;
                    }
                    NotifyRequestChanged();
                }
            }
        }
        private void NotifyRequestChanged()
        {
            var pceh = PropertyChanged;
            if (pceh != null)
                pceh(this, new PropertyChangedEventArgs("Request"));
        }
        /// <summary>
        /// Kept so UpdateSource can take the stream at the same position from a new reader.
        /// </summary>
        private readonly int sourceIndex;
        /// <summary>
        /// The constructor sets only one of these two, depending on whether the stream carries
        /// market or local data; the other keeps its default value.
        /// </summary>
        private readonly StreamDataRequestType mrType;
        private readonly LocalDataType lrType;
        /// <summary>
        /// A single shared instance that means no playback. It is never subscribed, and the code
        /// finds it by comparing references with Instance.
        /// </summary>
        private sealed class EmptyRequest : StreamDataRequest
        {
            private EmptyRequest()
                : base(StreamDataRequestType.None, Security.Empty) { }
            public override string ToString() { return "Не воспроизводить"; }
            public static readonly EmptyRequest Instance = new EmptyRequest();
        }
        private IQshReaderStream source;
        private StreamDataRequest request;
        /// <summary>
        /// The first request that also has the stream's security entry becomes the selection and is
        /// subscribed. The field is written directly, so no change event is raised during
        /// construction.
        /// </summary>
        private void FillMarketReqList()
        {
            foreach (MarketDataRequest req in DataProvider.MarketRequests)
            {
                if (req.Type == mrType && req.Security.Step == source.Security.Step)
                {
                    ReqList.Add(req);
                    if (request == EmptyRequest.Instance &&
                        req.Security.Entry == source.Security.Entry)
                    {
                        request = req;
                        source.Subscribe(req);
                    }
                }
            }
        }
        private void FillLocalReqList()
        {
            foreach (LocalDataRequest req in DataProvider.LocalRequests)
            {
                if (req.LocalDataType == lrType && req.Security.Step == source.Security.Step)
                    ReqList.Add(req);
            }
            // Selects a request only when exactly one local request matched, which gives the empty
            // entry plus one. For example, two matches give Count 3, so nothing is selected.
            if (ReqList.Count == 2)
            {
                var req = ReqList[1];
                if (req.Security.Entry == source.Security.Entry)
                {
                    request = req;
                    source.Subscribe(req);
                }
            }
        }
        /// <summary>
        /// Each known stream type gets a fixed label and fills its list from either market or local
        /// requests. Any other type uses its enum name and gets only the empty entry.
        /// </summary>
        public ReaderStream(QshStreamType type, int sourceIndex, QshReader qr)
        {
            Type          = type;
            this.sourceIndex = sourceIndex;
            ReqList       = new ObservableCollection<StreamDataRequest>();
            ReqList.Add(EmptyRequest.Instance);
            request       = EmptyRequest.Instance;
            source        = qr[sourceIndex];
            switch (type)
            {
                case QshStreamType.Quotes:
                    Title   = "Стакан";
                    mrType  = StreamDataRequestType.Quotes;
                    FillMarketReqList();
                    break;
                case QshStreamType.Deals:
                    Title   = "Тики сделок";
                    mrType  = StreamDataRequestType.Deals;
                    FillMarketReqList();
                    break;
                case QshStreamType.OwnOrders:
                    Title   = "Свои заявки";
                    lrType  = LocalDataType.OwnOrder;
                    FillLocalReqList();
                    break;
                case QshStreamType.OwnTrades:
                    Title   = "Свои сделки";
                    lrType  = LocalDataType.OwnTrade;
                    FillLocalReqList();
                    break;
                case QshStreamType.Messages:
                    Title   = "Сообщения";
                    lrType  = LocalDataType.Message;
                    FillLocalReqList();
                    break;
                case QshStreamType.AuxInfo:
                    Title   = "Вспом. инфо";
                    mrType  = StreamDataRequestType.AuxInfo;
                    FillMarketReqList();
                    break;
                default:
                    Title = type.ToString();
                    break;
            }
            Title += source.Security.ToString(" c / t");
            // Hooked up after the list is filled, so the initial fill and later additions stay
            // separate.
            DataProvider.RequestAdded   += OnRequestAdded;
            DataProvider.RequestRemoved += OnRequestRemoved;
        }
        /// <summary>
        /// Must be called to unhook from the provider's static events. Otherwise the provider keeps
        /// this object alive and keeps changing its list.
        /// </summary>
        public void Dispose()
        {
            DataProvider.RequestAdded   -= OnRequestAdded;
            DataProvider.RequestRemoved -= OnRequestRemoved;
            if (request != EmptyRequest.Instance)
                source.Unsubscribe(request);
        }
        /// <summary>
        /// Applies the same step and type filters as the fill methods to a request added later, and
        /// raises the change event when it selects one.
        /// </summary>
        void OnRequestAdded(DataRequest request)
        {
            if (request.Security.Step == source.Security.Step)
            {
                var ldr = request as LocalDataRequest;
                if (ldr != null)
                {
                    if (ldr.LocalDataType == lrType)
                    {
                        ReqList.Add(request);
                        // A local request is selected when it is the first local match, that is,
                        // when Count has just reached 2.
                        if (ReqList.Count == 2 && request.Security.Entry == source.Security.Entry)
                        {
                            this.request = request;
                            source.Subscribe(request);
                            NotifyRequestChanged();
                        }
                    }
                }
                else
                {
                    if (request.Type == mrType)
                    {
                        ReqList.Add(request);
                        // A market request is selected only while nothing else is selected, so an
                        // existing choice is kept.
                        if (this.request == EmptyRequest.Instance &&
                            request.Security.Entry == source.Security.Entry)
                        {
                            this.request = request;
                            source.Subscribe(request);
                            NotifyRequestChanged();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// If the removed request was selected, its subscription is dropped and the selection falls
        /// back to the empty entry before the list changes, so bound views see a valid value.
        /// </summary>
        void OnRequestRemoved(DataRequest request)
        {
            if (this.request == request)
            {
                source.Unsubscribe(request);
                this.request = EmptyRequest.Instance;
                NotifyRequestChanged();
            }
            ReqList.Remove(request);
        }
        /// <summary>
        /// The selection itself does not change, so no change event is raised. Only the underlying
        /// stream object is replaced.
        /// </summary>
        public void UpdateSource(QshReader qr)
        {
            if (request != EmptyRequest.Instance)
            {
                source.Unsubscribe(request);
                source = qr[sourceIndex];
                source.Subscribe(request);
            }
            else
                source = qr[sourceIndex];
        }
    }
}
