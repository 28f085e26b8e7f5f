/*
 * Stream channel that turns SmartCOM tick events into Deal records for subscribed tickers: the
 * base class calls AddHandler and RmvHandler around each connection and StartListen or StopListen
 * per subscription, and AddTick converts each tick, stamped with the local UTC time and the server
 * time, before handing it to CheckAndPut.
 */
using System;
using TaldaNix.Data;
using TaldaNix.Shared;

namespace qsc.SmartCom {
	internal sealed class DealsProvider: StmChannel {
		protected override void AddHandler() { Server.AddTick += AddTick; }
		protected override void RmvHandler() { Server.AddTick -= AddTick; }
		protected override void StartListen(RequestBundle rb) {
			Server.ListenTicks(rb.Request.Security.Ticker);
		}
		protected override void StopListen(RequestBundle rb) {
			Server.CancelTicks(rb.Request.Security.Ticker);
		}

		private void AddTick(string symbol, DateTime datetime, double price,
			double volume, string tradeno, SmartCOM3Lib.StOrder_Action action)
		{
			RequestBundle request;
			// Ticks for symbols missing from the current Requests snapshot are dropped.
			if(!Requests.TryGetValue(symbol, out request)) return;

			DealType Type;
			// Buy and Cover count as buying, Sell and Short as selling; any other action is
			// Unknown.
			switch(action) {
			case SmartCOM3Lib.StOrder_Action.StOrder_Action_Buy:
			case SmartCOM3Lib.StOrder_Action.StOrder_Action_Cover:
				Type = DealType.Buy; break;
			case SmartCOM3Lib.StOrder_Action.StOrder_Action_Sell:
			case SmartCOM3Lib.StOrder_Action.StOrder_Action_Short:
				Type = DealType.Sell; break;
			default:
				Type = DealType.Unknown; break;
			}

			var s = request.Request.Security;
			// Volume is truncated to int and, when s.Id exceeds 1, divided by it with integer
			// division: volume 25 with Id 10 gives 2.
			int ilots = s.Id > 1 ? (int)volume / s.Id : (int)volume;
			var deal = new Deal(request.Request,
				DateTime.UtcNow, datetime, StringUtils.ToInt64(tradeno),
				s.GetTicks(price), ilots, Type, 0);
			deal.CheckAndPut();
		}
	}
}
