using System;
using System.Collections.ObjectModel;
using System.Linq;

using TaldaNix.Data.Fixed;

using TXml;

namespace qsc.Transaq {
	/// <summary>
	/// Accounts grabber
	/// </summary>
	sealed class Accounts : TnChannel {
		/// <summary>
		/// Accounts request to wait for
		/// </summary>
		private readonly AccountsRequest request;

		/// <summary>
		/// Initializes a new instance of Accounts class with specified parameters
		/// </summary>
		/// <param name="core">Internal connector</param>
		/// <param name="request">Accounts request to wait for</param>
		public Accounts(ConnectorCore core, AccountsRequest request) : base(core) {
			this.request = request;
		}

		/// <summary>
		/// Requests data from TRANSAQ
		/// </summary>
		protected override void RequestData() {
			ReadOnlyCollection<TXmlClient> cl = Core.GetClients();
			// The request learns the total count before any account is put.
			request.Initialize(cl.Count);
			foreach (TXmlClient c in cl) {
				// Cancellation stops the loop early; accounts already put stay delivered.
				if (request.IsCanceled) break;
				request.PutAccount(new TaldaNix.Account(c.Id, c.Type));
			}
			// All data is gathered synchronously, so completion is signalled at once.
			Done.Set();
		}
	}
}
