/*
 * Abstract accounts request bound to one security; subclasses receive the accounts one by one
 * through PutAccount.
 */
namespace TaldaNix.Data.Fixed {
	public abstract class AccountsRequest : FixedDataRequest {
		public readonly Security Security;
		public abstract void PutAccount(Account account);

		protected AccountsRequest(Security security) : base(FixedDataType.Accounts) {
			this.Security = security;
		}
	}
}
