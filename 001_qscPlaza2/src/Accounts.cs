/*
 * Loads the account list for an AccountsRequest from the FORTS_FUTINFO_REPL stream. OnOpen finds
 * where the client code and name fields sit in the stream scheme, and OnStreamData turns each row
 * into an Account handed to the request. Rows can be read correctly only after OnOpen has returned
 * true.
 */
using System;
using TaldaNix.Data.Fixed;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
    internal sealed class Accounts : TnChannel
    {
        private const string msgName = "investr";
        private const string fnClientCode = "client_code";
        private const string fnName = "name";


        // Для блокировки порции запросов:
        private static readonly object lockObject = new Object();
        /// <summary>
        /// One lock shared by every Accounts instance and given to the base class through
        /// LockObject.
        /// </summary>
        protected override object LockObject { get { return lockObject; } }


        private readonly AccountsRequest request;

        /// <summary>
        /// Field positions within a message, where -1 means not found. OnStreamData indexes with
        /// them without a check.
        /// </summary>
        private int fClientCode;
        private int fName;


        public Accounts(Plaza2 plaza2, AccountsRequest request)
            : base(plaza2, "Accounts", "FORTS_FUTINFO_REPL") { this.request = request; }

        protected override bool OnOpen(ru.micexrts.cgate.SchemeDesc schemeDesc)
        {
            Done.Set();
            request.Initialize(0); // Для запросов из других каналов

            fClientCode = -1;
            fName = -1;


            if(schemeDesc != null)
            {
                foreach(ru.micexrts.cgate.MessageDesc md in schemeDesc.Messages)
                {
                    // Any message in the scheme other than investr rejects the whole stream.
                    if(md.Name != msgName) return false;

                    for(int i = 0; i < md.Fields.Length; i++)
                        switch(md.Fields[i].Name)
                        {
                            case fnClientCode: fClientCode = i; break;
                            case fnName: fName = i; break;
                        }
                }
            }

            // A null scheme also fails here, since both positions stay -1.
            return (fClientCode != -1) && (fName != -1);
        }

        protected override void OnStreamData(StreamDataMessage msg)
        {
            request.PutAccount(new TaldaNix.Account(
                msg.Fields[fClientCode].asString(),
                msg.Fields[fName].asString()));
        }
    }
}
