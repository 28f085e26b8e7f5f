/*
 * Streams the total bid and offer depth for one security from the MICEX common replication stream,
 * and raises AuxInfoHandler when either total changes. Subscribe picks the security and starts the
 * stream. The base stream calls OnOpen to find the field indexes in the scheme, then calls
 * OnStreamData for each record, which filters by ticker and board.
 */
using System;
using TaldaNix;
using TaldaNix.Connector;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2.Micex
{
  /// <summary>
  /// Суммарные объёмы заявок на покупку/продажу по инструменту.
  /// </summary>
  sealed class MxAuxInfo : P2Stream, IAuxInfoProvider
  {
    #region variables, init

    Security s = Security.Empty;

    // Реплеймент
    const string msgName = "COMMON";
    const string fnSecBoard = "SECBOARD";
    const string fnSecCode = "SECCODE";
    const string fnBidDepthT = "BIDDEPTHT";
    const string fnOfferDepthT = "OFFERDEPTHT";
    int fSecBoard;
    int fSecCode;
    int fBidDepthT;
    int fOfferDepthT;

    // последние переданные суммы
    int lastAskSum = 0;
    int lastBidSum = 0;

    #endregion

    #region events

    public event AuxInfoHandler AuxInfoHandler;

    #endregion

    #region public

    public void Subscribe(Security s)
    {
      // A different security stops the running stream first. For the same entry only Start is
      // called, and Start does nothing while the stream is already running.
      if (this.s.Entry != s.Entry)
      {
        Stop();
        this.s = s;
      }

      Start("MxAuxInfo", "MCXSPOT_MDCOMMON_REPL", true);
    }

    public void Unsubscribe()
    {
      Stop();
    }

    #endregion

    #region P2Spot

    protected override bool OnOpen(SchemeDesc schemeDesc)
    {
      fSecBoard = -1;
      fSecCode = -1;
      fBidDepthT = -1;
      fOfferDepthT = -1;

      if (schemeDesc != null)
      {
        // The scheme must contain only the COMMON message; any other message name makes OnOpen
        // fail at once. A null scheme leaves every index at -1, so OnOpen fails then too.
        foreach (var msg in schemeDesc.Messages)
          if (msg.Name == msgName)
          {
            for (int i = 0; i < msg.Fields.Length; ++i)
            {
              switch (msg.Fields[i].Name)
              {
                case fnSecBoard: fSecBoard = i; break;
                case fnSecCode: fSecCode = i; break;
                case fnBidDepthT: fBidDepthT = i; break;
                case fnOfferDepthT: fOfferDepthT = i; break;
              }
            }
          }
          else
            return false;
      }

      return
        fSecBoard != -1 &&
        fSecCode != -1 &&
        fBidDepthT != -1 &&
        fOfferDepthT != -1;
    }

    protected override void OnStreamData(StreamDataMessage msg)
    {
      // SECCODE is trimmed before it is compared with the ticker, but SECBOARD is compared as
      // received.
      if (msg.Fields[fSecCode].asString().Trim() == s.Ticker &&
        msg.Fields[fSecBoard].asString() == s.AuxCode &&
        AuxInfoHandler != null)
      {
        int newAskSum = msg.Fields[fOfferDepthT].asInt();
        int newBidSum = msg.Fields[fBidDepthT].asInt();

        // Only changes are reported. For example, totals of 500/300 followed by 500/300 raise
        // nothing, and a later 500/310 raises once.
        if (lastAskSum != newAskSum ||
            lastBidSum != newBidSum)
        {
          lastAskSum = newAskSum;
          lastBidSum = newBidSum;

          // Only the ask and bid totals carry data; the time is passed as DateTime.MinValue and
          // the other values as zero.
          AuxInfoHandler(new AuxInfo(
            DateTime.MinValue, 0,
            newAskSum,
            newBidSum,
            0, 0, 0));
        }
      }
    }

    #endregion
  }
}
