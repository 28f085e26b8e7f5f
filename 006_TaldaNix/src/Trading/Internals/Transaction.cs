/*
 * Holds one action as a node in a two-way list: its description, source action, stated price, ids,
 * price, volume with fill counters, an optional stop child with a trailing flag, and an optional
 * timer. State starts as Execute and is moved to Cancel, Passive or Disposed by the methods.
 */
using System;
using System.Threading;
using TaldaNix.Lists;

namespace TaldaNix.Trading.Internals {
	internal sealed class Transaction: TwoWayNode<Transaction>, IDisposable {
		public enum States {
			Execute, Cancel, Passive, Disposed
		}

		public readonly string Descr;
		public OwnAction Source;
		public States State { get; private set; }

		public int StatedPrice;
		public ActionType Operation;

		public int Id;
		public long OId;

		public int Price;
		public int Volume;
		public int Filled;
		public int Received;

		public Transaction StopChild;
		public bool Trailing;

		public Timer Timer;

		public Transaction(string descr, OwnAction source) {
			this.Descr = descr;
			this.Source = source;
			this.State = States.Execute;
		}

		public Transaction(string descr, OwnAction source, int statedPrice) {
			this.Descr = descr;
			this.Source = source;
			this.StatedPrice = statedPrice;
			this.State = States.Execute;
		}

		public void Cancel() { State = States.Cancel; }
		public void SetPassive() { State = States.Passive; }

		public void Dispose() {
			// The node is first detached from its owning list, then its timer is released and its
			// completion is logged with its Id, description and source type.
			if (Owner != null)
				Owner.Remove(this);
			State = States.Disposed;
			if (Timer != null) {
				Timer.Dispose();
				Timer = null;
			}
			Program.Log.Put("Действие завершено: T" + Id + " " + Descr + " " + Source.Type);
		}
	}
}
