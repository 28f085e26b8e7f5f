/*
 * A dialog that either resets the trade manager's state or books a manual trade into the position.
 * A reset can also clear the trade log and its statistics, and both choices are stored in
 * workspace settings for the next time the dialog opens. A manual trade is turned into whole ticks
 * and fed to the position as one or two OwnTradeReply records, so that their total matches price
 * times quantity. SyncPosition is called afterwards.
 */
using System;
using System.Windows;
using TaldaNix.Context;
using TaldaNix.Data;
using TaldaNix.Trading;
using TaldaNix.TradeLog;
using TaldaNix.Windows.Controls;

namespace TaldaNix.Windows
{
	internal sealed partial class PosEditWindow : Window
	{
		private readonly WindowContext wc;
		private readonly TradeManager tmgr;
		private readonly TradeLogView tradeLog;

		public PosEditWindow(WindowContext wc, TradeManager tmgr, TradeLogView tradeLog)
		{
			InitializeComponent();
			this.wc = wc;
			this.tmgr = tmgr;
			this.tradeLog = tradeLog;

			clearLog.IsChecked = Env.Workspace.Settings.PosEditClearLog;
			clearStat.IsChecked = Env.Workspace.Settings.PosEditClearStat;

			tquantity.ValueChanged += new ValueChangedEventHandler(TQuantityChanged);
			// Called once by hand so the price precision matches the initial quantity before the
			// user edits it.
			TQuantityChanged(this, EventArgs.Empty);

			// Starts the price at the mid of ask and bid. If that rounds to 0 (for example, no
			// quotes yet), it falls back to the average position price.
			double midPrice = Math.Round((wc.DataProvider.LastQuotes.Ask + wc.DataProvider.LastQuotes.Bid) / 2d);
			if (midPrice == 0)
				midPrice = Math.Round(tmgr.AvgPosPrice);
			tprice.Value = wc.Settings.Security.GetPrice(midPrice);
			tprice.Increment = wc.Settings.Security.Step;
		}

		private void TQuantityChanged(object sender, EventArgs e)
		{
			// Sets extra decimal places for the price. For Step 0.01, 1 - (-2) = 3 is capped to 1.
			// For Step 1 and quantity 150, 1 + 2 = 3 extra places. Negative results are clamped to
			// 0.
			int d = 1 - (int)Math.Log10(wc.Settings.Security.Step);
			if (d > 1)
				d = 1;
			if (tquantity.Value != 0)
				d += (int)Math.Log10(Math.Abs(tquantity.Value));
			if (d < 0)
				d = 0;
			tprice.DecimalPlaces = wc.Settings.Security.Precision + d;
		}

		private void Apply(object sender, RoutedEventArgs e)
		{
			if (clear.IsChecked == true) {
				tmgr.DropState();
				if (clearLog.IsChecked == true) {
					Env.Workspace.Settings.PosEditClearLog = true;
					tradeLog.Clear();
				}
				else
					Env.Workspace.Settings.PosEditClearLog = false;
				if (clearStat.IsChecked == true) {
					Env.Workspace.Settings.PosEditClearStat = true;
					tradeLog.ClearStat();
				}
				else
					Env.Workspace.Settings.PosEditClearStat = false;
			}
			else {
				int quantity;
				// If neither buy nor sell is checked, the method returns and the dialog stays
				// open.
				if (tbuy.IsChecked == true)
					quantity = (int)tquantity.Value;
				else if (tsell.IsChecked == true)
					quantity = -(int)tquantity.Value;
				else
					return;

				// Converts the total value into whole ticks, with the sign of the quantity carried
				// in. A result of 0 leaves the dialog open.
				int tickTotal = wc.Settings.Security.GetTicks(tprice.Value * quantity);
				if (tickTotal == 0)
					return;
				// Splits the total over the quantity. For quantity 3 and 10 ticks: tick 3, tickCh
				// 1, quantityCh 2, so 2×3 + 1×4 = 10. For quantity -3 and -10 ticks: tick 3,
				// tickCh -1, quantityCh -2, so -6 - 4 = -10.
				int tick = tickTotal / quantity;
				int tickCh = tickTotal - tick * quantity;
				int quantityCh = quantity - tickCh;
				DateTime exTime = tmgr.GetExchDateTime();

				tmgr.Position.ProcessReply(wc.DataProvider.OwnTrades.Request,
					new OwnTradeReply(
						OwnTradeSource.Manual,
						exTime,
						0,
						0,
						tick,
						quantityCh));
				// A second record at tick + 1 is needed only when the total does not divide
				// evenly.
				if (tickCh != 0)
					tmgr.Position.ProcessReply(wc.DataProvider.OwnTrades.Request,
						new OwnTradeReply(
							OwnTradeSource.Manual,
							exTime,
							0,
							0,
							tick + 1,
							tickCh));
				tmgr.SyncPosition();
			}
			// DialogResult is true only after a reset or a booked trade.
			DialogResult = true;
			Close();
		}
	}
}
