/*
 * Base for streaming channels bound to the shared SmartCOM connection. It registers with SmartCom
 * on construction and, on OnConnected and OnDisconnected, attaches or removes the derived event
 * handler and starts or stops a server feed for each subscribed ticker. Requests maps each ticker
 * to its bundle and is replaced rather than changed in place, so derived event handlers read it
 * without the lock. lock(listening) serializes connection changes with Subscribe and Unsubscribe.
 */
using System;
using System.Collections.Generic;
using SmartCOM3Lib;

using TaldaNix.Shared;
using TaldaNix.Connector;
using TaldaNix.Data;

namespace qsc.SmartCom {
	internal abstract class StmChannel: IConnectionConsumer {
		private bool isDisposed;
		protected StServerClass Server;
		/// <summary>
		/// Bundles whose server feed was started; emptied on each connect and disconnect.
		/// </summary>
		private readonly List<RequestBundle> listening = new List<RequestBundle>();
		protected Dictionary<string, RequestBundle> Requests =
				new Dictionary<string, RequestBundle>(0);

		// Back-end
		public StmChannel() { SmartCom.Attach(this); }
		public void Dispose() {
			if(!isDisposed) {
				isDisposed = true;
				SmartCom.Detach(this);
			}
		}

		protected virtual RequestBundle GetRequestBundle(StreamDataRequest request) {
			return new RequestBundle(request);
		}

		private void PutError(string text) {
			foreach(var rb in Requests.Values) rb.Request.PutStatus(StatusType.Error, text);
		}

		/// <summary>
		/// A bundle is recorded as listening only when StartListen succeeds; a failure is reported
		/// to that request alone.
		/// </summary>
		private void InternalStartListen(RequestBundle rb) {
			try {
				StartListen(rb);
				listening.Add(rb);
				rb.Request.PutStatus(StatusType.Connected, "Подписка создана");
			}
			catch(Exception exc) { rb.Request.PutStatus(StatusType.Error, exc.Message); }
		}
		private void InternalStopListen(RequestBundle rb) {
			try {
				StopListen(rb);
				rb.Request.PutStatus(StatusType.Disconnected, "Подписка отменена");
			}
			catch(Exception exc) { rb.Request.PutStatus(StatusType.Error, exc.Message); }
		}

		void IConnectionConsumer.OnConnected() {
			lock(listening) {
				// A repeated connect notice is ignored while a server is already held.
				if(Server != null) return;

				Server = SmartCom.Server;
				if(Server == null) {
					PutError("Нет экземпляра SmartCOM"); return;
				}

				// Feeds still recorded as listening are stopped before feeds are started for every
				// current request.
				foreach(var rb in listening) InternalStopListen(rb);
				listening.Clear();

				try {
					AddHandler();

					foreach(var rb in Requests.Values) InternalStartListen(rb);
				}
				catch(Exception exc) {
					PutError("Ошибка установки обработчика в " +
						this.GetType().Name + ": " + exc.Message);

					// Dropping the server lets a later OnConnected retry the setup.
					Server = null;
					return;
				}
			}
		}
		void IConnectionConsumer.OnDisconnected(bool cleanup) {
			lock(listening) {
				if(Server == null) return;

				// With cleanup the server feeds are cancelled; otherwise requests are only told
				// the feed ended, without calling the server.
				if(cleanup) foreach(var rb in listening) InternalStopListen(rb);
				else foreach(var rb in listening) rb.Request.PutStatus(
					StatusType.Disconnected, "Подписка прекращена");
				listening.Clear();

				try { RmvHandler(); }
				catch(Exception exc) { PutError("Ошибка снятия обработчика в " +
					this.GetType().Name + ": " + exc.Message); }
				Server = null;
			}
		}
		void IConnectionConsumer.OnError(string text) {
		}
		public void Subscribe(StreamDataRequest request) {
			lock(listening) {
				// Adding a ticker already present throws before Requests is replaced, leaving
				// state unchanged.
				var requests = new Dictionary<string, RequestBundle>(Requests);
				RequestBundle rb = GetRequestBundle(request);
				requests.Add(request.Security.Ticker, rb);
				Requests = requests;

				// Without a connection the feed starts on the next OnConnected.
				if(Server != null) InternalStartListen(rb);
			}
		}
		public void Unsubscribe(StreamDataRequest request) {
			lock(listening) {
				RequestBundle rb;
				// A ticker that is not subscribed raises NotSubscribedException.
				if(Requests.TryGetValue(request.Security.Ticker, out rb)) {
					var requests = new Dictionary<string, RequestBundle>(Requests);
					requests.Remove(request.Security.Ticker);
					Requests = requests;

					if(Server != null) {
						InternalStopListen(rb);
						listening.Remove(rb);
					}
				}
				else throw new NotSubscribedException();
			}
		}

		protected abstract void AddHandler();
		protected abstract void RmvHandler();
		protected abstract void StartListen(RequestBundle rb);
		protected abstract void StopListen(RequestBundle rb);
	}
}
