/*
 * Builds a multi-line status text for the market-data connectors and requests a window uses, and
 * derives IsConnected and IsWarning from them. RegisterHandler and UnregisterHandler maintain a
 * three-level map from connector to request to stream handlers. They subscribe to a connector's or
 * request's StatusRequest events when its entry is first created and unsubscribe when the entry
 * goes away, and every such event rebuilds the text. Static ConnectorManager events move requests
 * between a real connector and the ConnectorContainer.Null placeholder as connectors appear and
 * disappear. Reading Updated also measures how long the main connector has been silent and toggles
 * a timeout warning.
 */
using System;
using System.Text;
using System.Collections.Generic;
using TaldaNix.Connector.Manager;
using TaldaNix.Data;
using TaldaNix.Data.Requests;
using TaldaNix.Trading.Trader;

namespace TaldaNix.Context.Statuses
{
    /// <summary>
    /// Статус источника данных
    /// </summary>
    internal sealed class ProviderStatus : Status, IDisposable
    {
        /// <summary>
        /// Only its Scheme.DataRcvTimeout is read, as the silence limit in milliseconds used by
        /// Updated.
        /// </summary>
        private readonly WindowContext wc;
        /// <summary>
        /// Maps connector to request to handlers; requests whose connector is missing are kept
        /// under ConnectorContainer.Null.
        /// </summary>
        private readonly ConnectorList cList;
        /// <summary>
        /// Written by Updated and appended below the statuses while IsWarning is set.
        /// </summary>
        private string warningText;
        private Security mainSecurity;
        /// <summary>
        /// Connector serving mainSecurity, or ConnectorContainer.Null when none is known; Updated
        /// reads its LastDataReceive and Name.
        /// </summary>
        private ConnectorContainer mainConnectorContainer;

        public ProviderStatus(string name,WindowContext wc)
        {
            this.wc = wc;

            cList = new ConnectorList();
            mainSecurity = Security.Empty;
            mainConnectorContainer = ConnectorContainer.Null;

            // These are static events, so ConnectorManager keeps this instance referenced until
            // Dispose unsubscribes.
            ConnectorManager.ConnectorAdded += ConnectorAdded;
            ConnectorManager.ConnectorRemoved += ConnectorRemoved;
        }

        public void Dispose()
        {
            ConnectorManager.ConnectorAdded -= ConnectorAdded;
            ConnectorManager.ConnectorRemoved -= ConnectorRemoved;

            // Each detach rebuilds the text while cList still holds every entry; the map is
            // cleared only after the loops because a Dictionary cannot be modified while it is
            // enumerated.
            foreach (KeyValuePair<ConnectorContainer, RequestList> connectorEntry in cList)
            {
                foreach (KeyValuePair<MarketDataRequest, HandlerList> requestEntry in connectorEntry.Value)
                {
                    DetachFromStatusRequest(requestEntry.Key.Status);
                }
                DetachFromStatusRequest(connectorEntry.Key.Status);
            }

            cList.Clear();
        }

        /// <summary>
        /// Appends one line for a status: its LogPrefix, then the error text, the connected text,
        /// the last text, or "..." when nothing has been reported yet. The return value feeds the
        /// AND in BuildStatus.
        /// </summary>
        private bool PutStatusString(StatusRequest s)
        {
            statusText.AppendLine();
            statusText.Append(s.LogPrefix);

            // An error takes priority over connection, so a status that is connected but has
            // WasError set shows LastText.
            if (s.WasError)
                statusText.Append(s.LastText);
            else if (s.IsConnected)
                statusText.Append(s.ConnectedText);
            else if (s.LastText == null)
                statusText.Append("...");
            else
                statusText.Append(s.LastText);

            return s.IsConnected;
        }

        private readonly StringBuilder statusText=new StringBuilder();

        /// <summary>
        /// Rewrites statusText from scratch on every call.
        /// </summary>
        private void BuildStatus()
        {
            statusText.Length = 0;

            // With nothing registered, both flags are cleared and only the fixed notice is shown,
            // returning before the warning block.
            if (cList.Count == 0)
            {
                IsConnected = false;
                IsWarning = false;
                statusText.Append("Входящие данные не запрошены");
                return;
            }

            // In normal mode IsConnected is true only if every real connector and every request
            // reports connected, and a Null connector entry alone forces it false. For example, a
            // connected connector with one of its two requests not yet connected gives false.
            if (TraderProvider.TradeMode == TradeMode.Normal)
            {
                bool connected = true;
                foreach (KeyValuePair<ConnectorContainer, RequestList> connectorEntry in cList)
                {
                    if (connectorEntry.Key != ConnectorContainer.Null)
                    {
                        // Together with the newline that PutStatusString writes, this leaves a
                        // blank line before each connector's block.
                        statusText.AppendLine();
                        connected &= PutStatusString(connectorEntry.Key.Status);
                    }
                    else
                        connected = false;

                    if (connectorEntry.Value.Count != 0)
                    {
                        statusText.AppendLine();

                        foreach (KeyValuePair<MarketDataRequest, HandlerList> requestEntry in connectorEntry.Value)
                        {
                            connected &= PutStatusString(requestEntry.Key.Status);
                        }
                    }
                }

                IsConnected = connected;
            }
            else
            {
                // In any other trade mode only requests are listed, each marked as history
                // playback, and IsConnected is always false.
                foreach (KeyValuePair<ConnectorContainer, RequestList> connectorEntry in cList)
                {
                    foreach (KeyValuePair<MarketDataRequest, HandlerList> requestEntry in connectorEntry.Value)
                    {
                        statusText.AppendLine();
                        statusText.Append(requestEntry.Key.Status.LogPrefix);
                        statusText.Append("Воспроизведение истории");
                    }
                }

                IsConnected = false;
            }

            if(IsWarning)
            {
                statusText.AppendLine();
                statusText.AppendLine();
                statusText.Append(warningText);
            }

            SetUpdated();
        }

