/*
 * Loads deal history from one named connector into attached HistoryHandler objects. The connector
 * is tracked through ConnectorManager's add and remove events, and ConnectorContainer.Null stands
 * in whenever the connector is absent. permanentHandlers holds every attached handler.
 * currentHandlers holds those still waiting for the current load and is emptied when a load
 * finishes or is skipped. A new request is created only when none is pending, and the pending one
 * is cancelled on reconnect, attach, removal, disable and dispose.
 */
using System;
using TaldaNix.Connector.Manager;
using TaldaNix.Shared;

namespace TaldaNix.Data.History {
	internal sealed class ConnectorHistoryLoader: IDisposable {
		private static readonly HistoryHandler[] emptyHandlers = new HistoryHandler[0];

		private readonly string cname;
		private ConnectorContainer cc;
		private HistoryHandler[] permanentHandlers;
		private HistoryHandler[] currentHandlers;
		private bool isEnabled;

		private ConnectorHistoryRequest request;

		public int HandlerCount { get { return permanentHandlers.Length; } }

		public ConnectorHistoryLoader(string cname, bool isEnabled) {
			this.cname = cname;
			this.isEnabled = isEnabled;
			this.permanentHandlers = emptyHandlers;
			this.currentHandlers = emptyHandlers;

			cc = ConnectorManager.GetConnector(cname);
			if (cc != null) {
				// Each Connected event from the connector starts a fresh load while the loader is
				// enabled.
				cc.Status.Connected += ConnectorConnected;
			} else {
				cc = ConnectorContainer.Null;
			}
			ConnectorManager.ConnectorAdded += ConnectorAdded;
			ConnectorManager.ConnectorRemoved += ConnectorRemoved;
		}

		private void ConnectorAdded(ConnectorContainer cc) {
			// A newly added connector is adopted only if none is held and its name matches.
			if (this.cc == ConnectorContainer.Null && cc.Name == cname) {
				this.cc = cc;
				cc.Status.Connected += ConnectorConnected;
			}
		}

		private void ConnectorRemoved(ConnectorContainer cc) {
			if (this.cc == cc) {
				if (request != null) {
					request.Cancel();
					request = null;
				}
				cc.Status.Connected -= ConnectorConnected;
				this.cc = ConnectorContainer.Null;
			}
		}

		public void Dispose() {
			if (request != null) {
				request.Cancel();
				request = null;
			}
			cc.Status.Connected -= ConnectorConnected;
			ConnectorManager.ConnectorAdded -= ConnectorAdded;
			ConnectorManager.ConnectorRemoved -= ConnectorRemoved;
		}

		private void ConnectorConnected(string text) {
			if (isEnabled) {
				if (request != null) {
					request.Cancel();
					request = null;
				}
				// Reconnecting makes every attached handler pending again, so all of them reload
				// from scratch.
				currentHandlers = permanentHandlers;
				Start();
			}
		}

		public void Disable() {
			if (isEnabled) {
				isEnabled = false;
				if (request != null) {
					request.Cancel();
					request = null;
				}
				// LoadStarting(false) followed by LoadFinished lets each pending handler finish
				// without data.
				foreach (HistoryHandler h in currentHandlers) {
					h.LoadStarting(false);
					h.LoadFinished();
				}
				currentHandlers = emptyHandlers;
			}
		}

		public void Enable() {
			if (!isEnabled) {
				isEnabled = true;
				currentHandlers = permanentHandlers;
				Start();
			}
		}

		public void Attach(HistoryHandler handler) {
			// The running request is cancelled so that the next Start sends one request covering
			// the old pending handlers and the new one.
			if (request != null) {
				request.Cancel();
				request = null;
			}
			ArrayUtils.AddItem(ref permanentHandlers, handler);
			ArrayUtils.AddItem(ref currentHandlers, handler);
		}

		public void Detach(HistoryHandler handler) {
			ArrayUtils.RemoveItem(ref permanentHandlers, handler);
			ArrayUtils.RemoveItem(ref currentHandlers, handler);
			handler.Clear();
		}

		public void Start() {
			if (currentHandlers.Length > 0 && request == null) {
				// When the loader is disabled or the connector has no deal-history support,
				// pending handlers are finished empty and dropped.
				if (!isEnabled || !cc.Attribute.DealsHistoryProvider) {
					foreach (HistoryHandler h in currentHandlers) {
						h.LoadStarting(false);
						h.LoadFinished();
					}
					currentHandlers = emptyHandlers;
					return;
				}
				// If the connector is not connected, handlers stay pending until
				// ConnectorConnected calls Start again.
				if (cc.Status.IsConnected) {
					request = new ConnectorHistoryRequest(currentHandlers, OnFinished);
					cc.RequestFixedData(request);
				}
			}
		}

		private void OnFinished() {
			// An error text goes to every pending handler and to the program log. In every case
			// the pending set and the request are then cleared.
			if (request.Error != null) {
				string text = "Ошибка загрузки истории сделок из " + cc.Name + ": " + request.Error;
				foreach (HistoryHandler handler in currentHandlers)
					handler.ErrorHandler(text);
				Program.Log.Put(text);
			}
			currentHandlers = emptyHandlers;
			request = null;
		}
	}
}
