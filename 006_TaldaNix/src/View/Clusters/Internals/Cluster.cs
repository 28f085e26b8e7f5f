/*
 * Builds one time-stamped footprint cluster as a WPF visual, with a body child plus one cell child
 * per price level that received deals. Add routes each deal into the cell for its price and
 * updates the cluster totals and price range. It also keeps Extremums for the largest buy, sell
 * and total cell volumes, and when auto fill volume is on, a new maximum rescales every cell.
 * Setup swaps in new bases and settings and recomputes each cell's offset from the view manager.
 */
namespace TaldaNix.View.Clusters.Internals
{
    using Data;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using Workspace.ClusterSet;

    internal sealed class Cluster : ContainerVisual
    {
        public readonly DateTime DateTime;

        private CCellBasis cellBasis;
        private ClusterSetSettings s;
        private readonly ViewManager vmgr;

        private readonly CBody body;
        private readonly Dictionary<int, CCell> cells;
        private readonly Extremums extremums;

        public int Volume { get; private set; }
        public int Ticks { get; private set; }
        public int Bought { get; private set; }
        public int Sold { get; private set; }
        public int Delta { get; private set; }
        public int MinPrice { get; private set; }
        public int MaxPrice { get; private set; }
        public int OIChange { get; private set; }

        public Cluster(CCellBasis cellBasis, CBodyBasis bodyBasis, ClusterSetSettings s, ViewManager vmgr,
            DateTime dateTime, int openPrice)
        {
            this.cellBasis = cellBasis;
            this.s = s;
            this.vmgr = vmgr;
            this.DateTime = dateTime;
            // Min starts at int.MaxValue and Max at int.MinValue so the first deal sets both;
            // until then MinPrice > MaxPrice.
            this.MinPrice = int.MaxValue;
            this.MaxPrice = int.MinValue;

            this.Children.Add(this.body = new CBody(vmgr, openPrice, ref bodyBasis));
            this.cells = new Dictionary<int, CCell>();
            this.extremums = new Extremums();
        }

        /// <summary>
        /// Compares a cell's new side total with the side extremum: a smaller value is ignored, a
        /// tie adds the cell, and a larger value replaces it. Cells are rescaled only in centered
        /// sell-buy mode and only if the new maximum also beats the opposite side's maximum. For
        /// example, sold rising from 30 to 35 while bought is 40 sets the extremum but does not
        /// rescale.
        /// </summary>
        private void CheckBuySellExtremum(Extremum e, uint value, CCell cell, uint opposite)
        {
            if (e.Value > value)
                return;

            if (e.Value == value)
            {
                e.AddCell(cell);
                return;
            }

            e.Set(value, cell);

            if (this.s.CellFillAutoVolume && this.s.CellFill == CellFill.CenteredSellBuy && value > opposite)
                foreach (CCell c in this.cells.Values)
                    c.SetFillVolume(value);
        }

        public void Add(Deal deal, int oiChange)
        {
            CCell cell;
            if (!this.cells.TryGetValue(deal.Price, out cell))
            {
                // The new cell gets its existing neighbours one price step above and below, left
                // null when absent.
                CCell cellAbove, cellBelow;
                this.cells.TryGetValue(deal.Price + 1, out cellAbove);
                this.cells.TryGetValue(deal.Price - 1, out cellBelow);

                cell = new CCell(this.cellBasis, this.s, this.vmgr, this.extremums, cellAbove, cellBelow);
                // Vertical placement comes from the view manager's price mapping.
                cell.Offset = new Vector(0, this.vmgr.PriceOffset(deal.Price));
                this.cells.Add(deal.Price, cell);
                this.Children.Add(cell);
            }

            // Deals of unknown side add to Volume, Ticks and OIChange but leave Bought, Sold and
            // Delta alone and touch no side extremum.
            switch(deal.Type)
            {
            case DealType.Buy:
                cell.AddBuy((uint)deal.Volume, oiChange);
                this.Bought += deal.Volume;
                this.Delta += deal.Volume;

                // cell.Bought is read after AddBuy, so the extremum sees the cell's updated total.
                this.CheckBuySellExtremum(this.extremums.Bought, cell.Bought, cell, this.extremums.Sold.Value);
                break;

            case DealType.Sell:
                cell.AddSell((uint)deal.Volume, oiChange);
                this.Sold += deal.Volume;
                this.Delta -= deal.Volume;
                this.CheckBuySellExtremum(this.extremums.Sold, cell.Sold, cell, this.extremums.Bought.Value);
                break;

            default:
                cell.AddUnknown((uint)deal.Volume, oiChange);
                break;
            }

            this.Volume += deal.Volume;
            this.Ticks++;
            this.OIChange += oiChange;
            if (deal.Price < this.MinPrice)
                this.MinPrice = deal.Price;
            if (deal.Price > this.MaxPrice)
                this.MaxPrice = deal.Price;
            this.body.SetLastPrice(deal.Price);

            // The total-volume check runs last, so returning early on a tie skips nothing.
            // Rescaling by total volume applies in every fill mode except centered sell-buy, which
            // rescales by the side extremums instead.
            if (this.extremums.Volume.Value <= cell.Volume)
            {
                if (this.extremums.Volume.Value == cell.Volume) {
                    this.extremums.Volume.AddCell(cell);
                    return;
                }

                this.extremums.Volume.Set(cell.Volume, cell);

                if (this.s.CellFillAutoVolume && this.s.CellFill != CellFill.CenteredSellBuy) {
                    foreach (CCell c in this.cells.Values) {
                        c.SetFillVolume(cell.Volume);
                    }
                }
            }
        }

        /// <summary>
        /// OI changes apply only to existing price levels; for a price without a cell, the change
        /// is dropped and the cluster total stays unchanged.
        /// </summary>
        public void AddOIChange(int price, int oiChange)
        {
            CCell cell;
            if (!this.cells.TryGetValue(price, out cell))
                return;

            cell.AddOIChange(oiChange);
            this.OIChange += oiChange;
        }

        public void Setup(CCellBasis cellBasis, ref CBodyBasis bodyBasis, ClusterSetSettings s)
        {
            this.cellBasis = cellBasis;
            this.s = s;

            foreach (var item in this.cells)
            {
                item.Value.Setup(cellBasis, s);
                // Offsets are recomputed from each stored price key, so cells follow any new price
                // mapping in the view manager.
                item.Value.Offset = new Vector(0d, this.vmgr.PriceOffset(item.Key));
            }
            this.body.Setup(ref bodyBasis);
        }
    }
}
