/*
 * Base for streaming providers: keeps the active subscriptions, keyed by ticker/exchange, in step
 * with the Rithmic connection. The constructor attaches to the session, and Dispose detaches once.
 * On connect, the subclass adds its handlers and every stored request is subscribed. On
 * disconnect, requests are unsubscribed or only marked disconnected, then the handlers are
 * removed. Subscribe and Unsubscribe edit the map under a lock and contact the server only while
 * connected, so requests made offline are sent on the next connect.
 */
using System;
using System.Collections.Generic;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace qsc.Rithmic
{
	abstract class StmChannel : IConnectionConsumer
	{
		/// <summary>
		/// Writers here copy, edit and swap the whole dictionary under the lock, so handlers
		/// reading it without the lock see a complete map.
		/// </summary>
		protected Dictionary<int, RequestBundle> Requests =
			new Dictionary<int,RequestBundle>(0);

		readonly object sync = new object();

		bool isConnected, isDisposed;

		public StmChannel()
		{
			Rithmic.Attach(this);
		}

		public void Dispose()
		{
			if (!isDisposed)
			{
				isDisposed = true;
				Rithmic.Detach(this);
			}
		}

		protected abstract void AddHandler();
		protected abstract void RmvHandler();
		protected abstract void Subscribe(RequestBundle rb);
		protected abstract void Unsubscribe(RequestBundle rb);

		protected virtual RequestBundle GetRequestBundle(StreamDataRequest request)
		{
			return new RequestBundle(request);
		}

		void PutError(string text)
		{
			foreach (RequestBundle rb in Requests.Values)
			{
				rb.Request.PutStatus(StatusType.Error, text);
			}
		}

		/// <summary>
		/// A failure of one subscription is reported on that request only and does not stop the
		/// others.
		/// </summary>
		void InternalSubscribe(RequestBundle rb)
		{
			try
			{
				Subscribe(rb);
				rb.Request.PutStatus(StatusType.Connected, "Подписка создана");
			}
			catch (Exception ex)
			{
				rb.Request.PutStatus(StatusType.Error, ex.Message);
			}
		}

		void InternalUnsubscribe(RequestBundle rb)
		{
			try
			{
				Unsubscribe(rb);
				rb.Request.PutStatus(StatusType.Disconnected, "Подписка отменена");
			}
			catch (Exception ex)
			{
				rb.Request.PutStatus(StatusType.Error, ex.Message);
			}
		}

		#region IConnectionConsumer

		void IConnectionConsumer.OnConnected()
		{
			lock (sync)
			{
				if (!isConnected)
				{
					try
					{
						AddHandler();
						foreach (RequestBundle rb in Requests.Values)
						{
							InternalSubscribe(rb);
						}
						// This is set only after AddHandler and the loop finish. If AddHandler
						// throws, the channel stays disconnected and a later OnConnected tries
						// again.
						isConnected = true;
					}
					catch (Exception ex)
					{
						PutError
						(
							"Ошибка установки обработчика в " + GetType().Name +
							": " + ex.Message
						);
					}
				}
			}
		}

		void IConnectionConsumer.OnDisconnected(bool cleanup)
		{
			lock (sync)
			{
				if (isConnected)
				{
					isConnected = false;
					// With cleanup, each request is unsubscribed on the server. Otherwise requests
					// only get a Disconnected status; all stay stored and are subscribed again on
					// reconnect.
					if (cleanup)
					{
						foreach (RequestBundle rb in Requests.Values)
						{
							InternalUnsubscribe(rb);
						}
					}
					else
					{
						foreach (RequestBundle rb in Requests.Values)
						{
							rb.Request.PutStatus(StatusType.Disconnected, "Подписка прекращена");
						}
					}
					try
					{
						RmvHandler();
					}
					catch (Exception ex)
					{
						PutError
						(
							"Ошибка снятия обработчика в " + GetType().Name +
							": " + ex.Message
						);
					}
				}
			}
		}

		void IConnectionConsumer.OnError(string text)
		{
		}

		#endregion

		#region Subscribe/Unsubscribe

		public void Subscribe(StreamDataRequest request)
		{
			lock (sync)
			{
				var newRequests = new Dictionary<int, RequestBundle>(Requests);
				RequestBundle rb = GetRequestBundle(request);
				// Add throws on a duplicate key, so a second subscription for the same ticker and
				// AuxCode fails before the map is swapped.
				newRequests.Add
				(
					Utils.GetKey(request.Security.Ticker, request.Security.AuxCode), rb
				);
				Requests = newRequests;
				if (isConnected)
				{
					InternalSubscribe(rb);
				}
			}
		}

		public void Unsubscribe(StreamDataRequest request)
		{
			// Only the key is compared, so any request with the same ticker and AuxCode removes
			// the stored one.
			int requestId = Utils.GetKey(request.Security.Ticker, request.Security.AuxCode);
			lock (sync)
			{
				RequestBundle rb;
				if (Requests.TryGetValue(requestId, out rb))
				{
					var newRequests = new Dictionary<int, RequestBundle>(Requests);
					newRequests.Remove(requestId);
					Requests = newRequests;
					if (isConnected)
					{
						InternalUnsubscribe(rb);
					}
				}
				else
				{
					throw new TaldaNix.Connector.NotSubscribedException();
				}
			}
		}

		#endregion
	}
}
