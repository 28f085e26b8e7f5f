/*
 * Turns anonymous trade messages into Deal objects for securities that currently have a stream
 * request. The constructor hooks the trade event and attaches to the core, and Dispose undoes both
 * in reverse order.
 */
using System;
using TaldaNix.Data;

namespace qsc.Transaq
{
    // получает сделки через StreamDataRequest
    internal sealed class DealsProvider : StmChannel
    {
        public DealsProvider(ConnectorCore core) : base(core)
        {
            core.Messenger.TradeHandler +=
                TradeHandler;
            core.Attach(this);
        }

        public void Dispose()
        {
            Core.Detach(this);
            Core.Messenger.TradeHandler -=
                TradeHandler;
        }

        protected override string Entity
        {
            get { return "alltrades"; }
        }

        private void TradeHandler(TXml.TXmlTrade t)
        {
            var key = TransaqConnector.GetKey(t.SecCode, t.Board);
            RequestBundle rb;
            // Trades for securities with no entry in Requests are dropped.
            if (!Requests.TryGetValue(key, out rb)) return;
            var buySell = DealType.Unknown;
            switch (t.BuySell)
            {
                case "B": buySell = DealType.Buy; break;
                case "S": buySell = DealType.Sell; break;
            }
            // The receipt time is stamped with UtcNow, the server time is parsed from text, and
            // the price is converted to ticks of the requested security.
            var d = new Deal(
                rb.Request, DateTime.UtcNow, TXml.TXmlMessage.ParseDateTime(t.Time),
                t.TradeNo, rb.Request.Security.GetTicks(t.Price), t.Quantity,
                buySell, t.OpenInterest);
            d.CheckAndPut();
        }
    }
}
