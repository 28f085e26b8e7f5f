/*
 * Save turns each trade from the view into a fixed binary record (action byte, source byte, time
 * ticks, trade id, order id, price, quantity) and stores it as one Base64 string per trade in the
 * window data. Load decodes those strings back into replies, replays them into the trade manager's
 * position and then calls SyncPosition. Both methods must keep the same field order and widths,
 * since the strings carry no other layout information.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TaldaNix.Context;
using TaldaNix.Data;
using TaldaNix.Trading;

namespace TaldaNix.TradeLog
{
	internal static class TradeLogSaver
	{
		public static void Save(TradeLogView tradeLog, WindowContext wc)
		{
			var trades = tradeLog.GetTrades();
			var ms = new MemoryStream(64);
			var bw = new BinaryWriter(ms);
			wc.Data.TradeLog = new string[trades.Count];
			for (int i = 0; i < trades.Count; ++i) {
				var t = trades[i];
				// Rewinding reuses one buffer for every record, and Base64 covers only the bytes
				// up to Position, so each string holds just the current trade.
				ms.Position = 0;
				bw.Write((byte)t.Action);
				bw.Write((byte)t.Reply.Source);
				bw.Write(t.Reply.DateTime.Ticks);
				bw.Write(t.Reply.TradeId);
				bw.Write(t.Reply.OrderId);
				bw.Write(t.Reply.Price);
				bw.Write(t.Quantity);
				wc.Data.TradeLog[i] = Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Position);
			}
		}

		public static void Load(WindowContext wc, TradeManager tmgr)
		{
			if (wc.Data.TradeLog != null && wc.Data.TradeLog.Length > 0) {
				var replies = new List<OwnTradeReply>(wc.Data.TradeLog.Length);
				// True when the log was saved on an earlier day than today.
				bool todayEnd = DateTime.Now.Date > wc.Data.TradeLogDate;
				try {
					// Reads from newest to oldest, so on an earlier day's log it stops at the
					// latest Close record and drops everything before it.
					for (int i = wc.Data.TradeLog.Length - 1; i >= 0; --i) {
						var ms = new MemoryStream(Convert.FromBase64String(wc.Data.TradeLog[i]));
						var br = new BinaryReader(ms);
						var action = (PositionAction)br.ReadByte();
						if (todayEnd && action == PositionAction.Close) break;
						// The reads mirror the write order in Save: byte, Int64 ticks, two Int64
						// values, then two Int32 values.
						replies.Add(new OwnTradeReply(
							(OwnTradeSource)br.ReadByte(), new DateTime(br.ReadInt64()),
							br.ReadInt64(), br.ReadInt64(), br.ReadInt32(), br.ReadInt32()
						));
					}
				}
				catch (Exception e) {
					// A decode failure replays nothing, and because of the early return the stored
					// strings are not cleared.
					Program.Log.Put("TradeLog load error: " + e.Message);
					return;
				}
				var request = wc.DataProvider.OwnTrades.Request;
				// Replies were collected newest first, so walking backwards replays them oldest
				// first.
				for (int i = replies.Count - 1; i >= 0; --i)
					tmgr.Position.ProcessReply(request, replies[i]);
				tmgr.SyncPosition();
			}
			// Runs also when the log was null or empty, so every completed load leaves the stored
			// log cleared.
			wc.Data.TradeLog = null;
		}
	}
}
