using TaldaNix.Data.Fixed;
using TXml;

namespace qsc.Transaq {
	/// <summary>
	/// Securities list grabber
	/// </summary>
	sealed class Securities : TnChannel {
		/// <summary>
		/// Lifetime of the list, in seconds: a day
		/// </summary>
		private const int listTtl = 24 * 60 * 60;

		private readonly SecuritiesRequest request;

		public Securities(ConnectorCore core, SecuritiesRequest request) : base(core) {
			this.request = request;
		}

		/// <summary>
		/// Requests the list; it arrives through the messenger and ends with SecuritiesDone
		/// </summary>
		protected override void RequestData() {
			Core.Messenger.SecurityHandler += SecurityHandler;
			Core.Messenger.SecuritiesDone += SecuritiesDone;
			request.SetDataTtl(listTtl);
			Core.Commander.GetSecurities();
		}

		protected override void OnFinished() {
			Core.Messenger.SecurityHandler -= SecurityHandler;
			Core.Messenger.SecuritiesDone -= SecuritiesDone;
		}

		private void SecurityHandler(TXmlSecurity s) {
			if (request.IsCanceled) return;
			// Bit 0 of Id carries the usecredit flag, which Trader reads.
			request.PutInfo(new SecurityInfo(Core.GetBoardName(s.Board), s.ShortName, s.SecCode, s.Board,
				s.OpMask.UseCredit ? 1 : 0, s.MinStep));
		}

		private void SecuritiesDone() {
			Done.Set();
		}
	}
}
