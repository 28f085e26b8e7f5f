/*
 * Turns records from the spot-market trade replication stream into Deal objects and passes each
 * one to DealsHandler. The constructor derives a key from the name it is given. Subscribe stores a
 * set of securities and starts the stream, and OnOpen locates the required fields by name in the
 * scheme. OnStreamData then reads every record through those positions, and builds no deal at all
 * while no handler is attached.
 */
using TaldaNix;
using TaldaNix.Connector;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using System.Collections.Generic;

namespace qsc.Plaza2.Micex
{
    internal sealed class MxDeals : P2Stream, IDealsProvider
    {
        private const string msgName = "ALL_TRADES";
        private const string fnTradeNo = "TRADENO";
        private const string fnSecBoard = "SECBOARD";
        private const string fnSecCode = "SECCODE";
        private const string fnPrice = "PRICE";
        private const string fnQuantity = "QUANTITY";
        private const string fnTradeTime = "TRADETIME";
        private const string fnBuySell = "BUYSELL";

        /// <summary>
        /// Security set passed to Subscribe; it is replaced only when a set with different contents
        /// arrives.
        /// </summary>
        private HashSet<Security> ss = new HashSet<Security>();
        /// <summary>
        /// Key obtained from Security.GetKey(cname); it is combined with each trade's code and
        /// board to build the deal's security key.
        /// </summary>
        private int ckey;

        private int fTradeNo;
        private int fSecBoard;
        private int fSecCode;
        private int fPrice;
        private int fQuantity;
        private int fTradeTime;
        private int fBuySell;

        public MxDeals(string cname)
        {
            ckey = Security.GetKey(cname);
        }

        public event DealsHandler DealsHandler;

        public void Subscribe(HashSet<Security> ss)
        {
            // SetEquals compares contents, so passing an equal set neither stops the stream nor
            // replaces the stored set; Start is called in both cases.
            if (!this.ss.SetEquals(ss))
            {
                Stop();
                this.ss = ss;
            }
            Start("MxDeals", "MCXSPOT_MDTRADE_REPL", true);
        }

        public void Unsubscribe()
        {
            Stop();
        }

        protected override bool OnOpen(SchemeDesc schemeDesc)
        {
            fTradeNo = -1;
            fSecBoard = -1;
            fSecCode = -1;
            fPrice = -1;
            fQuantity = -1;
            fTradeTime = -1;
            fBuySell = -1;
            if (schemeDesc != null)
                foreach (MessageDesc msgdesc in schemeDesc.Messages)
                {
                    // The scheme must describe only the expected trade message; any other message
                    // makes the open fail.
                    if (msgdesc.Name != msgName)
                        return false;
                    for (int i = 0; i < msgdesc.Fields.Length; i++)
                        switch (msgdesc.Fields[i].Name)
                        {
                            case fnTradeNo: fTradeNo = i; break;
                            case fnSecBoard: fSecBoard = i; break;
                            case fnSecCode: fSecCode = i; break;
                            case fnPrice: fPrice = i; break;
                            case fnQuantity: fQuantity = i; break;
                            case fnTradeTime: fTradeTime = i; break;
                            case fnBuySell: fBuySell = i; break;
                        }
                }
            // Every field must be present, because OnStreamData indexes all of them without
            // checking for -1.
            return
                fTradeNo != -1 &&
                fSecBoard != -1 &&
                fSecCode != -1 &&
                fPrice != -1 &&
                fQuantity != -1 &&
                fTradeTime != -1 &&
                fBuySell != -1;
        }

        protected override void OnStreamData(StreamDataMessage msg)
        {
            if (DealsHandler != null)
            {
                Deal d = new Deal();
                // Surrounding spaces are trimmed from the security code before building the key;
                // the board is used as received.
                d.SecKey = Security.GetKey(ckey,
                    msg.Fields[fSecCode].asString().Trim(), msg.Fields[fSecBoard].asString());
                d.Id = msg.Fields[fTradeNo].asLong();
                d.Price = msg.Fields[fPrice].asDouble();
                d.Volume = msg.Fields[fQuantity].asInt();
                d.DateTime = msg.Fields[fTradeTime].asDateTime();
                // Any side value other than B or S leaves Type at whatever a new Deal starts with.
                switch (msg.Fields[fBuySell].asString())
                {
                    case "B": d.Type = DealType.Buy; break;
                    case "S": d.Type = DealType.Sell; break;
                }
                DealsHandler(d);
            }
        }
    }
}
