using System.Threading;

using TaldaNix.Shared;

namespace qsc.Plaza2
{
	/// <summary>
	/// Base for one-shot channels. ProcessRequest attaches the channel, waits for open and then for
	/// completion, detaches, and returns the error text, or null on success.
	/// </summary>
	internal abstract class TnChannel : P2Listener, IConnectionConsumer
	{
		private const int

			waitForOpen = 5000,     // ms
			waitForDone = 60000;	// ms

		protected readonly Plaza2 Plaza2;
		protected readonly AutoResetEvent Done = new AutoResetEvent(false);

		private readonly string
			appName, p2repl;

		private string error;

		// Set with the second signal: when open and online come close together the two Sets of Done
		// make one, and the wait for data must not start.
		private volatile bool online;

		protected abstract object LockObject { get; }
		
		protected TnChannel(Plaza2 plaza2, string appName, string p2repl)
		{
			this.Plaza2 = plaza2;
			this.appName = appName;
			this.p2repl = p2repl;
		}


		#region IConnectionConsumer

		void IConnectionConsumer.OnConnected()
		{
			// The stream is opened only once the connection is up, and it is stopped on
			// disconnect.
			Start(Plaza2, appName, p2repl, false);
		}

		void IConnectionConsumer.OnDisconnected(bool cleanup)
		{
			Stop();
		}

		void IConnectionConsumer.OnError(string text)
		{
			OnError(text);
		}

		#endregion IConnectionConsumer


		#region Overrides

		protected override void OnConnected(string text) { }

		protected override void OnDisconnected(string text)
		{
			// A disconnect or an error stores the text and signals Done, so ProcessRequest stops
			// waiting at once.
			error = text;
			Done.Set();
		}

		protected override void OnError(string text)
		{
			error = text;
			Done.Set();
		}

		protected override void OnOnline()
		{
			online = true;
			Done.Set();
		}

		#endregion Overrides

		public string ProcessRequest()
		{
			error = null;	// На случай, если этот список переиспользуется
			online = false;

			string ret;

			// The lock is static per subclass, so only one request of each kind runs at a time.
			lock(LockObject)
			{
				Plaza2.Attach(this);
				// The first signal comes from OnOpen in the subclasses. The second waits up to 60
				// s for OnOnline, which is skipped if the open already failed.
				if(!Done.WaitOne(waitForOpen)) error = "Истекло время ожидания подключения";
				else if(error == null && !online && !Done.WaitOne(waitForDone)) error = "Истекло время ожидания данных";
				ret = error;
				// Cleared before leaving, so a late callback on this object does not leak an old
				// error.
				error = null;
				Plaza2.Detach(this);
			}

			return ret;
		}
	}
}
