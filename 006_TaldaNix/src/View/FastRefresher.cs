using System;

namespace TaldaNix.View
{
	/// <summary>
	/// Coalesces redraw requests of one element onto the Fast refresher: any number of Enqueue
	/// calls before the next tick run the action once. The action calls Reset first, so a request
	/// made while it runs queues another run; an action run directly (not through the queue) also
	/// calls Reset, which cancels the queued run.
	/// </summary>
	internal sealed class FastRefresher
	{
		private readonly Action action;
		private readonly Action run;

		/// <summary>
		/// True from Enqueue until Reset.
		/// </summary>
		public bool Pending { get; private set; }

		public FastRefresher(Action action)
		{
			this.action = action;
			this.run = Run;
		}

		public void Enqueue()
		{
			if (!Pending) {
				Pending = true;
				Refresher.Fast.Enqueue(run);
			}
		}

		public void Reset() { Pending = false; }

		private void Run()
		{
			// A Reset since the Enqueue means the action has already run.
			if (Pending) action();
		}
	}
}
