/*
 * Rebuilds an order book for one futures instrument from the order-log replication stream. Each
 * order event is applied to a per-price volume table, and snapshots are pushed to StockHandler.
 * OnOpen resets the session marker and push timer and maps field names to positions. OnStreamData
 * filters records by instrument, replAct and status, clears the book when the session id changes,
 * and adjusts the volume at the order's price. It publishes at most once per push interval, and
 * only when the status flags call for it. OnOnline shortens that interval from 100 ms to 5 ms.
 */
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Shared;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using System;

namespace qsc.Plaza2
{
    internal sealed class StockOrdLog : P2Stream, IStockProvider
    {
        private const string msgName = "orders_log";
        private const string fnReplID = "replID";
        private const string fnReplRev = "replRev";
        private const string fnReplAct = "replAct";
        private const string fnIdOrd = "id_ord";
        private const string fnSessId = "sess_id";
        private const string fnMoment = "moment";
        private const string fnStatus = "status";
        private const string fnAction = "action";
        private const string fnIsinId = "isin_id";
        private const string fnDir = "dir";
        private const string fnPrice = "price";
        private const string fnAmount = "amount";
        private const string fnAmountRest = "amount_rest";
        private const string fnIdDeal = "id_deal";
        private const string fnDealPrice = "deal_price";

        /// <summary>
        /// Volume per price in ticks; a level is removed as soon as its volume returns to zero.
        /// </summary>
        private readonly RawQuotes rawQuotes = new RawQuotes();
        private Security s = Security.Empty;
        /// <summary>
        /// Session id of the last record applied; it is 0 after OnOpen, so the first record with a
        /// non-zero session id clears the book.
        /// </summary>
        private int lastSessId;
        /// <summary>
        /// Minimum time between two published books: 100 ms from OnOpen on, 5 ms after OnOnline.
        /// </summary>
        private TimeSpan stockPushInterval;
        /// <summary>
        /// MinValue lets the first eligible record publish at once.
        /// </summary>
        private DateTime lastStockPush;

        private int fReplID;
        private int fReplRev;
        private int fReplAct;
        private int fIdOrd;
        private int fSessId;
        private int fMoment;
        private int fStatus;
        private int fAction;
        private int fIsinId;
        private int fDir;
        private int fPrice;
        private int fAmount;
        private int fAmountRest;
        private int fIdDeal;
        private int fDealPrice;

        public event StockHandler StockHandler;

        public void Subscribe(Security s)
        {
            // Stop runs and the security is replaced only when the entry changes; Start is called
            // on every Subscribe.
            if (this.s.Entry != s.Entry)
            {
                Stop();
                this.s = s;
            }
            Start("OrdLog", "FORTS_ORDLOG_REPL", false);
        }

        public void Unsubscribe()
        {
            Stop();
        }

