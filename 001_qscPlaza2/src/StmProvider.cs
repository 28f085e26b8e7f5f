/*
 * Shared base for market-data streams keyed by instrument. Subscribe and Unsubscribe maintain a
 * map from key to request bundle. The first entry attaches the stream to the connection and
 * removing the last detaches it, while connection status goes to every subscribed request.
 * Subclasses supply the key and the stream to start, and may wrap each request.
 */
using System.Collections.Generic;
using TaldaNix;
using TaldaNix.Connector;
using TaldaNix.Data;
using TaldaNix.Shared;
using ru.micexrts.cgate.message;

namespace qsc.Plaza2
{
	abstract class StmProvider : P2Listener, IConnectionConsumer
	{
		protected readonly Plaza2 Plaza2;

		readonly object sync = new object();
		string connectedText;

		/// <summary>
		/// Replaced as a whole rather than changed in place, so code iterating an older reference
		/// keeps an unchanged dictionary.
		/// </summary>
		protected Dictionary<int, RequestBundle> Requests = new Dictionary<int, RequestBundle>(0);

		protected abstract void Start();
		protected abstract int GetKey(Security security);

		protected StmProvider(Plaza2 plaza2)
		{
			Plaza2 = plaza2;
		}

		public void Dispose()
		{
			Plaza2.Detach(this);
		}

		void IConnectionConsumer.OnConnected()
		{
			Start();
		}

		void IConnectionConsumer.OnDisconnected(bool cleanup)
		{
			Stop();
		}

		void IConnectionConsumer.OnError(string text)
		{
		}

		protected virtual RequestBundle GetRequestBundle(StreamDataRequest request)
		{
			return new RequestBundle(request);
		}

		protected override void OnConnected(string text)
		{
			if (connectedText == null)
			{
				connectedText = text;
				foreach (var bundle in Requests.Values)
					bundle.Request.PutStatus(StatusType.Connected, text);
			}
		}

		protected override void OnDisconnected(string text)
		{
			if (connectedText != null)
			{
				connectedText = null;
				foreach (var bundle in Requests.Values)
					bundle.Request.PutStatus(StatusType.Disconnected, text);
			}
		}

		protected override void OnError(string text)
		{
			foreach (var bundle in Requests.Values)
				bundle.Request.PutStatus(StatusType.Error, text);
		}

		public void Subscribe(StreamDataRequest request)
		{
			lock (sync)
			{
				var requests = new Dictionary<int, RequestBundle>(Requests);
				var bundle = GetRequestBundle(request);
				// A second request for the same key makes Add throw before Requests is replaced,
				// leaving the subscriptions unchanged.
				requests.Add(GetKey(request.Security), bundle);
				Requests = requests;

				if (connectedText != null)
					request.PutStatus(StatusType.Connected, connectedText);

				// A count of 1 in the new copy means this is the first subscription.
				if (requests.Count == 1)
					Plaza2.Attach(this);
			}
		}

		public void Unsubscribe(StreamDataRequest request)
		{
			lock (sync)
			{
				var requests = new Dictionary<int, RequestBundle>(Requests);
				// An unknown key throws NotSubscribedException and leaves Requests as it was.
				if (requests.Remove(GetKey(request.Security)))
				{
					Requests = requests;

					if (connectedText != null)
						request.PutStatus(StatusType.Disconnected, @"Подписка отменена");

					if (Requests.Count == 0)
						Plaza2.Detach(this);
				}
				else
					throw new NotSubscribedException();
			}
		}
	}
}
