/*
 * Streams extra market data for one security. The constructor calls Attach, and Dispose calls
 * Detach, so the object gets items only between those two calls. Loop start, loop stop and errors
 * become status updates on the request. The request adds the ticker and aux code after the base
 * data. Each ring item is decoded into an AuxInfo that carries the local UTC receive time.
 */
using System;
using TaldaNix.Data;

namespace qsc.Quik
{

  internal sealed class AuxInfoProvider : RingChannel, IDisposable
  {

    private readonly StreamDataRequest request;

    public AuxInfoProvider(AgentManager amgr, StreamDataRequest request) :
      base(amgr, REQUEST_LISTENAUXINFO, 64)
    {
      this.request = request;
      Attach();
    }

    public void Dispose()
    {
      Detach();
    }

    protected override void OnLoopStarting(string text)
    {
      request.PutStatus(StatusType.Connected, text);
    }

    protected override void OnLoopStopped(string text)
    {
      request.PutStatus(StatusType.Disconnected, text);
    }

    protected override void PutError(string text)
    {
      request.PutStatus(StatusType.Error, text);
    }

    protected override void WriteRequestData(ShMemory cm)
    {
      base.WriteRequestData(cm);
      cm.Write(request.Security.Ticker);
      cm.Write(request.Security.AuxCode);
    }

    protected override void ReadItem(ShMemory mem)
    {
      // Arguments are read in C#'s left-to-right order, so this order must match the record
      // layout. Seven Int32 give year, month, day, hour, minute, second and millisecond. Then come
      // a price converted to ticks, three Int32, and two more prices in ticks.
      AuxInfo ai = new AuxInfo(
        request,
        DateTime.UtcNow,
        new DateTime(
            mem.ReadInt32(),
            mem.ReadInt32(),
            mem.ReadInt32(),
            mem.ReadInt32(),
            mem.ReadInt32(),
            mem.ReadInt32(),
            mem.ReadInt32()),
        request.Security.GetTicks(mem.ReadDouble()),
        mem.ReadInt32(),
        mem.ReadInt32(),
        mem.ReadInt32(),
        request.Security.GetTicks(mem.ReadDouble()),
        request.Security.GetTicks(mem.ReadDouble()));
      request.PutData(ai);
    }
  }

}
