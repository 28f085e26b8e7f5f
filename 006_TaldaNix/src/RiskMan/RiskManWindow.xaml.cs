/*
 * Edits a RiskManager's limits in a dialog. The constructor copies each check flag, limit and
 * current value from rm into the controls. Apply copies them back and calls rm.Update.
 * UpdateControls recolors the current values and gates the lock option. Loss and drawdown limits
 * are held in rm as integer tick counts and shown as prices through viewSecurity. When rm's unlock
 * time is still ahead, the stored date is shown and no change handlers are wired.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cursors = System.Windows.Input.Cursors;

namespace TaldaNix.RiskMan {
    internal sealed partial class RiskManWindow {
        // ReSharper disable once InconsistentNaming
        private readonly RiskManager rm;
        /// <summary>
        /// Built from the price step alone, with the other constructor arguments null or zero. It
        /// converts between rm's tick counts and the displayed amounts, and it is replaced whenever
        /// the step changes.
        /// </summary>
        private Security viewSecurity;

        public RiskManWindow(RiskManager rm) {
            this.rm = rm;
            InitializeComponent();

            viewSecurity = new(null, null, null, 0, Env.Workspace.Settings.RiskManPriceStep);
            priceStep.Value = viewSecurity.Step;
            // Value is assigned before the handler is attached, so construction does not run the
            // rescaling in priceStep_ValueChanged before the limit controls are filled.
            priceStep.ValueChanged += priceStep_ValueChanged;

            totalLossCheck.IsChecked = rm.TotalLossCheck;
            InitPriceContol(totalLoss, rm.TotalLoss,
                totalLossCurrent, rm.TotalLossCurrent);

            totalLossPerLotCheck.IsChecked = rm.TotalLossPerLotCheck;
            InitPriceContol(totalLossPerLot, rm.TotalLossPerLot,
                totalLossPerLotCurrent, rm.TotalLossPerLotCurrent);

            drawdownCheck.IsChecked = rm.DrawdownCheck;
            InitPriceContol(drawdown, rm.Drawdown,
                drawdownCurrent, rm.DrawdownCurrent);

            drawdownPerLotCheck.IsChecked = rm.DrawdownPerLotCheck;
            InitPriceContol(drawdownPerLot, rm.DrawdownPerLot,
                drawdownPerLotCurrent, rm.DrawdownPerLotCurrent);

            tradeCountCheck.IsChecked = rm.TradeCountCheck;
            tradeCount.Value = rm.TradeCount;
            tradeCountCurrent.Text = rm.TradeCountCurrent.ToString();

            lossTradeCountCheck.IsChecked = rm.LossTradeCountCheck;
            lossTradeCount.Value = rm.LossTradeCount;
            lossTradeCountCurrent.Text = rm.LossTradeCountCurrent.ToString();

            lossTradeBatchCheck.IsChecked = rm.LossTradeBatchCheck;
            lossTradeBatch.Value = rm.LossTradeBatch;
            lossTradeBatchCurrent.Text = rm.LossTradeBatchCurrent.ToString();

            // Apply stores the unlock time with ToUniversalTime, so it is converted back here. Its
            // hour and minute fill the reset fields in both branches.
            var unlockTime = rm.UnlockDateTime.ToLocalTime();
            var now = DateTime.Now;
            resetHour.Value = unlockTime.Hour;
            resetMin.Value = unlockTime.Minute;

            // A future unlock time means a lock is active. The stored date is shown and nothing
            // else is wired, so edits cause no recoloring, and buttonOk is enabled only in the
            // other branch.
            if (unlockTime > now) {
                changeBlock.IsChecked = true;
                dateDay.Value = unlockTime.Day;
                dateMonth.SelectedIndex = unlockTime.Month - 1;
                dateYear.Value = unlockTime.Year;
            }
            else {
                InitCheck(totalLossCheck);
                InitCheck(totalLossPerLotCheck);
                InitCheck(drawdownCheck);
                InitCheck(drawdownPerLotCheck);
                InitCheck(tradeCountCheck);
                InitCheck(lossTradeCountCheck);
                InitCheck(lossTradeBatchCheck);

                totalLoss.ValueChanged += UpdateControls;
                totalLossPerLot.ValueChanged += UpdateControls;
                drawdown.ValueChanged += UpdateControls;
                drawdownPerLot.ValueChanged += UpdateControls;
                tradeCount.ValueChanged += UpdateControls;
                lossTradeCount.ValueChanged += UpdateControls;
                lossTradeBatch.ValueChanged += UpdateControls;

                DateTime defUnlockDate;
                
                // The default unlock date is this week's Friday, or today on a Friday. For
                // Wednesday, 5 − 3 = 2 days ahead, and Sunday gives 5. Saturday would give −1, a
                // past day, so it jumps 6 days to the next Friday.
                if (now.DayOfWeek == DayOfWeek.Saturday)
                    defUnlockDate = now.AddDays(6);
                else
                    defUnlockDate = now.AddDays((int)DayOfWeek.Friday - (int)now.DayOfWeek);

                dateDay.Value = defUnlockDate.Day;
                dateMonth.SelectedIndex = defUnlockDate.Month - 1;
                dateYear.Value = defUnlockDate.Year;
                
                dateMonth.SelectionChanged += UpdateMaxDayOfMonth;
                dateYear.ValueChanged += UpdateMaxDayOfMonth;
                // Called once directly, so the day limit matches the default month before the user
                // changes anything.
                UpdateMaxDayOfMonth(this, EventArgs.Empty);

                buttonOk.IsEnabled = true;
            }
            UpdateControls(this, EventArgs.Empty);
        }
        
        private void priceStep_ValueChanged(object sender,
            Windows.Controls.ValueChangedEventArgs e)
        {
            // The old step turns each displayed limit back into ticks, and the new step turns
            // those same tick counts into new displayed amounts. The stored limits therefore keep
            // their tick values while their displayed prices change.
            var oldSecurity = viewSecurity;
            viewSecurity = new(null, null, null, 0, priceStep.Value);
            Env.Workspace.Settings.RiskManPriceStep = viewSecurity.Step;
            
            InitPriceContol(totalLoss, oldSecurity.GetTicks(totalLoss.Value),
                totalLossCurrent, rm.TotalLossCurrent);
            
            InitPriceContol(totalLossPerLot, oldSecurity.GetTicks(totalLossPerLot.Value),
                totalLossPerLotCurrent, rm.TotalLossPerLotCurrent);
            
            InitPriceContol(drawdown, oldSecurity.GetTicks(drawdown.Value),
                drawdownCurrent, rm.DrawdownCurrent);

            InitPriceContol(drawdownPerLot, oldSecurity.GetTicks(drawdownPerLot.Value), 
                drawdownPerLotCurrent, rm.DrawdownPerLotCurrent);
        }

        /// <summary>
        /// Both events are needed, because checking and unchecking each change whether the value is
        /// compared and whether locking is allowed.
        /// </summary>
        private void InitCheck(CheckBox cb) {
            cb.Checked += UpdateControls;
            cb.Unchecked += UpdateControls;
        }

        /// <summary>
        /// Precision, minimum and increment come from the current step, so a limit cannot go below
        /// one step and moves in whole steps. The tick count value is shown as a price, and cvalue
        /// is shown as text.
        /// </summary>
        private void InitPriceContol(Windows.Controls.NumUpDown control, int value,
            TextBlock ccontrol, double cvalue)
        {
            control.DecimalPlaces = viewSecurity.Precision;
            control.MinValue = viewSecurity.Step;
            control.Increment = viewSecurity.Step;
            control.Value = viewSecurity.GetPrice(value);
            ccontrol.Text = viewSecurity.GetString(cvalue);
        }

        private void UpdateCurrent(CheckBox cb, Windows.Controls.NumUpDown control, TextBlock ccontrol,
            double cvalue)
        {
            // Red marks a checked limit that its current value has reached. For a limit of 500, a
            // current value of 500 turns red and 499 stays gray. Unchecked limits stay gray
            // whatever the value.
            if (cb.IsChecked == true && control.Value <= cvalue) {
                ccontrol.Foreground = Brushes.Red;
            }
            else {
                ccontrol.Foreground = Brushes.Gray;
            }
        }

        private void UpdateControls(object sender, EventArgs e) {
            // Price limits are compared after converting rm's current values with the same
            // viewSecurity, so both sides are in displayed units. Count limits are compared
            // directly.
            UpdateCurrent(totalLossCheck, totalLoss, totalLossCurrent,
                viewSecurity.GetPrice(rm.TotalLossCurrent));

            UpdateCurrent(totalLossPerLotCheck, totalLossPerLot, totalLossPerLotCurrent,
                viewSecurity.GetPrice(rm.TotalLossPerLotCurrent));

            UpdateCurrent(drawdownCheck, drawdown, drawdownCurrent,
                viewSecurity.GetPrice(rm.DrawdownCurrent));

            UpdateCurrent(drawdownPerLotCheck, drawdownPerLot, drawdownPerLotCurrent,
                viewSecurity.GetPrice(rm.DrawdownPerLotCurrent));

            UpdateCurrent(tradeCountCheck, tradeCount, tradeCountCurrent, rm.TradeCountCurrent);
            UpdateCurrent(lossTradeCountCheck, lossTradeCount, lossTradeCountCurrent,
                rm.LossTradeCountCurrent);

            UpdateCurrent(lossTradeBatchCheck, lossTradeBatch, lossTradeBatchCurrent,
                rm.LossTradeBatchCurrent);

            locking.IsEnabled =
                totalLossCheck.IsChecked == true ||
                totalLossPerLotCheck.IsChecked == true ||
                drawdownCheck.IsChecked == true ||
                drawdownPerLotCheck.IsChecked == true ||
                tradeCountCheck.IsChecked == true ||
                lossTradeCountCheck.IsChecked == true ||
                lossTradeBatchCheck.IsChecked == true;

            // With no limit checked there is nothing to lock, so a pending lock choice is cleared
            // along with disabling it.
            if (!locking.IsEnabled)
                changeBlock.IsChecked = false;
        }

        private void UpdateMaxDayOfMonth(object sender, EventArgs e) {
            // With no month selected, DaysInMonth has no valid month number. Otherwise the day
            // maximum follows month and year, so February allows 29 in a leap year and 28
            // otherwise.
            if (dateMonth.SelectedIndex < 0)
                return;
            dateDay.MaxValue = DateTime.DaysInMonth((int)dateYear.Value, dateMonth.SelectedIndex + 1);
        }

        private void Apply(object sender, RoutedEventArgs e) {
            // A date needs a selected month. Without one, Apply does nothing and the dialog stays
            // open.
            if (dateMonth.SelectedIndex < 0)
                return;

            var unlockTime = new DateTime((int)dateYear.Value, dateMonth.SelectedIndex + 1,
                (int)dateDay.Value, (int)resetHour.Value, (int)resetMin.Value, 0,
                DateTimeKind.Local);

            if (changeBlock.IsChecked == true) {
                // The confirmation defaults to No, and any answer other than Yes leaves the dialog
                // open with nothing written to rm.
                if (MessageBox.Show(this, "Задана блокировка возможности изменения настроек\n" +
                        "риск-менеджера. После ее активации будет невозможно\n" +
                        "изменить данные настройки до " +
                        unlockTime.ToString("dd/MM/yyyy HH:mm") + ".\n\n" +
                        "Вы уверены, что хотите включить блокировку?",
                        "Внимание!", MessageBoxButton.YesNo, MessageBoxImage.Exclamation,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            else {
                var now = DateTime.Now;
                // Without a lock, the unlock time moves to yesterday at the chosen hour and
                // minute, so it is already past. The time of day is kept for the reset fields that
                // the constructor reads back; for example, a reset at 18:30 is stored as yesterday
                // at 18:30 local time.
                unlockTime = now.Date.AddDays(-1) + unlockTime.TimeOfDay;
            }

            rm.TotalLossCheck = totalLossCheck.IsChecked == true;
            rm.TotalLoss = viewSecurity.GetTicks(totalLoss.Value);

            rm.TotalLossPerLotCheck = totalLossPerLotCheck.IsChecked == true;
            rm.TotalLossPerLot = viewSecurity.GetTicks(totalLossPerLot.Value);

            rm.DrawdownCheck = drawdownCheck.IsChecked == true;
            rm.Drawdown = viewSecurity.GetTicks(drawdown.Value);

            rm.DrawdownPerLotCheck = drawdownPerLotCheck.IsChecked == true;
            rm.DrawdownPerLot = viewSecurity.GetTicks(drawdownPerLot.Value);

            rm.TradeCountCheck = tradeCountCheck.IsChecked == true;
            rm.TradeCount = (int)tradeCount.Value;

            rm.LossTradeCountCheck = lossTradeCountCheck.IsChecked == true;
            rm.LossTradeCount = (int)lossTradeCount.Value;

            rm.LossTradeBatchCheck = lossTradeBatchCheck.IsChecked == true;
            rm.LossTradeBatch = (int)lossTradeBatch.Value;

            rm.UnlockDateTime = unlockTime.ToUniversalTime();

            // Update is called only after every property and the unlock time have been assigned.
            rm.Update();

            DialogResult = true;
            Close();
        }
    }
}