        private void OnConnected(string text)
        {
            BuildStatus();
        }

        void OnDisconnected(string text)
        {
            BuildStatus();
            IsWarning = false;

            // Only normal mode turns a disconnect or an error into an error state; in playback
            // these events just refresh the text.
            if (TraderProvider.TradeMode == TradeMode.Normal)
                SetError();
        }

        public void OnError(string text)
        {
            BuildStatus();

            if (TraderProvider.TradeMode == TradeMode.Normal)
                SetError();
        }

        public override string Text	
        {
            get
            {
                // Every entry begins with line breaks, so leading CR and LF characters are
                // skipped; for example, "\r\n\r\nX" returns "X".
                int i = 0;
                while (i < statusText.Length &&
                    (statusText[i] == '\r' || statusText[i] == '\n')) // Trim Start
                    i++;
                return statusText.ToString(i,statusText.Length-i);
            }
        }

        public override bool Updated	
        {
            get
            {
                if (IsConnected)
                {
                    DateTime now = DateTime.UtcNow;
                    // Ticks are 100 ns, so the millisecond limit is scaled by TicksPerMillisecond:
                    // a DataRcvTimeout of 3000 becomes 30,000,000 ticks. The check runs only while
                    // connected.
                    if (now.Ticks - mainConnectorContainer.LastDataReceive.Ticks >= wc.Scheme.DataRcvTimeout * TimeSpan.TicksPerMillisecond)
                    {
                        // The IsWarning flag makes each transition rebuild and log once instead of
                        // on every poll.
                        if (!IsWarning)
                        {
                            warningText = "Отсутствие данных от " + mainConnectorContainer.Name + " дольше " + wc.Scheme.DataRcvTimeout + " мс";
                            IsWarning = true;
                            BuildStatus();
                            Program.Log.Put(warningText);
                        }
                    }
                    else if (IsWarning)
                    {
                        // When data arrives again, the flag is cleared before rebuilding, so the
                        // resume message is logged but not shown in Text.
                        warningText = "Поступление данных от " + mainConnectorContainer.Name + " возобновлено";
                        IsWarning = false;
                        BuildStatus();
                        Program.Log.Put(warningText);
                    }
                }
                return base.Updated;
            }
        }

        /// <summary>
        /// Called only when a connector or request entry is first created, which keeps one
        /// subscription per entry.
        /// </summary>
        private void AttachToStatusRequest(StatusRequest s)
        {
            s.Connected	+=OnConnected;
            s.Disconnected+=OnDisconnected;
            s.Error		+=OnError;

            BuildStatus();
        }

        private void DetachFromStatusRequest(StatusRequest s)
        {
            s.Connected -= OnConnected;
            s.Disconnected -= OnDisconnected;
            s.Error -= OnError;

            BuildStatus();
        }
                
        /// <summary>
        /// Moves requests parked under the Null placeholder into the new connector's entry when
        /// their security's CName matches its Name. Their own status subscriptions stay as they
        /// are. Only the connector's status is attached, and only when the connector had no entry
        /// yet.
        /// </summary>
        private void ConnectorAdded(ConnectorContainer cc)
        {
            RequestList nullMap;
            cList.TryGetValue(ConnectorContainer.Null,out nullMap);

            if (nullMap != null)
            {
                RequestList relocMap = new RequestList();

                // Matches are collected first and removed in a second pass, since the dictionary
                // cannot change while it is enumerated.
                foreach (KeyValuePair<MarketDataRequest, HandlerList> requestEntry in nullMap)
                {
                    if (requestEntry.Key.Security.CName == cc.Name)
                        relocMap.Add(requestEntry.Key, requestEntry.Value);
                }

                if (relocMap.Count != 0)
                {
                    // Очистка списка "нулевого коннектора"
                    foreach (KeyValuePair<MarketDataRequest, HandlerList> requestEntry in relocMap)
                    {
                        nullMap.Remove(requestEntry.Key);
                    }
                    // An empty placeholder entry is dropped so that BuildStatus no longer counts
                    // it as a disconnected connector.
                    if (nullMap.Count == 0)
                        cList.Remove(ConnectorContainer.Null);

                    // Перенос запросов в список коннектора
                    RequestList cMap;
                    cList.TryGetValue(cc,out cMap);

                    if (cMap == null)
                    {
                        cList.Add(cc,relocMap);
                        AttachToStatusRequest(cc.Status);
                    }
                    else
                    {
                        foreach(KeyValuePair<MarketDataRequest,HandlerList> requestEntry in relocMap)
                        {
                            cMap.Add(requestEntry.Key,requestEntry.Value);
                        }
                    }
                }
            }

            // Adopts the connector as main if it serves the main security's CName, whether or not
            // any requests were moved.
            if (mainSecurity.CName == cc.Name)
                mainConnectorContainer = cc;
        }

