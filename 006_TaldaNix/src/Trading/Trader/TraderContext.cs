/*
 * Takes the security and account from a window's settings when constructed and builds one status
 * request. Its prefix names the window, the security and the account, and PutStatus posts text
 * under that prefix.
 */
using TaldaNix.Connector;
using TaldaNix.Context;
using TaldaNix.Data.Requests;

namespace TaldaNix.Trading.Trader
{
    internal sealed class TraderContext : ITraderContext
    {
        public Security Security { get; private set; }

        public Account Account { get; private set; }

        public readonly StatusRequest Status;

        public TraderContext(WindowContext wc)
        {
            Security = wc.Settings.Security;
            Account = wc.Settings.Account;
            var n = Account.ToString();
            // An account whose first element is blank appears as {empty} in the prefix.
            if (string.IsNullOrWhiteSpace(n)) n = "{empty}";
            Status = new StatusRequest(wc.IdText + Security.ToString(" c/t") + " " + n + ": ");
        }

        public void PutStatus(Data.StatusType type, string text)
        {
            Status.PutData(new Data.StatusInfo(Status, type, text));
        }
    }
}
