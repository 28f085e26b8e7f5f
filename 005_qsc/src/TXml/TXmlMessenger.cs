/*
 * Routes each XML document from the connector to typed events: the root element name picks the
 * message class, and Process or ProcessArray builds one object per element and raises the matching
 * event. Array messages that have a done event raise it after the whole list has been delivered.
 * Any exception, whether from reading or from a subscriber, is caught and reported as text through
 * ErrorHandler, or dropped if it is not set.
 */
using System;
using System.Xml;

namespace TXml {
    internal sealed class TXmlMessenger {
        const string enServerStatus = "server_status";
        const string enClient = "client";
        const string enSecurities = "securities";
        const string enSecInfo = "sec_info";
        const string enSecInfoUpd = "sec_info_upd";
        const string enBoards = "boards";
        const string enQuotations = "quotations";
        const string enAllTrades = "alltrades";
        const string enQuotes = "quotes";
        const string enTicks = "ticks";
        const string enOrders = "orders";
        const string enTrades = "trades";
        const string enPositions = "positions";

        /// <summary>
        /// A plain delegate field rather than an event; it receives both server error texts and
        /// parse failures.
        /// </summary>
        public Action<string> ErrorHandler;
        public event Action<TXmlServerStatus> ServerStatusHandler;
        public event Action<TXmlClient> ClientHandler;
        public event Action<TXmlSecurity> SecurityHandler;
        public event Action SecuritiesDone;
        public event Action<TXmlSecInfo> SecInfoHandler;
        public event Action<TXmlSecInfoUpd> SecInfoUpdHandler;
        public event Action<TXmlBoard> BoardHandler;
        public event Action BoardsDone;
        public event Action<TXmlQuotation> QuotationHandler;
        public event Action<TXmlTrade> TradeHandler;
        public event Action<TXmlQuote> QuoteHandler;
        public event Action QuotesDone;
        public event Action<TXmlTick> TickHandler;
        public event Action<TXmlOwnOrder> OwnOrderHandler;
        public event Action<TXmlOwnTrade> OwnTradeHandler;
        public event Action<TXmlMessage> PositionsHandler;

        /// <summary>
        /// Expects a reader over one whole document, positioned before its first node.
        /// </summary>
        void CallbackHandler(XmlReader xr) {
            string enMain = null;
            try {
                // The first node returned must be an element, so a leading node such as an XML
                // declaration that the reader returns also fails here.
                if(!xr.Read() || xr.NodeType != XmlNodeType.Element)
                    throw new FormatException("Root node is missing");
                enMain = xr.Name;
                switch(enMain) {
                    case enQuotes:
                        // An event with no subscribers is null, so its whole element is skipped
                        // without parsing.
                        TXmlMessage.ProcessArray<TXmlQuote>(xr, QuoteHandler, "quote", QuotesDone);
                        break;
                    case enAllTrades:
                        TXmlMessage.ProcessArray<TXmlTrade>(xr, TradeHandler, "trade");
                        break;
                    case enQuotations:
                        TXmlMessage.ProcessArray<TXmlQuotation>(xr, QuotationHandler, "quotation");
                        break;
                    case enOrders:
                        TXmlMessage.ProcessArray<TXmlOwnOrder>(xr, OwnOrderHandler, "order");
                        break;
                    case enTrades:
                        // Both alltrades and trades use trade child elements, but they are parsed
                        // into different types.
                        TXmlMessage.ProcessArray<TXmlOwnTrade>(xr, OwnTradeHandler, "trade");
                        break;
                    case enSecurities:
                        TXmlMessage.ProcessArray<TXmlSecurity>(xr, SecurityHandler, "security", SecuritiesDone);
                        break;
                    case enSecInfo:
                        TXmlMessage.Process(xr, SecInfoHandler);
                        break;
                    case enSecInfoUpd:
                        TXmlMessage.Process(xr, SecInfoUpdHandler);
                        break;
                    case enTicks:
                        TXmlMessage.ProcessArray<TXmlTick>(xr, TickHandler, "tick");
                        break;
                    case enServerStatus:
                        TXmlMessage.Process(xr, ServerStatusHandler);
                        break;
                    case enClient:
                        TXmlMessage.Process(xr, ClientHandler);
                        break;
                    case enBoards:
                        TXmlMessage.ProcessArray<TXmlBoard>(xr, BoardHandler, "board", BoardsDone);
                        break;
                    case enPositions:
                        TXmlMessage.Process(xr, PositionsHandler);
                        break;
                    case "error":
                        if(ErrorHandler != null) {
                            // Server error text is passed on as it is, without the parse-error
                            // prefix.
                            ErrorHandler(xr.ReadElementContentAsString());
                        } else {
                            xr.Skip();
                        }
                        break;
                    default:
                        xr.Skip();
                        break;
                }
                // Cleared first so that a failure in the trailing check below reports no root
                // name.
                enMain = null;
                // Once the root element is consumed, the reader must be at end of stream; any
                // further node is an error.
                if(xr.NodeType != XmlNodeType.None)
                    throw new FormatException("Unexpected node: " + xr.Name + " / " + xr.NodeType);
            } catch(Exception e) {
                // Quotes the root name for the message, so quotes becomes 'quotes' followed by a
                // space.
                if(enMain != null)
                    enMain = "'" + enMain + "' ";
                if(ErrorHandler != null)
                    ErrorHandler("TXmlMessage " + enMain + "parse error: " + e.Message);
            }
        }

        /// <summary>
        /// Events are read again on every callback, so subscribers may be added before or after
        /// this call.
        /// </summary>
        public void Attach(TXmlConnector c) {
            c.SetCallback(CallbackHandler);
        }
    }
}
