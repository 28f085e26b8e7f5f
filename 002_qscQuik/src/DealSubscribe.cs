/*
 * Subscribes to deals for one security through the agent. Subscribe records the given mutex name,
 * which WriteRequestData later sends with the ticker and aux code. It then retries the request on
 * a pool thread every 5 s until it succeeds or Unsubscribe clears isWorking. Unsubscribe signals
 * urgent to end the wait early and sends its own request, ignoring any errors.
 */
using System;
using System.Threading;
using TaldaNix.Data;

namespace qsc.Quik
{

  internal sealed class DealSubscribe : DataChannel
  {

    private const int threadTickInterval = 5000;
    private string mutexName;

    private readonly EventWaitHandle urgent;

    private bool isWorking;
    public readonly StreamDataRequest Request;

    public DealSubscribe(AgentManager amgr, StreamDataRequest request) :
      base(amgr)
    {
      Request = request;
      urgent = new EventWaitHandle(false, EventResetMode.AutoReset);
    }

    public sealed override void OnConnected()
    {
    }

    public sealed override void OnDisconnected(bool detached)
    {
    }

    protected override void WriteRequestData(ShMemory cmd)
    {
      cmd.Write(Request.Security.Ticker);
      cmd.Write(Request.Security.AuxCode);
      cmd.Write(mutexName);
    }

    public void Subscribe(string mutexName)
    {
      // The flag is set and the event reset before the work is queued, so a Set left over from an
      // earlier Unsubscribe cannot cut short the first retry wait.
      isWorking = true;
      urgent.Reset();
      this.mutexName = mutexName;
      ThreadPool.QueueUserWorkItem(Subscribe);
    }

    public void Unsubscribe()
    {
      isWorking = false;
      // Wakes a retry loop that is waiting, so it sees isWorking is false at once rather than
      // after up to 5 s.
      urgent.Set();
      Request.PutStatus(StatusType.Disconnected, "Подписка отменена");
      ThreadPool.QueueUserWorkItem(Unsubscribe);
    }

    private void Subscribe(object state)
    {
      while (isWorking) {
        try {
          SendRequest(REQUEST_SUBSCRIBEDEALS);
          Request.PutStatus(StatusType.Connected, "Подписка создана");
          break;
        } catch (Exception ex) {
          Request.PutStatus(StatusType.Error, ex.Message);
        }
        urgent.WaitOne(threadTickInterval);
      }
    }

    private void Unsubscribe(object state)
    {
      try {
        SendRequest(REQUEST_UNSUBSCRIBEDEALS);
      } catch {
      }
    }
  }

}
