using System;
using System.Collections.Generic;

using TaldaNix.Data;
using TaldaNix.Connector;

namespace qsc.Quik
{
	/// <summary>
	/// One shared deals stream for all securities; each item is dispatched by its security key.
	/// </summary>
	internal sealed class DealsProvider : RingChannel
	{
		private Dictionary<int, DealSubscribe> subscribes;
		private string startedText;
		private object sync = new Object();

		public DealsProvider(AgentManager amgr)
				: base(amgr, REQUEST_LISTENDEALS, DealReader.ItemSize)
		{
			subscribes = new Dictionary<int, DealSubscribe>(0);
		}

		public void Subscribe(StreamDataRequest request)
		{
			lock (sync)
			{
				// Copy-on-write: ReadItem uses subscribes without the lock, so the dictionary is
				// replaced rather than changed in place.
				var subscrs = new Dictionary<int, DealSubscribe>(subscribes);
				int key = QuikConnector.GetKey(request.Security.Ticker, request.Security.AuxCode);
				var subscr = new DealSubscribe(amgr, request);
				// Add throws on a duplicate security key before the field is replaced.
				subscrs.Add(key, subscr);
				// Меняем значение поля сразу, чтобы ProcessLoop всегда
				// использовал актуальные данные
				subscribes = subscrs;
				// Если подписчик подключен к источнику данных, подписываем
				// подписчика на новые данные в агенте.
				if (startedText != null)
				{
					// startedText is non-null only while the stream loop is running.
					subscr.Subscribe(PingMutexName);
				}
				Attach();
			}
		}

		public void Unsubscribe(StreamDataRequest request)
		{
			lock (sync)
			{
				int key = QuikConnector.GetKey(request.Security.Ticker, request.Security.AuxCode);

				DealSubscribe s;
				if (subscribes.TryGetValue(key, out s))
				{
					var subscrs = new Dictionary<int, DealSubscribe>(subscribes);
					subscrs.Remove(key);
					// Меняем значение поля сразу, чтобы ProcessLoop всегда
					// использовал актуальные данные
					subscribes = subscrs;
					// Subscription is cancelled even while the stream is stopped: a retry loop
					// started before the stop may still be running and must end with the subscriber.
					s.Unsubscribe();
					// When the last subscriber leaves, the stream is detached from the agent.
					if (subscrs.Count == 0)
					{
						Detach();
					}
				}
				else
				{
					throw new NotSubscribedException();
				}
			}
		}

		/// <summary>
		/// Runs on the worker thread. All subscribers are subscribed again because the ping mutex
		/// name changes on every attempt.
		/// </summary>
		protected override void OnLoopStarting(string text)
		{
			lock (sync)
			{
				startedText = text;
				foreach (DealSubscribe s in subscribes.Values)
				{
					s.Subscribe(PingMutexName);
				}
			}
		}

		protected override void OnLoopStopped(string text)
		{
			lock (sync)
			{
				startedText = null;
				foreach (DealSubscribe s in subscribes.Values)
					s.Request.PutStatus(StatusType.Disconnected, "Подписка прекращена");
			}
		}

		protected override void PutError(string text)
		{
			foreach (DealSubscribe s in subscribes.Values)
				s.Request.PutStatus(StatusType.Error, text);
		}

		protected override void ReadItem(ShMemory mem)
		{
			// The key is always read so the cursor reaches the body. Deals for unknown securities
			// skip their body to keep the next item aligned.
			int key = DealReader.ReadKey(mem);
			if (subscribes.TryGetValue(key, out var s))
			{
				DealReader.ReadDeal(mem, s.Request);
			}
			else
			{
				DealReader.SkipDeal(mem);
			}
		}
	}
}
