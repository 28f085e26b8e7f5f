/*
 * Lock-protected shared memory for agent commands, paired with the request and reply events.
 * Dispose closes the events before the base memory.
 */
namespace qsc.Quik
{
  internal sealed class CmdChannel : LckMemory
  {

    public readonly string MutexName;
    public readonly DlgEvents DlgEvents;

    public CmdChannel(
      string mutexName, string memName, string rqstEventName, string rplyEventName) :
      base(mutexName, memName, true)
    {
      MutexName = mutexName;
      DlgEvents = new DlgEvents(rqstEventName, rplyEventName);
    }

    public override void Dispose()
    {
      DlgEvents.Dispose();
      base.Dispose();
    }
  }

}
