/*
 * Edits one ClusterSetSettings in a modal dialog: the constructor copies the settings into the
 * controls, the handlers keep the controls consistent with each other during editing, and
 * buttonOk_Click writes the controls back and closes with DialogResult true. The handlers never
 * write to cs, and cell texts are edited as clones wrapped in CellTextItem, so cancelling leaves
 * cs unchanged. Cluster size is shown as a price for the Range base and stored as ticks. For that
 * reason clusterBase_SelectionChanged rescales the spinner whenever the base switches into or out
 * of Range.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

using TaldaNix.View.Clusters;
using TaldaNix.Windows.Controls;
using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.Windows.Config.Clusters
{

internal sealed partial class ClustersWindow : Window
{
    private ClusterSetSettings cs;
    private Security security;
    private ObservableCollection<CellTextItem> cellTextItems;

    /// <summary>
    /// Starts at a value outside the enum, so the first selection change always counts as a change
    /// of base.
    /// </summary>
    private ClusterBase lastClusterBase = (ClusterBase)(-1);


    public ClustersWindow(ClusterSetSettings cs, Security security)
    {
        this.cs = cs;
        this.security = security;

        InitializeComponent();
        // Attached here, not in the xaml: MinValue="1" already changes the value while the xaml
        // loads, before cellFillVolume2, which the handler reads, exists.
        cellFillVolume1.ValueChanged += cellFillVolume1_ValueChanged;

        csName.Text = cs.Name;
        clusterBase.SelectedValue = cs.ClusterBase;
        // For Range the stored tick count is shown as a price; other bases show the stored integer
        // as is.
        clusterSize.Value = cs.ClusterBase == ClusterBase.Range
            ? security.GetPrice(cs.ClusterSize) : cs.ClusterSize;
        maxCount.Value = cs.MaxCount;

        showGrid.IsChecked = cs.ShowGrid;
        showBack.IsChecked = cs.ShowBack;

        // A set's legend is always Volume, the first item, as legend_SelectionChanged keeps it.
        legend.SelectedIndex = 0;
        lVolume.IsChecked = cs.Legend.Volume;
        lTicks.IsChecked = cs.Legend.Ticks;
        lBought.IsChecked = cs.Legend.Bought;
        lSold.IsChecked = cs.Legend.Sold;
        lBoughtPct.IsChecked = cs.Legend.BoughtPct;
        lSoldPct.IsChecked = cs.Legend.SoldPct;
        lDelta.IsChecked = cs.Legend.Delta;
        lDeltaPct.IsChecked = cs.Legend.DeltaPct;
        lAvgVolume.IsChecked = cs.Legend.AvgVolume;
        lRange.IsChecked = cs.Legend.Range;
        lOIChange.IsChecked = cs.Legend.OIChange;
        lHours.IsChecked = cs.Legend.Hours;
        lMinutes.IsChecked = cs.Legend.Minutes;
        lSeconds.IsChecked = cs.Legend.Seconds;
        lBackOpacityDelta.Value = cs.Legend.BackOpacityDelta;

        cellTextItems = new ObservableCollection<CellTextItem>();

        // Cell texts are cloned, so edits in the grid stay off cs until OK copies them back.
        foreach (CellText ct in cs.CellTexts)
            cellTextItems.Add(new CellTextItem(ct.Clone()));

        cellTextGrid.ItemsSource = cellTextItems;

        cellFill.SelectedValue = cs.CellFill;
        cellFillVolume1.Value = cs.CellFillVolume1;
        cellFillVolume2.Value = cs.CellFillVolume2;
        cellFillAutoVolume.IsChecked = cs.CellFillAutoVolume;

        // Delta and CenteredSellBuy share the single CellFillOpacity setting; only the spinner for
        // the active mode gets the stored value, and the other one gets its default of 500 or 25.
        switch (cs.CellFill) {
            case CellFill.Delta:
                fillOpacityDelta.Value = cs.CellFillOpacity;
                fillOpacityAvgDeal.Value = 25;
                break;

            case CellFill.CenteredSellBuy:
                fillOpacityDelta.Value = 500;
                fillOpacityAvgDeal.Value = cs.CellFillOpacity;
                break;

            default:
                fillOpacityDelta.Value = 500;
                fillOpacityAvgDeal.Value = 25;
                break;
            }
        }


    private void csName_TextChanged(object sender, TextChangedEventArgs e)
    {
        // OK stays disabled while the name is empty.
        buttonOk.IsEnabled = csName.Text.Length > 0;
        }


    private void clusterBase_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ClusterBase cb = (ClusterBase)clusterBase.SelectedIndex;

        if (lastClusterBase != cb) {
            if (cb == ClusterBase.Range) {
                // Reads the integer value as a count of the last decimal place; with Precision 2 a
                // value of 150 becomes 1.50, and the step becomes the security's Step.
                double size = clusterSize.Value / Math.Pow(10, security.Precision);

                clusterSize.DecimalPlaces = security.Precision;
                clusterSize.Increment = security.Step;
                clusterSize.Value = size;

                // Re-applies the minimum, because the rescaled value may now be below the new
                // increment; the handler does not read its event args, so null is passed.
                clusterSize_ValueChanged(sender, null);
                }
            else if (lastClusterBase == ClusterBase.Range) {
                // Reverses the Range scaling using the decimal places still set, turning 1.50 at 2
                // places back into 150 before returning to whole numbers.
                clusterSize.Value *= Math.Pow(10, clusterSize.DecimalPlaces);
                clusterSize.DecimalPlaces = 0;
                clusterSize.Increment = 1;
                }

            lastClusterBase = cb;
            }
        }


    private void clusterSize_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        // Keeps the size at least one increment, so it never reaches zero or goes negative.
        if (clusterSize.Value < clusterSize.Increment)
            clusterSize.Value = clusterSize.Increment;
        }


    private void legend_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        legend.SelectedIndex = 0;
        }


    private void timeLegendSwitched(object sender, RoutedEventArgs e)
    {
        // The back opacity delta is editable only while at least one time legend (hours, minutes
        // or seconds) is checked.
        lBackOpacityDelta.IsEnabled = lHours.IsChecked == true
            || lMinutes.IsChecked == true
            || lSeconds.IsChecked == true;
        }


    private void GridComboBoxLoaded(object sender, RoutedEventArgs e)
    {
        ComboBox cb = sender as ComboBox;

        if (cb != null) {
            // Opens the drop-down as soon as a grid combo box is loaded. Each time the drop-down
            // closes, the whole row edit is committed, so a choice takes effect without leaving
            // the row. Every load attaches another handler to that combo box.
            cb.IsDropDownOpen = true;
            cb.DropDownClosed += (s, args) =>
                cellTextGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
        }


    private void cellTextGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        buttonDeleteText.IsEnabled = buttonUpText.IsEnabled = buttonDownText.IsEnabled
            = cellTextGrid.SelectedIndex >= 0;
        }


    private void buttonAddText_Click(object sender, RoutedEventArgs e)
    {
        CellTextItem item;

        // With a row selected, the new row is built from that row's data; otherwise it starts from
        // a default CellText.
        if (cellTextGrid.SelectedIndex >= 0)
            item = new CellTextItem(cellTextItems[cellTextGrid.SelectedIndex].GetData());
        else
            item = new CellTextItem(new CellText());

        cellTextItems.Add(item);
        DataGridHelper.SelectAndFocus(cellTextGrid, item);
        }


    private void buttonDeleteText_Click(object sender, RoutedEventArgs e)
    {
        // Removing a row moves SelectedIndex to the next selected row or to -1, so the loop
        // deletes every selected row.
        while (cellTextGrid.SelectedIndex >= 0)
            cellTextItems.RemoveAt(cellTextGrid.SelectedIndex);
        }


    private void buttonUpText_Click(object sender, RoutedEventArgs e)
    {
        DataGridHelper.MoveSelectedItemsUp<CellTextItem>(cellTextGrid, cellTextItems);
        }


    private void buttonDownText_Click(object sender, RoutedEventArgs e)
    {
        DataGridHelper.MoveSelectedItemsDown<CellTextItem>(cellTextGrid, cellTextItems);
        }


    /// <summary>
    /// Takes plain EventArgs, so it can handle events that have different argument types. In the
    /// single-threshold modes Volume1 is editable only while automatic volume is off. Only Double
    /// uses both thresholds, and each opacity spinner belongs to exactly one mode.
    /// </summary>
    private void UpdateFillControls(object sender, EventArgs e)
    {
        switch ((CellFill)cellFill.SelectedIndex) {
            case CellFill.Double:
                cellFillVolume1.IsEnabled = true;
                cellFillVolume2.IsEnabled = true;
                cellFillAutoVolume.IsEnabled = false;
                fillOpacityDelta.IsEnabled = false;
                fillOpacityAvgDeal.IsEnabled = false;
                break;

            case CellFill.Delta:
                cellFillVolume1.IsEnabled = cellFillAutoVolume.IsChecked != true;
                cellFillVolume2.IsEnabled = false;
                cellFillAutoVolume.IsEnabled = true;
                fillOpacityDelta.IsEnabled = true;
                fillOpacityAvgDeal.IsEnabled = false;
                break;

            case CellFill.BalanceBuySell:
            case CellFill.BalanceSellBuy:
                cellFillVolume1.IsEnabled = cellFillAutoVolume.IsChecked != true;
                cellFillVolume2.IsEnabled = false;
                cellFillAutoVolume.IsEnabled = true;
                fillOpacityDelta.IsEnabled = false;
                fillOpacityAvgDeal.IsEnabled = false;
                break;

            case CellFill.CenteredSellBuy:
                cellFillVolume1.IsEnabled = cellFillAutoVolume.IsChecked != true;
                cellFillVolume2.IsEnabled = false;
                cellFillAutoVolume.IsEnabled = true;
                fillOpacityDelta.IsEnabled = false;
                fillOpacityAvgDeal.IsEnabled = true;
                break;

            default:
                cellFillVolume1.IsEnabled = false;
                cellFillVolume2.IsEnabled = false;
                cellFillAutoVolume.IsEnabled = false;
                fillOpacityDelta.IsEnabled = false;
                fillOpacityAvgDeal.IsEnabled = false;
                break;
            }
        }


    private void cellFillVolume1_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        // Keeps Volume1 <= Volume2: raising Volume1 to 300 while Volume2 is 200 pushes Volume2 up
        // to 300.
        if (cellFillVolume2.Value < cellFillVolume1.Value)
            cellFillVolume2.Value = cellFillVolume1.Value;
        }


    private void cellFillVolume2_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        // The mirror rule: lowering Volume2 to 100 while Volume1 is 200 pulls Volume1 down to 100.
        if (cellFillVolume1.Value > cellFillVolume2.Value)
            cellFillVolume1.Value = cellFillVolume2.Value;
        }


    private void buttonOk_Click(object sender, RoutedEventArgs e)
    {
        cs.Name = csName.Text;

        // When nothing valid is selected, the previous base is kept.
        if (clusterBase.SelectedValue is ClusterBase)
            cs.ClusterBase = (ClusterBase)clusterBase.SelectedValue;

        // The conversion depends on the base just saved: Range turns the price back into ticks,
        // and other bases truncate the spinner to an int.
        if (cs.ClusterBase == ClusterBase.Range)
            cs.ClusterSize = security.GetTicks(clusterSize.Value);
        else
            cs.ClusterSize = (int)clusterSize.Value;

        cs.MaxCount = (int)maxCount.Value;

        cs.ShowGrid = showGrid.IsChecked == true;
        cs.ShowBack = showBack.IsChecked == true;

        cs.Legend.Volume = lVolume.IsChecked == true;
        cs.Legend.Ticks = lTicks.IsChecked == true;
        cs.Legend.Bought = lBought.IsChecked == true;
        cs.Legend.Sold = lSold.IsChecked == true;
        cs.Legend.BoughtPct = lBoughtPct.IsChecked == true;
        cs.Legend.SoldPct = lSoldPct.IsChecked == true;
        cs.Legend.Delta = lDelta.IsChecked == true;
        cs.Legend.DeltaPct = lDeltaPct.IsChecked == true;
        cs.Legend.AvgVolume = lAvgVolume.IsChecked == true;
        cs.Legend.Range = lRange.IsChecked == true;
        cs.Legend.OIChange = lOIChange.IsChecked == true;
        cs.Legend.Hours = lHours.IsChecked == true;
        cs.Legend.Minutes = lMinutes.IsChecked == true;
        cs.Legend.Seconds = lSeconds.IsChecked == true;
        cs.Legend.BackOpacityDelta = (int)lBackOpacityDelta.Value;

        cs.CellTexts = new CellText[cellTextItems.Count];

        for (int i = 0; i < cellTextItems.Count; i++)
            cs.CellTexts[i] = cellTextItems[i].GetData();

        if (cellFill.SelectedValue is CellFill)
            cs.CellFill = (CellFill)cellFill.SelectedValue;

        cs.CellFillVolume1 = (int)cellFillVolume1.Value;
        cs.CellFillVolume2 = (int)cellFillVolume2.Value;
        // Double mode never stores automatic volume, even if the hidden check box is still
        // checked.
        cs.CellFillAutoVolume = cs.CellFill != CellFill.Double
            && cellFillAutoVolume.IsChecked == true;

        // Only the active mode's spinner is saved; every other mode resets the shared opacity to
        // 500.
        switch (cs.CellFill) {
            case CellFill.Delta:
                cs.CellFillOpacity = (int)fillOpacityDelta.Value;
                break;

            case CellFill.CenteredSellBuy:
                cs.CellFillOpacity = (int)fillOpacityAvgDeal.Value;
                break;

            default:
                cs.CellFillOpacity = 500;
                break;
            }

        DialogResult = true;
        Close();
        }


    private void MarkNoneChecked(object sender, RoutedEventArgs e)
    {
        // Each mark radio button in a row template sets the matching flag on its row's item, found
        // through DataContext. The event is ignored when the sender or its data context has
        // another type.
        RadioButton rb = sender as RadioButton;
        if (rb == null)
            return;

        CellTextItem item = rb.DataContext as CellTextItem;
        if (item == null)
            return;

        item.IsMarkNone = true;
        }


    private void MarkMaximumChecked(object sender, RoutedEventArgs e)
    {
        RadioButton rb = sender as RadioButton;
        if (rb == null)
            return;

        CellTextItem item = rb.DataContext as CellTextItem;
        if (item == null)
            return;

        item.IsMarkMaximum = true;
        }


    private void MarkBoughtChecked(object sender, RoutedEventArgs e)
    {
        RadioButton rb = sender as RadioButton;
        if (rb == null)
            return;

        CellTextItem item = rb.DataContext as CellTextItem;
        if (item == null)
            return;

        item.IsMarkBought = true;
        }


    private void MarkSoldChecked(object sender, RoutedEventArgs e)
    {
        RadioButton rb = sender as RadioButton;
        if (rb == null)
            return;

        CellTextItem item = rb.DataContext as CellTextItem;
        if (item == null)
            return;

        item.IsMarkSold = true;
        }


    private void BoughtMarkRatioChanged(object sender, ValueChangedEventArgs e)
    {
        // Copies the spinner's value to its row's item, found the same way as for the mark radio
        // buttons.
        NumUpDown nud = sender as NumUpDown;
        if (nud == null)
            return;

        CellTextItem item = nud.DataContext as CellTextItem;
        if (item == null)
            return;

        item.BoughtMarkRatio = nud.Value;
        }


    private void SoldMarkRatioChanged(object sender, ValueChangedEventArgs e)
    {
        NumUpDown nud = sender as NumUpDown;
        if (nud == null)
            return;

        CellTextItem item = nud.DataContext as CellTextItem;
        if (item == null)
            return;

        item.SoldMarkRatio = nud.Value;
        }

    } // sealed partial class

} // namespace
