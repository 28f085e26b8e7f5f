/*
 * Runs UI refresh callbacks on a WPF DispatcherTimer. Fast ticks at render priority and Slow at
 * background priority, each at its own interval. Registered actions run on every tick until they
 * are unregistered. Enqueued actions run once on the next tick and are then dropped.
 */
using System;
using System.Windows.Threading;
using TaldaNix.Shared;

namespace TaldaNix {
	internal sealed class Refresher {
		/// <summary>
		/// The first argument is only the initial queue capacity, and the queue grows as needed.
		/// </summary>
		public static readonly Refresher Fast = new Refresher(256, DispatcherPriority.Render, Env.FastRefreshInterval);
		public static readonly Refresher Slow = new Refresher(4, DispatcherPriority.Background, Env.SlowRefreshInterval);

		public Refresher(int queueBaseSize, DispatcherPriority priority, int interval) {
			this.refreshList = new Action[0];
			this.refreshQueue = new Action[queueBaseSize];
			this.timer = new DispatcherTimer(priority);
			this.timer.Interval = new TimeSpan(0, 0, 0, 0, interval);
			this.timer.Tick += RefreshTick;
			this.timer.Start();
		}

		private void RefreshTick(object sender, EventArgs e) {
			for (int i = 0; i < refreshList.Length; i++)
				refreshList[i]();
			// The loop bound is reread on each pass, so an action enqueued while the queue runs
			// still runs in this tick. Slots are nulled so that finished actions aren't held.
			for (int i = 0; i < queueCount; i++) {
				refreshQueue[i]();
				refreshQueue[i] = null;
			}
			queueCount = 0;
		}

		public void Register(Action refresh) {
			ArrayUtils.AddItem(ref refreshList, refresh);
		}

		public void Unregister(Action refresh) {
			ArrayUtils.RemoveItem(ref refreshList, refresh);
		}

		public void Enqueue(Action refresh) {
			if (queueCount == refreshQueue.Length)
				Array.Resize(ref refreshQueue, refreshQueue.Length * 2);
			refreshQueue[queueCount++] = refresh;
		}

		private readonly DispatcherTimer timer;
		private Action[] refreshList;
		private Action[] refreshQueue;
		private int queueCount;
	}
}
