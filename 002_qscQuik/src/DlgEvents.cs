/*
 * Opens two named events that must already exist. Signalling request asks the agent to act, and
 * reply is awaited for up to 25 s. RequestAndWaitReply does both as one SignalAndWait call.
 * OpenExisting throws when an event is missing.
 */
using System;
using System.Threading;

namespace qsc.Quik
{

  internal sealed class DlgEvents : IDisposable
  {

    private const int replyTimeout = 25000;

    private readonly EventWaitHandle request;
    private readonly EventWaitHandle reply;

    public DlgEvents(string rqstEventName, string rplyEventName)
    {
      request = EventWaitHandle.OpenExisting(rqstEventName);
      reply = EventWaitHandle.OpenExisting(rplyEventName);
    }

    public void ResetReply()
    {
      reply.Reset();
    }

    public bool WaitReply()
    {
      return reply.WaitOne(replyTimeout);
    }

    public void SetRequest()
    {
      request.Set();
    }

    public bool RequestAndWaitReply()
    {
      return WaitHandle.SignalAndWait(request, reply, replyTimeout, false);
    }

    public void Dispose()
    {
      request.Dispose();
      reply.Dispose();
    }
  }

}
