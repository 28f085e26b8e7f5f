using System;
using System.Threading;
using TaldaNix.Data;
using TaldaNix.Connector;

namespace qsc.Quik
{
	/// <summary>
	/// One order-book stream per security; each update delivers a full snapshot.
	/// </summary>
	internal sealed class QuotesProvider : StmChannel, IDisposable
	{
		private readonly StreamDataRequest request;

		public QuotesProvider(AgentManager amgr, StreamDataRequest request)
			: base(amgr, REQUEST_LISTENQUOTES)
		{
			this.request = request;
			// Attaching here starts streaming as soon as the agent is linked; Dispose detaches.
			Attach();
		}

		public void Dispose()
		{
			Detach();
		}

		protected override void OnLoopStarting(string text)
		{
			request.PutStatus(StatusType.Connected, text);
		}

		protected override void OnLoopStopped(string text)
		{
			request.PutStatus(StatusType.Disconnected, text);
		}

		protected override void PutError(string text)
		{
			request.PutStatus(StatusType.Error, text);
		}

		protected override void WriteRequestData(ShMemory cm)
		{
			// Base parameters (ping mutex and event names) come first, then ticker and aux code.
			base.WriteRequestData(cm);

			cm.Write(request.Security.Ticker);
			cm.Write(request.Security.AuxCode);
		}

		protected override void ProcessLoop(LckMemory mem)
		{
			// Section layout: ask count and ask entries from offset 0, bid count and bids from
			// Size/2. Each entry is a double price followed by an int volume.
			var hs = new WaitHandle[] { DataUpdated, mem.Mutex };

			// Смещение в общей памяти до размера очереди спроса
			int offBids = Size / 2;

			// Смещение в общей памяти до элементов очереди спроса
			int iOffBids = offBids + sizeof(int);

			while (IsLinked)
			{
				if (WaitHandle.WaitAll(hs, StateCheckInterval))
				{
					int tota = mem.Accessor.ReadInt32(0);
					int totb = mem.Accessor.ReadInt32(offBids);

					// Asks fill the first tota slots and bids follow. The last ask is treated as
					// best ask and the first bid as best bid.
					Quote[] qs = new Quote[tota + totb];

					mem.Offset = sizeof(int);
					for (int j = 0; j < tota; j++)
					{
						qs[j].Price = request.Security.GetTicks(mem.ReadDouble());
						qs[j].Volume = mem.ReadInt32();
						qs[j].Type = QuoteType.Ask;
					}

					mem.Offset = iOffBids;
					for (int j = tota; j < qs.Length; j++)
					{
						qs[j].Price = request.Security.GetTicks(mem.ReadDouble());
						qs[j].Volume = mem.ReadInt32();
						qs[j].Type = QuoteType.Bid;
					}
					// Released right after copying, so the agent is not blocked while the snapshot
					// is built.
					mem.Mutex.ReleaseMutex();

					int biAsk, pxAsk, biBid, pxBid;

					if (tota != 0)
					{
						biAsk = tota - 1;
						pxAsk = qs[biAsk].Price;
						qs[biAsk].Type = QuoteType.BestAsk;
					}
					else
					{
						// An empty side gets index -1 and a sentinel price: MaxValue for ask,
						// MinValue for bid.
						biAsk = -1;
						pxAsk = Int32.MaxValue;
					}

					if (totb != 0)
					{
						biBid = tota;
						pxBid = qs[biBid].Price;
						qs[biBid].Type = QuoteType.BestBid;
					}
					else
					{
						biBid = -1;
						pxBid = Int32.MinValue;
					}

					request.PutData(new Quotes(request, DateTime.UtcNow, qs, pxAsk, pxBid, biAsk, biBid));
				}
			}
		}
	}
}
