using System.Linq;

using TaldaNix.Shared;

namespace qsc.Transaq {
	/// <summary>
	/// Password changer
	/// </summary>
	sealed class ChgPassword : TnChannel {
		/// <summary>
		/// Current password
		/// </summary>
		private string oldPassword;

		/// <summary>
		/// New password
		/// </summary>
		private string newPassword;

		/// <summary>
		/// Initializes a new instance of ChgPassword class with specified parameters
		/// </summary>
		/// <param name="core">Internal connector</param>
		/// <param name="oldPassword">Current password</param>
		/// <param name="newPassword">New password</param>
		public ChgPassword(ConnectorCore core, string oldPassword, string newPassword)
			: base(core) {
			this.oldPassword = oldPassword;
			this.newPassword = newPassword;
		}

		/// <summary>
		/// Requests data from TRANSAQ
		/// </summary>
		protected override void RequestData() {
			Core.Commander.ChangePassword(oldPassword, newPassword);
			// Settings take the new password only if the server call returned without throwing, so
			// later connections use it.
			Core.Settings.Password = newPassword;
			// The change is synchronous, so completion is signalled at once.
			Done.Set();
		}
	}
}
