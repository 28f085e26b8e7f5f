/*
 * Builds an order book for one security from the spot-market aggregated-book replication stream
 * and publishes it at each transaction commit. Each record carries a replication id. replIds
 * remembers which price in ticks each live id occupies, and rawQuotes holds the volume per price,
 * so an updated or deleted record can clear its old level. OnStreamData changes both maps record
 * by record, and OnTnCommit turns rawQuotes into quotes and a spread for StockHandler.
 * OnReplLifeNum, which OnOpen also calls, replaces both maps, so a new stream starts from an empty
 * book.
 */
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Shared;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using System.Collections.Generic;

namespace qsc.Plaza2.Micex
{
    internal sealed class MxStock : P2Stream, IStockProvider
    {
        private const string msgName = "ORDERBOOK";
        private const string fnReplId = "replID";
        private const string fnReplAct = "replAct";
        private const string fnSecBoard = "SECBOARD";
        private const string fnSecCode = "SECCODE";
        private const string fnPrice = "PRICE";
        private const string fnQuantity = "QUANTITY";
        private const string fnBuySell = "BUYSELL";

        private Security s = Security.Empty;
        /// <summary>
        /// Maps a replication id to the price in ticks that the id currently holds.
        /// </summary>
        private Dictionary<long, int> replIds;
        private RawQuotes rawQuotes;

        private int fReplId;
        private int fReplAct;
        private int fSecBoard;
        private int fSecCode;
        private int fPrice;
        private int fQuantity;
        private int fBuySell;

        public event StockHandler StockHandler;

        public void Subscribe(Security s)
        {
            // The stream is stopped and the security replaced only when the entry changes; Start
            // runs either way.
            if (this.s.Entry != s.Entry)
            {
                Stop();
                this.s = s;
            }
            Start("MxStock", "MCXSPOT_AGGR_REPL", false);
        }

        public void Unsubscribe()
        {
            Stop();
        }

        protected override void OnReplLifeNum()
        {
            replIds = new Dictionary<long, int>();
            rawQuotes = new RawQuotes();
        }

        protected override bool OnOpen(SchemeDesc schemeDesc)
        {
            OnReplLifeNum();
            fReplId = -1;
            fReplAct = -1;
            fSecBoard = -1;
            fSecCode = -1;
            fPrice = -1;
            fQuantity = -1;
            fBuySell = -1;
            if (schemeDesc != null)
                foreach (MessageDesc msgdesc in schemeDesc.Messages)
                {
                    // Any message in the scheme other than the order book makes the open fail.
                    if (msgdesc.Name != msgName)
                        return false;
                    for (int i = 0; i < msgdesc.Fields.Length; i++)
                        switch (msgdesc.Fields[i].Name)
                        {
                            case fnReplId: fReplId = i; break;
                            case fnReplAct: fReplAct = i; break;
                            case fnSecBoard: fSecBoard = i; break;
                            case fnSecCode: fSecCode = i; break;
                            case fnPrice: fPrice = i; break;
                            case fnQuantity: fQuantity = i; break;
                            case fnBuySell: fBuySell = i; break;
                        }
                }
            return
                fReplId != -1 &&
                fReplAct != -1 &&
                fSecBoard != -1 &&
                fSecCode != -1 &&
                fPrice != -1 &&
                fQuantity != -1 &&
                fBuySell != -1;
        }

        /// <summary>
        /// Returns a signed volume: buy quantities are negative and sell quantities positive, so a
        /// buy of 10 gives -10. An unknown side is reported through OnError and yields 0, which
        /// OnStreamData treats as no level.
        /// </summary>
        private int GetVolume(StreamDataMessage msg)
        {
            switch (msg.Fields[fBuySell].asString())
            {
                case "B":
                    return -msg.Fields[fQuantity].asInt();
                case "S":
                    return msg.Fields[fQuantity].asInt();
                default:
                    OnError("Неверный тип котировки");
                    return 0;
            }
        }

        protected override void OnStreamData(StreamDataMessage msg)
        {
            long id = msg.Fields[fReplId].asLong();
            string board = msg.Fields[fSecBoard].asString();
            // Only trailing spaces are trimmed from the code before it is compared with the
            // ticker; the board is compared with AuxCode as received.
            string code = msg.Fields[fSecCode].asString().TrimEnd();

            int oldP;
            // A known id always leaves its old level, unless the record still belongs to this
            // security, has replAct 0, and gives a non-zero price and volume.
            if (replIds.TryGetValue(id, out oldP))
            {
                if (code == s.Ticker && board == s.AuxCode && msg.Fields[fReplAct].asLong() == 0)
                {
                    int p = s.GetTicks(msg.Fields[fPrice].asDouble());
                    int v = GetVolume(msg);
                    if (p != 0 && v != 0)
                    {
                        // When the price moves, the id is pointed at the new price and the old
                        // level is removed: id 7 at 1200 ticks updated to 1210 drops level 1200
                        // and sets 1210 to the new volume.
                        if (p != oldP)
                        {
                            replIds[id] = p;
                            rawQuotes.Remove(oldP);
                        }
                        rawQuotes[p] = v;
                        return;
                    }
                    else
                    {
                        replIds.Remove(id);
                        rawQuotes.Remove(oldP);
                    }
                }
                else
                {
                    replIds.Remove(id);
                    rawQuotes.Remove(oldP);
                }
            }
            else if (code == s.Ticker && board == s.AuxCode && msg.Fields[fReplAct].asLong() == 0)
            {
                int p = s.GetTicks(msg.Fields[fPrice].asDouble());
                int v = GetVolume(msg);
                if (p != 0 && v != 0)
                {
                    replIds.Add(id, p);
                    rawQuotes[p] = v;
                }
            }
        }

        protected override void OnTnCommit()
        {
            if (StockHandler != null)
            {
                Quote[] q;
                Spread spread;
                rawQuotes.GetQuotes(out q, out spread);
                // The book is published only when both sides of the spread are positive; otherwise
                // an error is reported instead.
                if (spread.Ask > 0 && spread.Bid > 0)
                    StockHandler(q, spread);
                else OnError("Неполный спред");
            }
        }
    }
}
