/*
 * Base for one-shot snapshot loads. GetData starts the stream, waits for OnOnline or an error,
 * stops the stream, and returns either the List filled by the subclass or an error string.
 */
using System.Collections.Generic;
using System.Threading;

namespace qsc.Plaza2
{
  internal abstract class TnChannel<T> : P2Stream
  {
    const int WaitForOpen = 5000;
    const int WaitForDone = 25000;

    protected List<T> List { get; private set; }

    string error;

    protected readonly EventWaitHandle Done = new EventWaitHandle(false,
      EventResetMode.AutoReset);

    protected override void OnOnline() { Done.Set(); }

    protected object GetData(string appName, string p2repl)
    {
      List = new List<T>();
      error = null;

      Error += text =>
      {
        error = text;
        Done.Set();
      };

      Start(appName, p2repl, false);

      // Waits up to 5 s for the first signal. If that signal was not an error, it waits up to 25 s
      // more for a second signal.
      if (!Done.WaitOne(WaitForOpen))
        error = "Истекло время ожидания подключения";
      else if (error == null && !Done.WaitOne(WaitForDone))
        error = "Истекло время ожидания данных";

      Stop();

      // The type of the result tells the outcome: a List<T> on success, a string on failure. Both
      // fields are cleared before returning.
      object ret = error == null ? (object)List : (object)error;
      List = null;
      error = null;
      return ret;
    }
  }
}
