/*
 * Exposes index data as a connector that supplies only deals, through an IdxProvider named after
 * the connector, plus a security list built by IdxSecurities. Stock, auxiliary info, trading and
 * accounts are always null, and it reports itself as connected.
 */
using System;
using TaldaNix;
using TaldaNix.Connector;

namespace qsc.Plaza2.Indices
{
  /// <summary>
  /// Коннектор индексов
  /// </summary>
  public sealed class IndicesConnector : IConnector
  {
    public string Name { get { return "Plaza2-Indices"; } }

    public int SecListTtl { get { return 3600; } }

    public IStockProvider StockProvider { get { return null; } }

    public IDealsProvider DealsProvider { get; private set; }

    public IAuxInfoProvider AuxInfoProvider { get { return null; } }

    public ITrader Trader { get { return null; } }

    public IndicesConnector()
    {
      DealsProvider = new IdxProvider(Name);
    }

    public object GetAccounts(Security s) { return null; }

    public object GetSecurities() { return new IdxSecurities().GetSecurities(); }

    public bool IsConnected { get { return true; } }

    /// <summary>
    /// Handlers are accepted and dropped, so subscribers are never called.
    /// </summary>
    public event Action Connected { add { } remove { } }

    /// <summary>
    /// No history is loaded; the request is finished at once with a null result.
    /// </summary>
    public void LoadHistory(DealHistoryRequest r) { r.Finish(null); }
  }
}
