/*
 * Collects the trading accounts that fit a requested security. Each record read from shared memory
 * gives a firm id, an account id and a kind string, and the account is kept when the kind string
 * contains the security's aux code.
 */
using TaldaNix;
using TaldaNix.Data.Fixed;

namespace qsc.Quik
{

  internal sealed class Accounts : TnChannel
  {

    private readonly AccountsRequest request;
    private readonly string pattern;

    public Accounts(AgentManager amgr, AccountsRequest request)
      : base(amgr, REQUEST_ACCOUNTS, request)
    {
      this.request = request;
      // The code is wrapped in pipes so that only a whole list entry matches: aux code X matches
      // "|X|" but not "|XY|". An empty pattern makes IndexOf return 0, so every account is kept.
      if (string.IsNullOrWhiteSpace(request.Security.AuxCode))
        pattern = string.Empty;
      else
        pattern = "|" + request.Security.AuxCode + "|";
    }

    protected override void ReadData(ShMemory mem)
    {
      string firmId = mem.ReadString();
      string trdAccId = mem.ReadString();
      string trdAccKind = mem.ReadString();
      if (trdAccKind.IndexOf(pattern) >= 0)
        request.PutAccount(new Account(trdAccId, firmId));
    }
  }

}
