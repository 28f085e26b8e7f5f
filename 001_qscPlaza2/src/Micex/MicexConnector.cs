/*
 * Connects MICEX spot data to the host as a connector. The constructor builds one order-book
 * provider, one deals provider and one auxiliary-info provider that live as long as the connector.
 * Securities and history are fetched on demand by fresh MxSecurities and MxHistory objects.
 * Connection state and the Connected event are forwarded to the shared Plaza2 state.
 */
using System;
using System.Collections.Concurrent;
using ru.micexrts.cgate;
using TaldaNix;
using TaldaNix.Connector;

namespace qsc.Plaza2.Micex
{
  /// <summary>
  /// Стакан MICEX
  /// </summary>
  public sealed class MicexConnector : IConnector
  {
    public string Name { get { return "Plaza2-Micex"; } }

    public int SecListTtl { get { return 604800; } }

    public IStockProvider StockProvider { get; private set; }

    public IDealsProvider DealsProvider { get; private set; }

    public IAuxInfoProvider AuxInfoProvider { get; private set; }

    public ITrader Trader { get { return null; } }

    public MicexConnector()
    {
      StockProvider = new MxStock();
      DealsProvider = new MxDeals(Name);
      AuxInfoProvider = new MxAuxInfo();
    }

    public object GetAccounts(Security s) { return null; }

    public object GetSecurities() { return new MxSecurities().GetSecurities(); }

    public bool IsConnected { get { return Plaza2.IsConnected; } }

    public event Action Connected
    {
      add { Plaza2.Connected += value; }
      remove { Plaza2.Connected -= value; }
    }

    public void LoadHistory(DealHistoryRequest r)
    {
      var o = new MxHistory(Name, r).GetHistory();
      // Only a string result is passed on; any other result type becomes null through the as cast.
      r.Finish(o as string);
    }
  }
}
