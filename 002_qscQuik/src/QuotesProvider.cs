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
			request.PutStatus(StatusType.Started, text);
		}

		protected override void OnLoopStopped(string text)
		{
			request.PutStatus(StatusType.Closed, text);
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
			// Section layout: bid count and bid entries from offset 0, ask count and asks from
			// Size/2. Each entry is a double price followed by an int volume.
			var hs = new WaitHandle[] { DataUpdated, mem.Mutex };

			// Смещение в общей памяти до размера очереди предложений
			int offBids = Size / 2;

			// Смещение в общей памяти до элементов очереди предложений
			int iOffAsks = offBids + sizeof(int);

			while (IsLinked)
			{
				if (WaitHandle.WaitAll(hs, StateCheckInterval))
				{
					int totb = mem.Accessor.ReadInt32(0);
					int tota = mem.Accessor.ReadInt32(offBids);

					// Bids fill the first totb slots and asks follow. The last bid is treated as
					// best bid and the first ask as best ask.
					Quote[] qs = new Quote[totb + tota];

					mem.Offset = sizeof(int);
					for (int j = 0; j < totb; j++)
					{
						qs[j].Price = request.Security.GetTicks(mem.ReadDouble());
						qs[j].Volume = mem.ReadInt32();
						qs[j].Type = QuoteType.Bid;
					}

					mem.Offset = iOffAsks;
					for (int j = totb; j < qs.Length; j++)
					{
						qs[j].Price = request.Security.GetTicks(mem.ReadDouble());
						qs[j].Volume = mem.ReadInt32();
						qs[j].Type = QuoteType.Ask;
					}
					// Released right after copying, so the agent is not blocked while the snapshot
					// is built.
					mem.Mutex.ReleaseMutex();

					int biBid, pxBid, biAsk, pxAsk;

					if (totb != 0)
					{
						biBid = totb - 1;
						pxBid = qs[biBid].Price;
						qs[biBid].Type = QuoteType.BestBid;
					}
					else
					{
						// An empty side gets index -1 and a sentinel price: MaxValue for bid,
						// MinValue for ask.
						biBid = -1;
						pxBid = Int32.MaxValue;
					}

					if (tota != 0)
					{
						biAsk = totb;
						pxAsk = qs[biAsk].Price;
						qs[biAsk].Type = QuoteType.BestAsk;
					}
					else
					{
						biAsk = -1;
						pxAsk = Int32.MinValue;
					}

					request.PutData(new Quotes(request, DateTime.UtcNow, qs, pxBid, pxAsk, biBid, biAsk));
				}
			}
		}
	}
}