        protected override bool OnOpen(SchemeDesc schemeDesc)
        {
            lastSessId = 0;
            stockPushInterval = new TimeSpan(0, 0, 0, 0, 100);
            lastStockPush = DateTime.MinValue;
            fReplID = -1;
            fReplRev = -1;
            fReplAct = -1;
            fIdOrd = -1;
            fSessId = -1;
            fMoment = -1;
            fStatus = -1;
            fAction = -1;
            fIsinId = -1;
            fDir = -1;
            fPrice = -1;
            fAmount = -1;
            fAmountRest = -1;
            fIdDeal = -1;
            fDealPrice = -1;
            if (schemeDesc != null)
                foreach (MessageDesc msgdesc in schemeDesc.Messages)
                {
                    // Any message in the scheme other than the order log makes the open fail.
                    if (msgdesc.Name != msgName)
                        return false;
                    for (int i = 0; i < msgdesc.Fields.Length; i++)
                        switch (msgdesc.Fields[i].Name)
                        {
                            case fnReplID: fReplID = i; break;
                            case fnReplRev: fReplRev = i; break;
                            case fnReplAct: fReplAct = i; break;
                            case fnIdOrd: fIdOrd = i; break;
                            case fnSessId: fSessId = i; break;
                            case fnMoment: fMoment = i; break;
                            case fnStatus: fStatus = i; break;
                            case fnAction: fAction = i; break;
                            case fnIsinId: fIsinId = i; break;
                            case fnDir: fDir = i; break;
                            case fnPrice: fPrice = i; break;
                            case fnAmount: fAmount = i; break;
                            case fnAmountRest: fAmountRest = i; break;
                            case fnIdDeal: fIdDeal = i; break;
                            case fnDealPrice: fDealPrice = i; break;
                        }
                }
            return
                fReplID != -1 &&
                fReplRev != -1 &&
                fReplAct != -1 &&
                fIdOrd != -1 &&
                fSessId != -1 &&
                fMoment != -1 &&
                fStatus != -1 &&
                fAction != -1 &&
                fIsinId != -1 &&
                fDir != -1 &&
                fPrice != -1 &&
                fAmount != -1 &&
                fAmountRest != -1 &&
                fIdDeal != -1 &&
                fDealPrice != -1;
        }

        protected override void OnOnline()
        {
            stockPushInterval = new TimeSpan(0, 0, 0, 0, 5);
        }

        protected override void OnStreamData(StreamDataMessage msg)
        {
            if (msg.Fields[fIsinId].asInt() != s.Id)
                return;

            // Records for this instrument with a non-zero replAct are reported through OnError and
            // not applied to the book.
            if (msg.Fields[fReplAct].asLong() != 0)
            {
                OnError("ReplAct != 0");
                return;
            }

            int status = msg.Fields[fStatus].asInt();
            // Records with the 4 bit of status set are skipped entirely, before the session check.
            if ((status & 4) != 0)
                return;

            int sessId = msg.Fields[fSessId].asInt();
            // A new session id empties the book before the current record is applied to it.
            if (lastSessId != sessId)
            {
                lastSessId = sessId;
                rawQuotes.Clear();
            }

            int price = s.GetTicks(msg.Fields[fPrice].asDouble());

            int volume = msg.Fields[fAmount].asInt();
            int action = msg.Fields[fAction].asByte();

            int oldvol;
            // Reads the current volume at the order's price; the switch below adjusts it by the
            // order's direction and action.
            rawQuotes.TryGetValue(price, out oldvol);
            // For direction 1, the amount is subtracted when action is 1 and added otherwise;
            // direction 2 does the reverse. With 30 at a price, a direction-2 record of 10 gives
            // 40 with action 1 and 20 with any other action.
            switch (msg.Fields[fDir].asSByte())
            {
                case 1: // Buy
                    if (action == 1) oldvol -= volume;
                    else oldvol += volume;
                    break;
                case 2: // Sell
                    if (action == 1) oldvol += volume;
                    else oldvol -= volume;
                    break;
                default:
                    OnError("Неверный тип котировки");
                    return;
            }

            // A level that reaches exactly zero is dropped rather than stored.
            if (oldvol == 0)
                rawQuotes.Remove(price);
            else rawQuotes[price] = oldvol;

            // The book is published only for records with the 4096 bit of status set, and no
            // sooner than stockPushInterval after the last push. lastStockPush moves on even when
            // no handler is attached.
            if ((status & 4096) != 0)
            {
                DateTime now = DateTime.UtcNow;
                if (now - lastStockPush > stockPushInterval)
                {
                    lastStockPush = now;
                    if (StockHandler != null)
                    {
                        Quote[] q;
                        Spread spread;
                        rawQuotes.GetQuotes(out q, out spread);
                        // A book that is missing either side of the spread is not published.
                        if (spread.Ask > 0 && spread.Bid > 0)
                            StockHandler(q, spread);
                    }
                }
            }
        }
    }
}