        /// <summary>
        /// Reverse of ConnectorAdded: the connector's requests are parked under the Null entry with
        /// their handlers, so they can move back when a connector with that name reappears.
        /// </summary>
        private void ConnectorRemoved(ConnectorContainer cc)
        {
            RequestList cMap;
            cList.TryGetValue(cc, out cMap);

            if (cMap != null)
            {
                RequestList relocMap;
                cList.TryGetValue(ConnectorContainer.Null, out relocMap);
                HandlerList nullRLists;

                if (relocMap == null)
                {
                    relocMap = new RequestList();
                    cList.Add(ConnectorContainer.Null, relocMap);

                    foreach (KeyValuePair<MarketDataRequest, HandlerList> requestEntry in cMap)
                    {
                        relocMap.Add(requestEntry.Key, requestEntry.Value);
                    }
                }
                else
                {
                    // When a request is already parked, the handler lists are joined instead of
                    // adding a duplicate key, which Dictionary.Add would reject.
                    foreach (KeyValuePair<MarketDataRequest, HandlerList> requestEntry in cMap)
                    {
                        relocMap.TryGetValue(requestEntry.Key, out nullRLists);

                        if (nullRLists == null)
                        {
                            relocMap.Add(requestEntry.Key, requestEntry.Value);
                        }
                        else
                        {
                            // Слепление списков StreamDataHandler
                            foreach (StreamDataHandler it in requestEntry.Value)
                            {
                                nullRLists.Add(it);
                            }
                        }

                    }
                }

                // Removal comes before detaching, so the rebuild triggered by the detach no longer
                // lists this connector, and the Null entry now makes normal mode report
                // disconnected.
                cList.Remove(cc);
                DetachFromStatusRequest(cc.Status);
            }

            if (mainConnectorContainer == cc)
                mainConnectorContainer = ConnectorContainer.Null;
        }

        /// <summary>
        /// Looks up the connector by the security's CName and replaces a null result with the
        /// placeholder so that Updated can read it.
        /// </summary>
        public void SetMainSecurity(Security security)
        {
            mainSecurity = security;
            mainConnectorContainer = ConnectorManager.GetConnector(security.CName);
            if (mainConnectorContainer == null)
            {
                mainConnectorContainer = ConnectorContainer.Null;
            }
        }

        public void RegisterHandler(MarketDataRequest request, StreamDataHandler handler)
        {
            ConnectorContainer connector = request.ConnectorContainer;

            // A request without a connector is flagged as an error at once but is still stored,
            // under the Null entry.
            if (connector == ConnectorContainer.Null)
                SetError();

            RequestList cMap;
            cList.TryGetValue(connector, out cMap);

            // The first request for a connector creates the connector's entry and subscribes to
            // its status; the first handler for a request does the same for the request.
            if (cMap == null)
            {
                cMap = new RequestList();
                cList.Add(connector, cMap);
                AttachToStatusRequest(connector.Status);
            }

            HandlerList rList;
            cMap.TryGetValue(request, out rList);

            if (rList == null)
            {
                rList = new HandlerList();
                cMap.Add(request, rList);
                AttachToStatusRequest(request.Status);
            }

            // A List accepts the same handler more than once, and each addition needs its own
            // UnregisterHandler call, since Remove takes out one occurrence.
            rList.Add(handler);
        }

        /// <summary>
        /// An unknown connector or request is ignored. Removing a request's last handler drops and
        /// detaches the request, and the connector is dropped and detached the same way once it has
        /// no requests left.
        /// </summary>
        public void UnregisterHandler(MarketDataRequest request, StreamDataHandler handler)
        {
            ConnectorContainer connector = request.ConnectorContainer;
            RequestList cMap;
            cList.TryGetValue(connector, out cMap);

            if (cMap == null)
            {
                return;
            }

            HandlerList rList;
            cMap.TryGetValue(request, out rList);

            if (rList == null)
            {
                return;
            }

            rList.Remove(handler);

            if (rList.Count == 0)
            {
                cMap.Remove(request);
                DetachFromStatusRequest(request.Status);
            }

            if (cMap.Count == 0)
            {
                cList.Remove(connector);
                DetachFromStatusRequest(connector.Status);
            }
        }

        /// <summary>
        /// Named types for the three levels of cList.
        /// </summary>
        private sealed class HandlerList : List<StreamDataHandler>
        { }

        private sealed class RequestList : Dictionary<MarketDataRequest, HandlerList>
        { }

        private sealed class ConnectorList : Dictionary<ConnectorContainer, RequestList>
        { }
    }
}
