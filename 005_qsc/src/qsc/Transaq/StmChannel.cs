using System;
using System.Collections.Generic;
using System.Linq;

using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace qsc.Transaq {
	/// <summary>
	/// Streaming data channel
	/// </summary>
	abstract class StmChannel : IConnectionConsumer {
		/// <summary>
		/// Internal connector
		/// </summary>
		protected readonly ConnectorCore Core;

		/// <summary>
		/// Collection of data streaming requests (receipient by request.Key)
		/// </summary>
		/// <remarks>
		/// It's a conventional structure to provide data update from the main thread only via Requests field enumeration;
		/// to give some thought to that
		/// </remarks>
		protected Dictionary<int, RequestBundle> Requests = new Dictionary<int,RequestBundle>();

		/// <summary>
		/// Synchronization object for Requests 
		/// </summary>
		private readonly object sync = new object();

		/// <summary>
		/// Connection flag
		/// </summary>
		private bool isConnected;

		/// <summary>
		/// Initializes a new instance of StmChannel class with specified parameters
		/// </summary>
		/// <param name="core">Internal connector</param>
		protected StmChannel(ConnectorCore core) {
			Core = core;
		}

		/// <summary>
		/// Returns tag name for data requesting
		/// </summary>
		protected abstract string Entity { get; }

		/// <summary>
		/// Returns the RequestBundle object corresponding to specified request
		/// </summary>
		/// <param name="request">Data request</param>
		/// <returns>RequestBundle object</returns>
		protected virtual RequestBundle GetRequestBundle(StreamDataRequest request) {
			return new RequestBundle(request);
		}

		/// <summary>
		/// Performs additional preparation for specified RequestBundle subscribing
		/// </summary>
		/// <param name="rb">RequestBundle object</param>
		/// <remarks>Called from synchronized code</remarks>
		protected virtual void OnSubscribing(RequestBundle rb) { }

		/// <summary>
		/// Sends TRANSAQ subscribe request
		/// </summary>
		/// <param name="request">Data request</param>
		private void InternalSubscribe(StreamDataRequest request) {
			try {
				Core.Commander.Subscribe(Entity, request.Security.AuxCode, request.Security.Ticker);
				request.PutStatus(StatusType.Connected, "Подписка создана");
			}
			catch (Exception exc) {
				request.PutStatus(StatusType.Warning, exc.Message);
			}
		}

		/// <summary>
		/// Sends TRANSAQ unsubscribe request
		/// </summary>
		/// <param name="request">Data request</param>
		private void InternalUnsubscribe(StreamDataRequest request) {
			try {
				Core.Commander.Unsubscribe(Entity, request.Security.AuxCode, request.Security.Ticker);
				request.PutStatus(StatusType.Disconnected, "Подписка отменена");
			}
			catch (Exception exc) {
				request.PutStatus(StatusType.Warning, exc.Message);
			}
		}

		#region IConnectionConsumer Members

		/// <summary>
		/// Called on connect to TRANSAQ server
		/// </summary>
		void IConnectionConsumer.OnConnected() {
			lock (sync) {
				if (!isConnected) {
					isConnected = true;
					// Every stored request is subscribed again after a reconnect.
					foreach (var rb in Requests.Values) {
						OnSubscribing(rb);
						InternalSubscribe(rb.Request);
					}
				}
			}
		}

		/// <summary>
		/// Called on disconnect from TRANSAQ server
		/// </summary>
		/// <param name="cleanup">From TaldaNix.Connector cleanup flag</param>
		void IConnectionConsumer.OnDisconnected(bool cleanup) {
			lock (sync) {
				if (isConnected) {
					isConnected = false;
					// On cleanup the server subscriptions are cancelled. On a plain connection
					// loss only the status is updated, and the entries are kept for resubscribing.
					if (cleanup) {
						foreach (var rb in Requests.Values) {
							InternalUnsubscribe(rb.Request);
						}
					}
					else {
						foreach (var rb in Requests.Values) {
							rb.Request.PutStatus(StatusType.Disconnected, "Подписка прекращена");
						}
					}
				}
			}
		}

		/// <summary>
		/// Called on error from core
		/// </summary>
		/// <param name="text">Error text</param>
		void IConnectionConsumer.OnError(string text) { }

		#endregion

		/// <summary>
		/// Subscribes to data
		/// </summary>
		/// <param name="request">Data request</param>
		public void Subscribe(StreamDataRequest request) {
			lock (sync) {
				// Copy-on-write: readers enumerating Requests never see the dictionary change
				// under them. Add throws on a duplicate ticker and board key, leaving Requests
				// unchanged.
				Dictionary<int, RequestBundle> copy = new Dictionary<int, RequestBundle>(Requests);
				var rb = GetRequestBundle(request);
				int key = TransaqConnector.GetKey(request.Security.Ticker, request.Security.AuxCode);
				copy.Add(key, rb);
				// Requests is swapped only after the new entry is fully added.
				Requests = copy; //lock-free visibility for foreach
				if (isConnected) {
					OnSubscribing(rb);
					InternalSubscribe(request);
				}
			}
		}

		/// <summary>
		/// Unsubscribes from the data requested
		/// </summary>
		/// <param name="request">Data request</param>
		/// <exception cref="NotSubscribedException">The data was never requested</exception>
		public void Unsubscribe(StreamDataRequest request) {
			lock (sync) {
				Dictionary<int, RequestBundle> copy = new Dictionary<int, RequestBundle>(Requests);
				int key = TransaqConnector.GetKey(request.Security.Ticker, request.Security.AuxCode);
				// The key is built the same way as in Subscribe. An unknown key throws
				// NotSubscribedException and leaves Requests untouched.
				if (copy.Remove(key)) {
					Requests = copy; //lock-free visibility for foreach
					if (isConnected) {
						InternalUnsubscribe(request);
					}
				}
				else throw new NotSubscribedException();
			}
		}
	}
}
