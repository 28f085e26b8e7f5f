/*
 * Pairs a shared memory view with a named mutex that must already exist. TryLock waits on that
 * mutex with a timeout, and Dispose releases both the mutex and the view.
 */
using System.Threading;

namespace qsc.Quik
{
	internal class LckMemory : ShMemory
	{
		public readonly Mutex Mutex;

		public LckMemory(string mutexName, string memName, bool allowWrite = false )
			: base(memName, allowWrite)
		{
			Mutex = Mutex.OpenExisting(mutexName);
		}

		public bool TryLock(int waitTimeout)
		{
			return Mutex.WaitOne(waitTimeout);
		}

		public void Unlock()
		{
			Mutex.ReleaseMutex();
		}

		public override void Dispose()
		{
			Mutex.Dispose();
			base.Dispose();
		}
	}
}
