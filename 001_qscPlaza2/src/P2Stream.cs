/*
 * Specializes the channel for a replication stream read through a single listener. Start builds
 * the listener settings from the stream name and the scheme file at Plaza2.SchemeFilePath. The
 * worker thread then runs ConnectionProcessLoop, a state machine that opens, pumps and reopens the
 * connection and the listener until Stop. Subclasses override the virtual On* hooks, which are
 * reached through MessageHandler.
 */
using System;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
  internal abstract partial class P2Stream : P2Channel
  {
    #region variables

    const uint msgProcessTimeout = 100;

    string lsnCreateSettings;
    string lsnOpenSettings;
    bool isSchemeOk;

    #endregion

    #region common

    protected void Start(string scheme, string p2repl, bool onlineMode)
    {
      if (!this.IsStarted)
      {
        lsnCreateSettings = "p2repl://" +
          p2repl + ";scheme=|FILE|" +
          Plaza2.SchemeFilePath + "|" + scheme;

        this.lsnOpenSettings = onlineMode ? "mode=online" : null;
        base.Start(scheme);
      }
    }

    protected sealed override void ConnectionProcessLoop(Connection conn)
    {
      var lsn = CreateListener(conn, lsnCreateSettings, MessageHandler);

      if (lsn != null)
      {
        // The outer loop restarts the state machine after an exception, so one failure does not
        // end the thread.
        while (IsStarted)
        {
          try
          {
            while (IsWorking())
            {
              State connState = conn.State;
              // A closed connection is opened, an errored one is closed and retried after a pause,
              // and an opening or active one has its queue processed.
              switch (connState)
              {
                case State.Closed:
                  conn.Open();
                  break;
                case State.Error:
                  conn.Close();
                  DelayNextIteration();
                  break;
                case State.Opening:
                  ProcessMessages(conn, msgProcessTimeout);
                  break;
                case State.Active:
                  ProcessMessages(conn, msgProcessTimeout);
                  // The listener is opened only when the connection is active. After a listener
                  // error it is closed and then reopened on a later pass.
                  switch (lsn.State)
                  {
                    case State.Closed:
                      lsn.Open(lsnOpenSettings);
                      break;
                    case State.Error:
                      lsn.Close();
                      DelayNextIteration();
                      break;
                  }
                  break;
                default:
                  OnError("Неизвестный статус соединения: " + connState);
                  DelayNextIteration();
                  break;
              }
            }
          }
          catch (Exception e)
          {
            OnException("Ошибка соединения", e);
            DelayNextIteration();
          }
        }

        KillListener(lsn);
      }
    }

    /// <summary>
    /// By default every scheme is refused, so a stream opens only in subclasses that override this.
    /// </summary>
    protected virtual bool OnOpen(SchemeDesc schemeDesc) { return false; }
    protected virtual void OnTnCommit() { }
    protected virtual void OnStreamData(StreamDataMessage msg) { }
    protected virtual void OnOnline() { }
    protected virtual void OnReplLifeNum() { }
    protected virtual void OnMsgData(DataMessage msg) { }
    protected virtual void OnReplyTimeout(P2MQTimeOutMessage msg) { }

    #endregion
  }
}
