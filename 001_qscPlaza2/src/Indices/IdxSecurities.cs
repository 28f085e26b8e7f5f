/*
 * Adds the indices from RTS_INDEX_REPL to a securities request. OnOpen locates the name, moment
 * and value fields in the rts_index scheme. OnStreamData turns each row into a SecurityInfo tagged
 * with AuxCode, whose text shows the index moment and value. The connector runs it after the FORTS
 * list succeeds, sharing that list's request.
 */
using System;
using TaldaNix.Data.Fixed;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2.Indices
{
    internal sealed class IdxSecurities : TnChannel
    {
        /// <summary>
        /// The connector sends securities carrying this aux code to the index provider, and only
        /// for deals.
        /// </summary>
        public const string AuxCode = "#IDX";
        private const string msgName = "rts_index";
        private const string fnName = "name";
        private const string fnMoment = "moment";
        private const string fnValue = "value";


        // Для блокировки порции запросов:
        private static readonly object lockObject = new Object();
        protected override object LockObject { get { return lockObject; } }


        private readonly SecuritiesRequest request;

        private int fName;
        private int fMoment;
        private int fValue;


        public IdxSecurities(Plaza2 plaza2, SecuritiesRequest request)
            : base(plaza2, "IdxList", "RTS_INDEX_REPL") { this.request = request; }

        protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
        {
            Done.Set();
            fName = -1;
            fMoment = -1;
            fValue = -1;

            if(schemeDesc != null)
            {
                foreach(ru.micexrts.cgate.MessageDesc md in schemeDesc.Messages)
                {
                    // Any other message name fails the open; a null scheme fails as well, because
                    // every position stays -1.
                    if(md.Name != msgName) return false;

                    for(int i = 0; i < md.Fields.Length; i++)
                        switch(md.Fields[i].Name)
                        {
                            case fnName: fName = i; break;
                            case fnMoment: fMoment = i; break;
                            case fnValue: fValue = i; break;
                        }
                }
            }

            return (fName != -1) && (fMoment != -1) && (fValue != -1);
        }

        protected override void OnStreamData(StreamDataMessage msg)
        {
            // The name is trimmed before use. The second text is the moment formatted as day,
            // abbreviated month and time, then "   =   ", then the value as a double.
            request.PutInfo(new SecurityInfo(
                "Индексы",
                msg.Fields[fMoment].asDateTime().ToString("dd MMM HH:mm:ss") +
                "   =   " + msg.Fields[fValue].asDouble(),
                msg.Fields[fName].asString().Trim(),
                AuxCode,
                0, 0.01));
        }
    }
}
