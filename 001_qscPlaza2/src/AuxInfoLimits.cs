/*
 * Watches the futures session-contents replication stream for one instrument and reports that
 * instrument's price limits as absolute prices. Start records the instrument id and opens the
 * stream. OnOpen maps the needed field names to their positions in the scheme. OnStreamData uses
 * those positions to read each record, skips other instruments, and raises LimitsHandler with the
 * upper and lower bounds.
 */
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using System;

namespace qsc.Plaza2
{
    internal sealed class AuxInfoLimits : P2Stream
    {
        private const string msgName = "fut_sess_contents";
        private const string fnIsinId = "isin_id";
        private const string fnIsLimited = "is_limited";
        private const string fnHiLimit = "limit_up";
        private const string fnLoLimit = "limit_down";
        private const string fnLastClQuote = "last_cl_quote";

        /// <summary>
        /// Instrument id set by Start; records whose isin_id differs from it are ignored.
        /// </summary>
        private int isinId;

        /// <summary>
        /// Field positions in the message layout, found by OnOpen; -1 means the field was not
        /// found.
        /// </summary>
        private int fIsinId;
        private int fIsLimited;
        private int fHiLimit;
        private int fLoLimit;
        private int fLastClQuote;

        public event Action<double, double> LimitsHandler;

        public void Start(int isinId)
        {
            this.isinId = isinId;
            Start("Limits", "FORTS_FUTINFO_REPL", false);
        }

        protected override bool OnOpen(SchemeDesc schemeDesc)
        {
            fIsinId = -1;
            fIsLimited = -1;
            fHiLimit = -1;
            fLoLimit = -1;
            fLastClQuote = -1;
            if (schemeDesc != null)
                foreach (MessageDesc msgdesc in schemeDesc.Messages)
                {
                    // The scheme may describe only the expected message; any other message makes
                    // the open fail.
                    if (msgdesc.Name != msgName)
                        return false;
                    for (int i = 0; i < msgdesc.Fields.Length; i++)
                        switch (msgdesc.Fields[i].Name)
                        {
                            case fnIsinId: fIsinId = i; break;
                            case fnIsLimited: fIsLimited = i; break;
                            case fnHiLimit: fHiLimit = i; break;
                            case fnLoLimit: fLoLimit = i; break;
                            case fnLastClQuote: fLastClQuote = i; break;
                        }
                }
            // The open succeeds only when every required field was found, so OnStreamData can
            // index msg.Fields without checking for -1.
            return
                fIsinId != -1 &&
                fIsLimited != -1 &&
                fHiLimit != -1 &&
                fLoLimit != -1 &&
                fLastClQuote != -1;
        }

        protected override void OnStreamData(StreamDataMessage msg)
        {
            if (msg.Fields[fIsinId].asInt() != isinId)
                return;
            if (LimitsHandler != null)
            {
                double hi, lo;
                // Limits are offsets from the last clearing quote: with last_cl_quote 100,
                // limit_up 5 and limit_down 4, the handler gets hi 105 and lo 96.
                if (msg.Fields[fIsLimited].asInt() != 0)
                {
                    double mid = msg.Fields[fLastClQuote].asDouble();
                    hi = mid + msg.Fields[fHiLimit].asDouble();
                    lo = mid - msg.Fields[fLoLimit].asDouble();
                }
                else
                {
                    // An instrument without limits is reported as hi 0 and lo 0.
                    hi = 0;
                    lo = 0;
                }
                LimitsHandler(hi, lo);
            }
        }
    }
}
