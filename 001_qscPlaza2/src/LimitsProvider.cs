/*
 * Supplies upper and lower price limits for FORTS instruments from fut_sess_contents rows of
 * FORTS_FUTINFO_REPL. Requests are keyed by Security.Id and rows are looked up by isin_id, so a
 * row reaches a request only when that security's Id equals the row's isin_id. Each match is
 * converted into limits in ticks, stored on the AuxInfoRequest and sent to its source request as
 * an AuxInfo. With order-log mode on, the stream is never started.
 */
using System;
using TaldaNix;
using TaldaNix.Data;
using TaldaNix.Shared;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
    // Здесь используется для вычисления лимитов (верх/низ) цен на деривативы (фьючерсы/опционы).
    internal sealed class LimitsProvider : StmProvider
    {
        private const string msgName = "fut_sess_contents";
        private const string fnIsinId = "isin_id";
        private const string fnIsLimited = "is_limited";
        private const string fnHiLimit = "limit_up";
        private const string fnLoLimit = "limit_down";
        private const string fnLastClQuote = "last_cl_quote";


        private int fIsinId;
        private int fIsLimited;
        private int fHiLimit;
        private int fLoLimit;
        private int fLastClQuote;


        public LimitsProvider(Plaza2 plaza2) : base(plaza2) { }

        protected override void Start()
        {
            // Если на выбран режим ордерлога -- лимиты из базового подключения получать не нужно.
            if(!Plaza2.Settings.UseOrdLog)
                base.Start(Plaza2, "Limits", "FORTS_FUTINFO_REPL", false);
        }

        /// <summary>
        /// This key must match the isin_id that OnStreamData uses for lookup, or no row will ever
        /// find its request.
        /// </summary>
        protected override int GetKey(Security security) { return security.Id; }

        /// <summary>
        /// A new request reopens the stream, so its replay brings the new instrument's limits,
        /// which are set once a session.
        /// </summary>
        protected override RequestBundle GetRequestBundle(StreamDataRequest request)
        {
            // Detaching and reattaching restarts the stream so that rows already sent arrive
            // again. If Requests is empty at this point, the stream stays detached.
            Plaza2.Detach(this);
            if(Requests.Count > 0) Plaza2.Attach(this);
            return new RequestBundle(request);
        }

        protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
        {
            fIsinId = -1;
            fIsLimited = -1;
            fHiLimit = -1;
            fLoLimit = -1;
            fLastClQuote = -1;

            if(schemeDesc != null)
            {
                foreach(ru.micexrts.cgate.MessageDesc md in schemeDesc.Messages)
                {
                    if(md.Name != msgName) return false;

                    for(int i = 0; i < md.Fields.Length; i++)
                        switch(md.Fields[i].Name)
                        {
                            case fnIsinId: fIsinId = i; break;
                            case fnIsLimited: fIsLimited = i; break;
                            case fnHiLimit: fHiLimit = i; break;
                            case fnLoLimit: fLoLimit = i; break;
                            case fnLastClQuote: fLastClQuote = i; break;
                        }
                }
            }

            return (fIsinId != -1) && (fIsLimited != -1) &&
                   (fHiLimit != -1) && (fLoLimit != -1) && (fLastClQuote != -1);
        }

        protected override void OnStreamData(StreamDataMessage msg)
        {          

            RequestBundle b;
            if(Requests.TryGetValue(msg.Fields[fIsinId].asInt(), out b))
            {
                // Every request held by this provider must be an AuxInfoRequest; any other type
                // throws InvalidCastException here.
                AuxInfoRequest r = (AuxInfoRequest)b.Request;

                // Лимиты могут отсутствовать -- при этом fIsLimited == 0, а не равен 1.
                // Лимиты при этом выставляем в нули:
                int hLimit, lLimit;

                if(msg.Fields[fIsLimited].asInt() != 0)
                {
                    // Example: last_cl_quote 100, limit_up 5 and limit_down 3 give prices 105 and
                    // 97. Each is then converted by the security's GetTicks.
                    double lastClQuote = msg.Fields[fLastClQuote].asDouble();
                    hLimit = r.Security.GetTicks(lastClQuote + msg.Fields[fHiLimit].asDouble());
                    lLimit = r.Security.GetTicks(lastClQuote - msg.Fields[fLoLimit].asDouble());
                }
                else hLimit = lLimit = 0;

                // The limits are stored on the request and also sent in the AuxInfo built below,
                // which also carries the request's AskTotal and BidTotal.
                r.HiLimit = hLimit;
                r.LoLimit = lLimit;

                AuxInfo info = new AuxInfo(r.SrcRequest,
                    DateTime.UtcNow, DateTime.MinValue, 0,
                    r.AskTotal, r.BidTotal, 0, hLimit, lLimit);

                r.SrcRequest.PutData(info);
            }
        }
    }
}
