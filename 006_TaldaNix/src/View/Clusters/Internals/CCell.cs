/*
 * Accumulates trade statistics for one price cell of a cluster column and draws them as a
 * DrawingVisual: fill bars chosen by the CellFill setting, plus text from the basis's printers.
 * Add calls change the counters and only queue a redraw on Refresher.Fast, so a burst of trades
 * collapses into a single Refresh. Cells of a group form a doubly linked list through cellAbove
 * and cellUnder and share one Extremums object. That object feeds the automatic fill volume and
 * the maximum marks. Marks that depend on neighbours make a redraw of one cell ask the adjacent
 * cell whether its own mark has flipped.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.View.Clusters.Internals {
	/// <summary>
	/// Ячейка кластерного столбца.
	/// </summary>
	internal sealed class CCell: DrawingVisual {
		private CCellBasis b;
		private ClusterSetSettings s;
		private readonly ViewManager vmgr;
		/// <summary>
		/// Set while a Refresh is waiting in the queue. Refresh clears it first, so the next change
		/// queues another one.
		/// </summary>
		private bool refreshEnqueued = false;
		// - Экстремумы кластерной группы
		private readonly Extremums extremums;
		// - Ячейки группы выше и ниже
		private CCell cellAbove;
		private CCell cellUnder;
		// - Надо ли перерисовывать волюм в верхней/нижней ячейках?
		private bool boughtMarked = false;
		/// <summary>
		/// boughtMarked holds the SoldUnder highlight and soldMarked the BoughtAbove one, as last
		/// drawn. The Check methods compare these flags with a fresh comparison to decide whether a
		/// redraw is needed.
		/// </summary>
		private bool soldMarked = false;
		// - Свойства и переменные линейной заливки
		private uint fillVolume;
		/// <summary>
		/// Refresh draws into this visual. RenderOpen replaces everything previously drawn into a
		/// visual, so once a background exists, output must be a separate child.
		/// </summary>
		private DrawingVisual output;
		private DrawingVisual sep;
		/// <summary>
		/// Both rectangles keep the X and Height set in Initialize. Refresh rewrites only their
		/// widths and, in the split modes, fillRect2.X.
		/// </summary>
		private Rect fillRect;
		private Rect fillRect2;
		private Brush buyBrush;
		private Brush sellBrush;

		#region Свойства
		// - Данные
		public uint Volume { get; private set; }
		public uint Ticks { get; private set; }
		public uint Bought { get; private set; }
		public uint Sold { get; private set; }
		public uint BuyTicks { get; private set; }
		public uint SellTicks { get; private set; }
		public int OIChange { get; private set; }
		#endregion

		public CCell(CCellBasis b, ClusterSetSettings s, ViewManager vmgr,
			Extremums extremums, CCell cellAbove, CCell cellUnder
		) {
			this.vmgr = vmgr;
			this.extremums = extremums;
			// Initialize checks this value to know whether a child output visual has already been
			// created.
			this.output = this;
			// Links both ways, so a cell created between two existing cells rewires their pointers
			// to itself.
			if(cellAbove != null) {
				this.cellAbove = cellAbove;
				cellAbove.cellUnder = this;
			}
			if(cellUnder != null) {
				this.cellUnder = cellUnder;
				cellUnder.cellAbove = this;
			}
			this.Initialize(b, s);
		}

		#region Публичные методы
		public void AddBuy(uint volume, int oiChange) {
			this.Volume += volume;
			this.Bought += volume;
			++this.Ticks;
			++this.BuyTicks;
			this.OIChange += oiChange;
			this.EnqueueRefresh();
		}
		public void AddSell(uint volume, int oiChange) {
			this.Volume += volume;
			this.Sold += volume;
			++this.Ticks;
			++this.SellTicks;
			this.OIChange += oiChange;
			this.EnqueueRefresh();
		}
		/// <summary>
		/// Counts the volume and a tick without touching Bought or Sold, so Bought + Sold can be
		/// less than Volume.
		/// </summary>
		public void AddUnknown(uint volume, int oiChange) {
			this.Volume += volume;
			++this.Ticks;
			this.OIChange += oiChange;
			this.EnqueueRefresh();
		}
		public void AddOIChange(int oiChange) {
			this.OIChange += oiChange;
			this.EnqueueRefresh();
		}
		public void SetFillVolume(uint fillVolume) {
			this.fillVolume = fillVolume;
			this.EnqueueRefresh();
		}
		/// <summary>
		/// Only the first change after a Refresh queues one; later changes are picked up by that
		/// same queued Refresh.
		/// </summary>
		public void EnqueueRefresh() {
			if(!this.refreshEnqueued) {
				this.refreshEnqueued = true;
				Refresher.Fast.Enqueue(this.Refresh);
			}
		}
		/// <summary>
		/// Reapplies the basis and settings and draws at once, unless a queued Refresh will do it
		/// anyway.
		/// </summary>
		public void Setup(CCellBasis b, ClusterSetSettings s) {
			this.Initialize(b, s);
			if(!this.refreshEnqueued) this.Refresh();
		}
		#endregion
		#region Приватные методы
		private void Initialize(CCellBasis b, ClusterSetSettings s) {
			this.b = b;
			this.s = s;
			// - Визуальная подготовка
			if(s.ShowBack) {
				// -- Фон
				using(DrawingContext dc = this.RenderOpen())
					dc.DrawRectangle(b.Scheme.CellBackBrush, b.Scheme.CellBorderPen,
						b.BackRect);
				// -- Вывод
				if(this.output == this) {
					// The background now lives in the cell's own drawing. Fills and text go to a
					// child that can be redrawn without erasing it, and children render above the
					// parent's content.
					this.output = new DrawingVisual();
					this.Children.Add(this.output);
				}
				// -- Сепараторы
				// <> Если сепараторы нужны
				if(b.Separators != null) {
					// ># Если нужно подготовить к выводу
					if(this.sep == null) {
						// Created after output, so separators are drawn over the fills and text.
						this.sep = new DrawingVisual();
						this.Children.Add(this.sep);
					}
					// ># Вывод
					using(DrawingContext dc = this.sep.RenderOpen())
						dc.DrawGeometry(null, b.Scheme.CellBorderPen, b.Separators);
				}
				// <> Если не нужны и нужны подчистки
				else if(this.sep != null) {
					this.Children.Remove(this.sep);
					this.sep = null;
				}
			}
			else if(this.Children.Count > 0) { // - Чистка за предыдущим шоу
				// Without a background, everything is drawn into the cell itself again, so the
				// child layers are dropped.
				this.Children.Clear();
				this.output = this;
				this.sep = null;
			}
			// - Прямоугольники заливки
			this.fillRect = this.fillRect2 = b.Rect;
			// In CenteredSellBuy the buy bar starts at the centre and each side is scaled on its
			// own. The fill volume is therefore the larger of the bought and sold extremums, or
			// half of CellFillVolume1: 1000 gives 500 per side.
			switch(s.CellFill) {
				case CellFill.CenteredSellBuy:
					this.fillRect.X += b.HalfRectWidth;
					if(s.CellFillAutoVolume) this.fillVolume = Math.Max(
						this.extremums.Bought.Value, this.extremums.Sold.Value);
					else this.fillVolume = (uint)s.CellFillVolume1 / 2;
					break;
				default:
					if(s.CellFillAutoVolume) this.fillVolume =
						this.extremums.Volume.Value;
					else this.fillVolume = (uint)s.CellFillVolume1;
					break;
			}
			// - Кисти заливки
			this.buyBrush = b.Scheme.DeltaBuyBrush.Clone();
			// Refresh sets Opacity on these brushes per cell, so they are copies and the scheme's
			// brushes stay unchanged for other cells.
			this.sellBrush = b.Scheme.DeltaSellBrush.Clone();
		}
		// *
		private double FillWidth(uint value, double maxWidth) {
			// Width is scaled linearly to fillVolume and capped at maxWidth: fillVolume 200, value
			// 50, maxWidth 80 gives 20. A value at or above fillVolume, including every value when
			// fillVolume is 0, returns maxWidth without dividing.
			if(value < this.fillVolume)
				return Math.Round(maxWidth * value / this.fillVolume);
			else return maxWidth;
		}
		// *
		private void Refresh() {
			this.refreshEnqueued = false;
			// Unsigned subtraction wraps around, and the unchecked cast back to int recovers the
			// signed difference: Bought 3 and Sold 5 give -2.
			int delta = (int)(this.Bought - this.Sold);
			using(DrawingContext dc = this.output.RenderOpen()) {
				// - Заливки
				switch(this.s.CellFill) {
					// The first layer fills up to fillVolume with FillBrush1. Volume beyond that
					// draws a second FillBrush2 layer, scaled between fillVolume and
					// CellFillVolume2: fillVolume 100, CellFillVolume2 300, Volume 200 and width
					// 80 give 40.
					case CellFill.Double:
						this.fillRect.Width = this.FillWidth(this.Volume, b.Rect.Width);
						dc.DrawRectangle(b.Scheme.FillBrush1, null,
							this.fillRect);
						if(this.Volume > this.fillVolume) {
							// -- Полное заполнение
							if(this.Volume >= this.s.CellFillVolume2)
								this.fillRect.Width = b.Rect.Width;
							// -- Количественное
							else this.fillRect.Width = Math.Round(b.Rect.Width * 
								(this.Volume - this.fillVolume) / 
								(this.s.CellFillVolume2 - this.fillVolume));
							dc.DrawRectangle(b.Scheme.FillBrush2, null, this.fillRect);
						}
						break;
					// Width shows volume, the brush shows the sign of delta (zero uses the sell
					// brush) and opacity shows its size: delta -30 with CellFillOpacity 60 gives
					// the sell brush at 0.5.
					case CellFill.Delta:
						Brush brush;
						this.fillRect.Width = this.FillWidth(this.Volume, b.Rect.Width);
						brush = (delta > 0) ? this.buyBrush : this.sellBrush;
						brush.Opacity = (double)Math.Abs(delta) / this.s.CellFillOpacity;
						dc.DrawRectangle(brush, null, this.fillRect);
						break;
					// The volume-scaled bar is split in proportion, buy part on the left and sell
					// part on the right. Width 60, Volume 100 and Sold 25 give 45 bought at X and
					// 15 sold starting at X+45.
					case CellFill.BalanceBuySell:
						this.fillRect.Width = this.FillWidth(this.Volume, b.Rect.Width);
						this.fillRect2.Width = Math.Round(
							this.fillRect.Width * this.Sold / this.Volume);
						this.fillRect.Width -= this.fillRect2.Width;
						this.fillRect2.X = this.fillRect.X + this.fillRect.Width;
						dc.DrawRectangle(b.Scheme.BalanceBuyBrush,
							null, this.fillRect);
						dc.DrawRectangle(b.Scheme.BalanceSellBrush,
							null, this.fillRect2);
						break;
					// Mirror of the previous case: the sell part is on the left and the buy part
					// on the right.
					case CellFill.BalanceSellBuy:
						this.fillRect.Width = this.FillWidth(this.Volume, b.Rect.Width);
						this.fillRect2.Width = Math.Round(
							this.fillRect.Width * this.Bought / this.Volume);
						this.fillRect.Width -= this.fillRect2.Width;
						this.fillRect2.X = this.fillRect.X + this.fillRect.Width;
						dc.DrawRectangle(b.Scheme.BalanceSellBrush,
							null, this.fillRect);
						dc.DrawRectangle(b.Scheme.BalanceBuyBrush,
							null, this.fillRect2);
						break;
					// The buy bar grows right from the centre and the sell bar left of it. Each
					// side's opacity is its average volume per tick, divided by CellFillOpacity,
					// scaled by OpacityRatio and offset by MinOpacity.
					case CellFill.CenteredSellBuy:
						this.fillRect.Width = this.FillWidth(this.Bought, b.HalfRectWidth);
						this.fillRect2.Width = this.FillWidth(this.Sold, b.HalfRectWidth);
						this.fillRect2.X = this.fillRect.X - this.fillRect2.Width;
						this.buyBrush.Opacity = (double)this.Bought / this.BuyTicks
							/ this.s.CellFillOpacity
							* b.OpacityRatio + b.Scheme.MinOpacity;
						this.sellBrush.Opacity = (double)this.Sold / this.SellTicks
							/ this.s.CellFillOpacity
							* b.OpacityRatio + b.Scheme.MinOpacity;
						dc.DrawRectangle(this.buyBrush, null, this.fillRect);
						dc.DrawRectangle(this.sellBrush, null, this.fillRect2);
						break;
				}
				// - Вывод символов
				for(int i = 0; i < b.PrinterCount; ++i) {
					var p = b[i];
					switch(p.Source.Type) {
						case CellTextType.Volume:
							this.PrintMaster(dc, p, this.Volume, this.extremums.Volume);
							break;
						case CellTextType.Bought:
							this.PrintMaster(dc, p, this.Bought, this.extremums.Bought);
							break;
						case CellTextType.Sold:
							this.PrintMaster(dc, p, this.Sold, this.extremums.Sold);
							break;
						case CellTextType.BoughtPct:
							// -- Volume может быть и 0, поэтому проверка
							p.PrintU1(dc, (this.Volume > 0) ?
								this.Bought * 100 / this.Volume : 0);
							break;
						case CellTextType.SoldPct:
							p.PrintU1(dc, (this.Volume > 0) ?
								this.Sold * 100 / this.Volume : 0);
							break;
						case CellTextType.Delta:
							p.PrintS1(dc, delta);
							break;
						case CellTextType.DeltaPct:
							// Signed integer division truncates toward zero: delta -5 on Volume 3
							// gives -166.
							p.PrintS1(dc, (this.Volume > 0)
								? delta * 100 / (int)this.Volume : 0);
							break;
						case CellTextType.Ticks:
							this.PrintSlave(dc, p, this.Ticks, this.extremums.Ticks);
							break;
						case CellTextType.BuyTicks:
							this.PrintSlave(dc, p, this.BuyTicks,
								this.extremums.BuyTicks);
							break;
						case CellTextType.SellTicks:
							this.PrintSlave(dc, p, this.SellTicks,
								this.extremums.SellTicks);
							break;
						case CellTextType.BuyTicksPct:
							p.PrintU1(dc, (this.Ticks > 0) ?
								this.BuyTicks * 100 / this.Ticks : 0);
							break;
						case CellTextType.SellTicksPct:
							p.PrintU1(dc, (this.Ticks > 0) ?
								this.SellTicks * 100 / this.Ticks : 0);
							break;
						case CellTextType.AvgVolume:
							p.PrintU1(dc, (this.Ticks > 0) ?
								this.Volume / this.Ticks : 0);
							break;
						case CellTextType.AvgBuy:
							p.PrintU1(dc, (this.BuyTicks > 0) ?
								this.Bought / this.BuyTicks : 0);
							break;
						case CellTextType.AvgSell:
							p.PrintU1(dc, (this.SellTicks > 0) ?
								this.Sold / this.SellTicks : 0);
							break;
						case CellTextType.OIChange:
							p.PrintS1(dc, this.OIChange);
							break;
					}
				}
			}
		}
		// *
		private void PrintSlave(DrawingContext dc,
			CellTextPrinter p, uint value, Extremum e
		) {
			// Reaching the shared maximum updates the Extremum: a tie adds this cell to its
			// holders, and a larger value replaces it. In both cases the value is printed in the
			// second style.
			if(p.Source.Mark == CellTextMark.Maximum && value >= e.Value) {
				if(value == e.Value) e.AddCell(this);
				else e.Set(value, this);
				p.PrintU2(dc, value);
			}
			else p.PrintU1(dc, value);
		}
		// *
		private void PrintMaster(DrawingContext dc,
			CellTextPrinter p, uint value, Extremum e
		) {
			// For Maximum this only compares with the Extremum and never changes it.
			switch(p.Source.Mark) {
				case CellTextMark.Maximum:
					if(value >= e.Value) p.PrintU2(dc, value);
					else p.PrintU1(dc, value);
					break;
				// Highlights when value reaches the above cell's Bought times MarkRatio; for
				// example, Bought 100 and MarkRatio 3 need 300. The cell under judges its own Sold
				// against this cell's Bought, so it is asked to recheck.
				case CellTextMark.BoughtAbove:
					// - Красить ли текущую ячейку?
					if(this.cellAbove != null &&
						value >= (this.cellAbove.Bought * p.Source.MarkRatio)
					) {
						p.PrintU2(dc, value);
						this.soldMarked = true;
					}
					else {
						p.PrintU1(dc, value);
						this.soldMarked = false;
					}
					// - Нуждается ли соседка в перерисовке?
					if(this.cellUnder != null)
						this.cellUnder.CheckBoughtAbove(p.Source);
					break;
				// The same rule downward: value is compared with the under cell's Sold. The cell
				// above judges its Bought against this cell's Sold, so it is asked to recheck.
				case CellTextMark.SoldUnder:
					// - Красить ли текущую ячейку?
					if(this.cellUnder != null &&
						value >= (this.cellUnder.Sold * p.Source.MarkRatio)
					) {
						p.PrintU2(dc, value);
						this.boughtMarked = true;
					}
					else {
						p.PrintU1(dc, value);
						this.boughtMarked = false;
					}
					// - Нуждается ли соседка в перерисовке?
					if(this.cellAbove != null)
						this.cellAbove.CheckSoldUnder(p.Source);
					break;
				default: p.PrintU1(dc, value); break;
			}
		}
		// *
		private void CheckBoughtAbove(CellText src) {
			// - Если ячейка уже перерисовывается, то нет смысла проверять
			if(this.refreshEnqueued) return;
			// -- Если выделение пропадает
			if(this.Sold >= (this.cellAbove.Bought * src.MarkRatio)) {
				// A redraw is queued only when the stored flag disagrees with the current
				// comparison of Sold against the above cell's Bought.
				if(!this.soldMarked) Refresher.Fast.Enqueue(this.Refresh);
			}
			// -- Если выделение появляется
			else if(this.soldMarked) Refresher.Fast.Enqueue(this.Refresh);
		}
		// *
		private void CheckSoldUnder(CellText src) {
			// - Если ячейка уже перерисовывается, то нет смысла проверять
			if(this.refreshEnqueued) return;
			// -- Если выделение пропадает
			if(this.Bought >= (this.cellUnder.Sold * src.MarkRatio)) {
				// A redraw is queued only when the stored flag disagrees with the current
				// comparison of Bought against the under cell's Sold.
				if(!this.boughtMarked) Refresher.Fast.Enqueue(this.Refresh);
			}
			// -- Если выделение появляется
			else if(this.boughtMarked) Refresher.Fast.Enqueue(this.Refresh);
		}
		#endregion
	}
}
