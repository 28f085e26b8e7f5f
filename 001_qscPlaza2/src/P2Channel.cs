/*
 * Base for CGate channels that each run on their own background thread. Start launches a thread
 * that gets router settings from Plaza2, creates a Connection, hands it to the subclass's
 * ConnectionProcessLoop, and then closes, disposes and releases it. Stop clears pThread, signals
 * the stop event and joins, so loops that poll IsWorking or ProcessMessages exit. CGate failures
 * are turned into text and raised through the Error event instead of being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using ru.micexrts.cgate;
using ru.micexrts.cgate.message;
using TaldaNix.Connector;

namespace qsc.Plaza2
{
  internal abstract class P2Channel
  {
    #region variables

    const int loopPauseDuration = 500;

    /// <summary>
    /// Non-null exactly while the channel runs. Stop clears it first, and that is how the worker
    /// loops learn to exit.
    /// </summary>
    Thread pThread;
    AutoResetEvent stop;
    /// <summary>
    /// Pause in ms that the next IsWorking call applies; DelayNextIteration sets it after errors,
    /// and IsWorking resets it to zero.
    /// </summary>
    int nextIterationDelay;

    protected abstract void ConnectionProcessLoop(Connection conn);

    #endregion

    #region status

    protected bool IsStarted { get { return pThread != null; } }

    public event StatusUpdateHandler Connected;
    public event StatusUpdateHandler Disconnected;
    public event StatusUpdateHandler Error;

    #endregion

    #region public

    protected void Start(string appName)
    {
      // Start does nothing if the channel is already running. If Plaza2 holds a global error, that
      // error is raised and no thread is created.
      if (pThread == null)
      {
        if (Plaza2.Error != null)
        {
          OnError(Plaza2.Error);
          return;
        }

        stop = new AutoResetEvent(false);
        pThread = new Thread(ProcessLoop);
        pThread.IsBackground = true;
        // The thread name is the app name, which ProcessLoop passes to Plaza2.InitRouter.
        pThread.Name = appName;
        pThread.Start();
      }
    }

    public void Stop()
    {
      if (pThread != null)
      {
        var t = pThread;
        // pThread is cleared before the event is signaled, so IsWorking returns false once its
        // wait is cut short.
        pThread = null;

        stop.Set();
        // Join waits until ProcessLoop has closed the connection and released the router; only
        // then is the event disposed.
        t.Join();
        stop.Dispose();
        stop = null;
      }
    }

    #endregion

    #region common

    void ProcessLoop()
    {
      string routerSettings = null;
      Connection conn = null;

      try
      {
        // If router setup or connection creation throws, the error is reported and the loop is
        // skipped.
        routerSettings = Plaza2.InitRouter(this, Thread.CurrentThread.Name);
        conn = new Connection(routerSettings);
      }
      catch (Exception e)
      {
        OnException("Ошибка инициализации соединения", e);
      }

      if (conn != null)
      {
        ConnectionProcessLoop(conn);

        try
        {
          if (conn.State != State.Closed)
            conn.Close();
        }
        catch (Exception e)
        {
          OnException("Ошибка закрытия соедиения", e);
        }

        try { conn.Dispose(); }
        catch (Exception e)
        {
          OnException("Ошибка ликвидации соедиения", e);
        }
      }

      // Release runs only when InitRouter succeeded, so each successful init is paired with one
      // release.
      if (routerSettings != null)
        Plaza2.Release(this);
    }

    protected bool IsWorking()
    {
      if (nextIterationDelay != 0)
      {
        // Waits for the pending delay, but wakes early when Stop sets the event.
        stop.WaitOne(nextIterationDelay);
        nextIterationDelay = 0;
      }

      return pThread != null;
    }

    /// <summary>
    /// When no error delay is pending, it pauses for auxDelay ms instead. For example,
    /// IsWorking(1000) waits up to 1000 ms, or 500 ms if an error was just flagged.
    /// </summary>
    protected bool IsWorking(int auxDelay)
    {
      if (nextIterationDelay != 0)
      {
        stop.WaitOne(nextIterationDelay);
        nextIterationDelay = 0;
      }
      else
        stop.WaitOne(auxDelay);

      return pThread != null;
    }

    protected void DelayNextIteration()
    {
      nextIterationDelay = loopPauseDuration;
    }

    /// <summary>
    /// Drains the queue while Process returns Ok. On TimeOut it returns quietly; any other code is
    /// reported and delays the next iteration by 500 ms.
    /// </summary>
    protected void ProcessMessages(Connection conn, uint timeout)
    {
      while (pThread != null)
      {
        ErrorCode ret = conn.Process(timeout);
        if (ret == ErrorCode.Ok)
          continue;
        else if (ret != ErrorCode.TimeOut)
        {
          OnError("Ошибка обработки очереди: " + ret);
          DelayNextIteration();
        }

        break;
      }
    }

    #endregion

    #region Listener

    protected Listener CreateListener(
      Connection conn,
      string settings,
      Listener.MessageHandler handler)
    {
      Listener ret = null;

      try
      {
        ret = new Listener(conn, settings);
        ret.Handler = handler.Invoke;

        return ret;
      }
      catch (Exception e)
      {
        OnException("Ошибка инициализации слушателя", e);
      }

      // This is reached only if the listener was built but assigning the handler threw; that
      // listener is then closed and disposed.
      if (ret != null)
        KillListener(ret);

      return null;
    }

    protected void KillListener(Listener listener)
    {
      try
      {
        if (listener.State != State.Closed)
          listener.Close();
      }
      catch (Exception e)
      {
        OnException("Ошибка закрытия слушателя", e);
      }

      try { listener.Dispose(); }
      catch (Exception e)
      {
        OnException("Ошибка ликвидации слушателя", e);
      }
    }

    #endregion

    #region Publisher

    protected Publisher CreatePublisher(
      Connection conn,
      string settings)
    {
      try
      {
        return new Publisher(conn, settings);
      }
      catch (Exception e)
      {
        OnException("Ошибка инициализации публикатора", e);
      }

      return null;
    }

    protected void KillPublisher(Publisher publisher)
    {
      try
      {
        if (publisher.State != State.Closed)
          publisher.Close();
      }
      catch (Exception e)
      {
        OnException("Ошибка закрытия публикатора", e);
      }

      try { publisher.Dispose(); }
      catch (Exception e)
      {
        OnException("Ошибка ликвидации публикатора", e);
      }
    }

    #endregion

    #region event handling

    protected void OnException(string text, Exception e)
    {
      var ce = e as CGateException;
      // CGate exceptions add their error code, giving text of the form "text: message, code".
      OnError(text + ": " + (ce == null ? e.Message : ce.Message + ", " + ce.ErrCode));
    }

    protected void OnConnected(string text)
    {
      if (Connected != null)
        Connected(text);
    }

    protected void OnDisconnected(string text)
    {
      if (Disconnected != null)
        Disconnected(text);
    }

    protected void OnError(string text)
    {
      if (Error != null)
        Error(text);
    }

    #endregion
  }
}
