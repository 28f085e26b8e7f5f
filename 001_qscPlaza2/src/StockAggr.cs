/*
 * Builds an order book for one futures security from aggregated order-book replication. Each
 * record ties a replication id to a price level. replIds maps each id to the price currently
 * stored in rawQuotes, so updates and deletions can find and remove the old level. Changes only
 * set quotesUpdated; on each transaction commit the book is turned into quotes and a spread and
 * handed to StockHandler. A new replication life number or a reopen clears all of this state.
 */
using System.Collections.Generic;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Shared;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
  /// <summary>
  /// Стакан на основе агрегированной истории стаканов.
  /// </summary>
  sealed class StockAggr : P2Stream, IStockProvider
  {
    #region variables, init

    // идентификатор инструмента
    Security s = Security.Empty;

    // Реплеймент
    const string msgName = "orders_aggr";
    const string fnReplId = "replID";
    const string fnReplAct = "replAct";
    const string fnIsinId = "isin_id";
    const string fnPrice = "price";
    const string fnVolume = "volume";
    const string fnDir = "dir";
    int fReplId;
    int fReplAct;
    int fIsinId;
    int fPrice;
    int fVolume;
    int fDir;
    /// <summary>
    /// Maps replId to the price in ticks that rawQuotes currently holds for that record.
    /// </summary>
    Dictionary<long, int> replIds;

    // Общие данные
    RawQuotes rawQuotes;
    bool quotesUpdated; // признак, что котировки были обновлены

    #endregion

    #region events

    public event StockHandler StockHandler;

    #endregion

    #region public

    public void Subscribe(Security s)
    {
      if (this.s.Entry != s.Entry)
      {
        Stop();
        this.s = s;
      }

      // Unlike MxAuxInfo, this stream is not opened in online mode.
      Start("Stock", "FORTS_FUTAGGR50_REPL", false);
    }

    public void Unsubscribe()
    {
      Stop();
    }

    #endregion

    #region P2Spot

    protected override void OnReplLifeNum()
    {
      replIds = new Dictionary<long,int>();
      rawQuotes = new RawQuotes();
      quotesUpdated = false;
    }

    protected override bool OnOpen(SchemeDesc schemeDesc)
    {
      // Each open starts with an empty book and id map.
      OnReplLifeNum();

      fReplId = -1;
      fReplAct = -1;
      fIsinId = -1;
      fPrice = -1;
      fVolume = -1;
      fDir = -1;

      if (schemeDesc != null)
      {
        foreach (var msg in schemeDesc.Messages)
          if (msg.Name == msgName)
          {
            for (int i = 0; i < msg.Fields.Length; ++i)
            {
              switch (msg.Fields[i].Name)
              {
                case fnReplId: fReplId = i; break;
                case fnReplAct: fReplAct = i; break;
                case fnIsinId: fIsinId = i; break;
                case fnPrice: fPrice = i; break;
                case fnVolume: fVolume = i; break;
                case fnDir: fDir = i; break;
              }
            }
          }
          else
            return false;
      }

      return
        fReplId != -1 &&
        fReplAct != -1 &&
        fIsinId != -1 &&
        fPrice != -1 &&
        fVolume != -1 &&
        fDir != -1;
    }

    /// <summary>
    /// Gives a signed volume: dir 1 makes it negative and dir 2 positive, so dir 1 with volume 7
    /// gives -7. Any other dir is reported and returns 0, which OnStreamData treats as a removal.
    /// </summary>
    int GetVolume(StreamDataMessage msg)
    {
      switch (msg.Fields[fDir].asSByte())
      {
        case 1: return -msg.Fields[fVolume].asInt();
        case 2: return msg.Fields[fVolume].asInt();
        default:
          OnError("Неверный тип котировки");
          return 0;
      }
    }

    protected override void OnStreamData(StreamDataMessage msg)
    {
      long replId = msg.Fields[fReplId].asLong();
      int isinId = msg.Fields[fIsinId].asInt();

      int innerPrice;
      // A known id means the record changes a level that is already in the book.
      if (replIds.TryGetValue(replId, out innerPrice))
      {
        // If the record is still for this security and replAct is 0, the level is refreshed or
        // moved; otherwise the level is dropped.
        if (isinId == s.Id &&
          msg.Fields[fReplAct].asLong() == 0)
        {
          int price = s.GetTicks(msg.Fields[fPrice].asDouble());
          int volume = GetVolume(msg);

          if (price != 0 && volume != 0)
          {
            // A moved level is handled here. For example, id 5 going from 1000 to 1005 ticks
            // removes level 1000 and sets level 1005.
            if (price != innerPrice)
            {
              replIds[replId] = price;
              rawQuotes.Remove(innerPrice);
            }

            rawQuotes[price] = volume;
          }
          else
          {
            // A zero price or zero volume removes the level and forgets the id.
            replIds.Remove(replId);
            rawQuotes.Remove(innerPrice);
          }
        }
        else
        {
          replIds.Remove(replId);
          rawQuotes.Remove(innerPrice);
        }

        quotesUpdated = true;
      }
      else if (isinId == s.Id &&
        msg.Fields[fReplAct].asLong() == 0)
      {
        // An unknown id is added only if it is for this security, has replAct 0, and has a
        // non-zero price and volume.
        int price = s.GetTicks(msg.Fields[fPrice].asDouble());
        int volume = GetVolume(msg);

        if (price != 0 && volume != 0)
        {
          replIds.Add(replId, price);
          rawQuotes[price] = volume;
          quotesUpdated = true;
        }
      }
    }

    /// <summary>
    /// Publishes at most once per transaction rather than once per record. A book is passed on only
    /// if both ask and bid are positive; otherwise an error is raised instead.
    /// </summary>
    protected override void OnTnCommit()
    {
      if (quotesUpdated && StockHandler != null)
      {
        quotesUpdated = false;

        Quote[] aq;
        Spread s;
        rawQuotes.GetQuotes(out aq, out s);

        if (s.Ask > 0 && s.Bid > 0)
          StockHandler(aq, s);
        else
          OnError("Неполный спред");
      }
    }

    #endregion
  }
}
