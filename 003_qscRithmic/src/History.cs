/*
 * Replays recent trades for every instrument in a deal-history request. The constructor builds one
 * DealList per instrument, keyed by symbol/exchange, and RequestData asks for a replay of each.
 * Replayed prints arrive through TradePrint and are pushed to the front of their list. The
 * matching TradeReplay event drains that list in reverse arrival order into CheckAndPut and marks
 * it done; Done is set once every list is done.
 */
using TaldaNix.Data;
using TaldaNix.Data.Fixed;
using TaldaNix.Lists;
using com.omnesys.rapi;

namespace qsc.Rithmic
{
	sealed class History : TnChannel
	{
		readonly DealHistoryRequest request;
		readonly System.Collections.Generic.Dictionary<int, DealList> dealLists;

		public History(DealHistoryRequest request)
		{
			this.request = request;
			dealLists = new System.Collections.Generic.Dictionary<int, DealList>();
			foreach (var r in request)
			{
				// Add throws on a duplicate key, so two requests for the same ticker and AuxCode
				// make the constructor throw.
				dealLists.Add
				(
					Utils.GetKey(r.Security.Ticker, r.Security.AuxCode), new DealList(r)
				);
			}
		}

		protected override void AddHandler()
		{
			Rithmic.TradePrint += Rithmic_TradePrint;
			Rithmic.TradeReplay += Rithmic_TradeReplay;
		}

		protected override void RmvHandler()
		{
			Rithmic.TradePrint -= Rithmic_TradePrint;
			Rithmic.TradeReplay -= Rithmic_TradeReplay;
		}

		protected override void RequestData()
		{
			foreach (DealList dl in dealLists.Values)
			{
				Rithmic.ReplayTrades(dl.Request.Security.Ticker, dl.Request.Security.AuxCode);
			}
		}

		void Rithmic_TradePrint(TradeInfo obj)
		{
			// A cancelled request ends the wait with an error at the next print of any kind.
			if (request.IsCanceled)
			{
				Error = "Процесс прерван";
				Done.Set();
				return;
			}
			if (obj.CallbackType == CallbackType.LastTradeReplay)
			{
				DealList dl;
				if (dealLists.TryGetValue(Utils.GetKey(obj.Symbol, obj.Exchange), out dl))
				{
					dl.AddFirst(Utils.GetDeal(dl.Request, obj));
				}
			}
		}

		void Rithmic_TradeReplay(TradeReplayInfo obj)
		{
			DealList dl;
			if (dealLists.TryGetValue(Utils.GetKey(obj.Symbol, obj.Exchange), out dl))
			{
				var node = dl.TakeRoot();
				while (node != null)
				{
					Deal d = (Deal)node;
					// Next is read before DropNext is called on the node, so the walk can continue
					// past it.
					node = node.Next;
					d.DropNext();
					d.CheckAndPut();
				}
				dl.IsDone = true;
				// Done waits for all instruments: with three lists, the first two replay events
				// return here.
				foreach (DealList dlist in dealLists.Values)
				{
					if (!dlist.IsDone) return;
				}
				Done.Set();
			}
		}

		// Конец обработчиков событий

		// Список сделок для одного финансового инструмента в начале сеанса.
		// Используем OneWayNode.List, т.к. элементы добавляются в начало,
		// а берутся с начала.
		sealed class DealList : OneWayNode<StreamData>.List
		{
			public readonly StreamDataRequest Request;
			public bool IsDone;

			public DealList(StreamDataRequest request)
			{
				Request = request;
			}
		}
	}
}
