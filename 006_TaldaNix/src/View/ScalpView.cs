/*
 * Lays out the scalping view as a grid holding the cluster panel, cluster graphics, order book and
 * info panel, separated by two vertical splitters, with highlighter, level and message layers as
 * extra children. One ViewManager built from the window context is shared by every inner element.
 * The view forwards some of their events and state and refreshes the background and splitter pens
 * when the scheme changes. Mouse drags, the wheel and double-clicks become ViewManager scrolling
 * and centering calls, and size changes are pushed to the overlays and the cluster panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TaldaNix.Context;
using TaldaNix.Data;
using TaldaNix.View.Clusters;

namespace TaldaNix.View {
	internal sealed class ScalpView: Grid {
		private readonly ViewManager vmgr;
		private readonly Highlighter highlighter;
		private readonly HLevelsElement hLevels;
		private readonly Messenger messenger;
		private readonly ClustersPanel cPanel;
		private readonly GraphicsElement graphics;
		private readonly OrderBookElement orderBook;
		private readonly InfoElement info;
		private readonly VSplitter splOrderBook;
		private readonly VSplitter splInfo;
		private Point lastMP;

		// - Событие, вызываемое при изменении представлением состояния Автоцентра
		public event Action AutoCenteringChanged {
			add { this.vmgr.AutoCenteringChanged += value; }
			remove { this.vmgr.AutoCenteringChanged -= value; }
		}
		// *
		public event QuoteClickHandler QuoteClicked {
			add { this.orderBook.QuoteClicked += value; }
			remove { this.orderBook.QuoteClicked -= value; }
		}
		public event OrderListHandler MoveOrdersHandler {
			add { this.info.MoveOrdersHandler += value; }
			remove { this.info.MoveOrdersHandler -= value; }
		}

		#region Публичные свойства
		public bool AutoCentering {
			get { return this.vmgr.AutoCentering; }
		}
		public int SelectedPrice {
			get { return this.orderBook.SelectedPrice; }
		}
		#endregion

		public ScalpView(WindowContext wc) {
			// Created before any inner element, since every inner constructor receives it.
			this.vmgr = new ViewManager(this, wc);
			this.ClipToBounds = true;
			// - Создание внутренних элементов
			this.highlighter = new Highlighter(this.vmgr);
			this.hLevels = new HLevelsElement(this.vmgr);
			this.messenger = new Messenger(this.vmgr);
			// The cluster panel and both splitters get coercion callbacks that cap drags by the
			// graphics width.
			this.cPanel = new ClustersPanel(this.vmgr, this.CoerceRightDelta);
			this.graphics = new GraphicsElement(this.vmgr);
			this.graphics.SizeChanged += this.eGraph_SizeChanged;
			this.orderBook = new OrderBookElement(this.vmgr);
			this.info = new InfoElement(this.vmgr);
			this.splOrderBook = new VSplitter(this.vmgr,
				this.vmgr.Scheme.VSplitter.Pen1, this.CoerceLeftDelta);
			// Left and right button drags on the order-book splitter resize the volume and price
			// columns separately.
			this.splOrderBook.LeftButtonDragDone += this.orderBook.ResizeVolume;
			this.splOrderBook.RightButtonDragDone += this.orderBook.ResizePrice;
			this.splInfo = new VSplitter(this.vmgr,
				this.vmgr.Scheme.VSplitter.Pen2, this.CoerceLeftDelta);
			this.splInfo.LeftButtonDragDone += this.info.ResizeWidth;
			// - Устройство сетки
			int gc = 1;
			// -- Кластерные столбцы и графика кластеров
			Grid.SetColumn(this.cPanel, gc++);
			// Columns are assigned as cPanel 1, graphics 2, splOrderBook 3, orderBook 4, splInfo 5
			// and info 6, so gc ends at 7.
			int maxDefinedColumn = gc;
			Grid.SetColumn(this.graphics, gc++);
			Grid.SetColumn(this.splOrderBook, gc++);
			Grid.SetColumn(this.orderBook, gc++);
			Grid.SetColumn(this.splInfo, gc++);
			Grid.SetColumn(this.info, gc++);
			// Columns 0–1 and 3–6 are Auto and column 2 keeps the default star width, so the
			// graphics column takes whatever space the others leave.
			var def = new GridLength(0, GridUnitType.Auto);
			int resizeStart = maxDefinedColumn + 1;
			for(int i = 0; i < maxDefinedColumn; ++i) ColumnDefinitions.Add(new ColumnDefinition
				{ Width = def });
			ColumnDefinitions.Add(new ColumnDefinition());
			for(int i = resizeStart; i < gc; ++i) ColumnDefinitions.Add(new ColumnDefinition
				{ Width = def });
			// - Дети
			this.Children.Add(this.highlighter);
			this.Children.Add(this.hLevels);
			this.Children.Add(this.graphics);
			this.Children.Add(this.orderBook);
			this.Children.Add(this.info);
			this.Children.Add(this.cPanel);
			this.Children.Add(this.splInfo);
			this.Children.Add(this.splOrderBook);
			this.Children.Add(this.messenger);
			this.Background = this.vmgr.Scheme.BackBrush;
			// - События
			this.vmgr.ContextChanged += this.ContextChanged;
			// The ViewManager is disposed when the window context goes away.
			wc.ContextDisposing += this.vmgr.Dispose;
		}
		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e) {
			if(e.SchemeChanged) {
				this.Background = this.vmgr.Scheme.BackBrush;
				this.splOrderBook.Rerender(this.vmgr.Scheme.VSplitter.Pen1);
				this.splInfo.Rerender(this.vmgr.Scheme.VSplitter.Pen2);
			}
		}

		#region Публичные методы
		public void CenterSpread() {
			Quotes q = this.vmgr.DataProvider.LastQuotes;
			Deal d = this.vmgr.DataProvider.LastDeal;
			// When Ask is int.MaxValue, Bid is int.MinValue and a last deal exists, the view
			// centres on the deal price instead of the spread. In either case auto-centering is
			// switched on afterwards.
			if(q.Ask == int.MaxValue && q.Bid == int.MinValue && d != Deal.Empty)
				this.vmgr.CenterPrice(d.Price);
			else this.vmgr.CenterSpread();
			this.vmgr.AutoCentering = true;
		}
		public void Page(int n) {
			this.vmgr.AutoCentering = false;
			// Scrolls n view heights scaled by ManualScrollSize: height 600, ManualScrollSize 0.5
			// and n = -1 scroll by -300.
			this.vmgr.ScrollVertical(n * this.RenderSize.Height
				* this.vmgr.Scheme.ManualScrollSize);
		}
		public void ClustersScrollLeft(int id) { this.cPanel.ScrollBkwd(id); }
		public void ClustersScrollRight(int id) { this.cPanel.ScrollFwd(id); }
		public void ClustersClear(int id) { this.cPanel.Clear(id); }
		#endregion
		#region Методы событий
		/// <summary>
		/// Keeps at least one pixel of the graphics column: with a graphics width of 200, a delta
		/// of 250 becomes 199. CoerceLeftDelta applies the same cap to negative deltas.
		/// </summary>
		private double CoerceRightDelta(double delta) {
			double limit = this.graphics.RenderSize.Width - 1;
			if(delta > limit) return limit;
			else return delta;
		}
		private double CoerceLeftDelta(double delta) {
			double limit = this.graphics.RenderSize.Width - 1;
			if(-delta > limit) return -limit;
			else return delta;
		}
		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
			if(sizeInfo.WidthChanged) {
				double w = sizeInfo.NewSize.Width;
				this.highlighter.SetWidth(w);
				this.messenger.SetWidth(w);
				this.hLevels.SetWidth3(w);
				double prev = sizeInfo.PreviousSize.Width;
				// The first layout reports a previous width of 0 and is skipped, so the rubber
				// element receives only real width changes.
				if(prev != 0) this.cPanel.ResizeRubberElement(w - prev);
			}
			base.OnRenderSizeChanged(sizeInfo);
		}
		private void eGraph_SizeChanged(object sender, SizeChangedEventArgs e) {
			if(e.WidthChanged) {
				double m = this.cPanel.RenderSize.Width;
				// hLevels receives the cluster panel's right edge and the graphics' right edge as
				// its boundaries.
				this.hLevels.SetWidth12(m, m + this.graphics.RenderSize.Width);
			}
		}
		// ## Мышь
		protected override void OnMouseDown(MouseButtonEventArgs e) {
			switch(e.ChangedButton) {
				case MouseButton.Left:
					this.lastMP = e.GetPosition(this);
					Mouse.Capture(this);
					this.Cursor = Cursors.Hand;
					// A double click recentres and turns auto-centering back on through
					// CenterSpread.
					if(e.ClickCount > 1) this.CenterSpread();
					e.Handled = true;
					break;
				case MouseButton.Right:
					// A right double click toggles a fixed level. A single press shows the mouse
					// level and captures the mouse so that moves keep updating it.
					if(e.ClickCount > 1) this.highlighter.SwitchFixedLevel();
					else {
						this.highlighter.ShowMouseLevel();
						Mouse.Capture(this);
					}
					e.Handled = true;
					break;
			}
			base.OnMouseDown(e);
		}
		protected override void OnMouseUp(MouseButtonEventArgs e) {
			if(Mouse.Captured == this) {
				switch(e.ChangedButton) {
					case MouseButton.Left: this.Cursor = Cursors.Arrow; break;
					case MouseButton.Right: this.highlighter.HideMouseLevel(); break;
				}
				// Capture is released only when both buttons are up, so a drag with one button
				// continues while the other is still held.
				if(e.LeftButton == MouseButtonState.Released &&
				e.RightButton == MouseButtonState.Released) Mouse.Capture(null);
				e.Handled = true;
			}
			base.OnMouseUp(e);
		}
		protected override void OnLostMouseCapture(MouseEventArgs e) {
			// Also runs when capture is taken away from outside, so the cursor and mouse level are
			// reset on every path.
			this.Cursor = Cursors.Arrow;
			this.highlighter.HideMouseLevel();
			base.OnLostMouseCapture(e);
		}
		protected override void OnMouseMove(MouseEventArgs e) {
			if(Mouse.Captured == this) {
				if(e.LeftButton == MouseButtonState.Pressed) {
					Point p = e.GetPosition(this);
					// Deltas are measured from the previous move, so scrolling is incremental.
					// Only a vertical jump larger than CenteringDisable turns auto-centering off;
					// small jitter keeps it on.
					double deltaY = p.Y - this.lastMP.Y;
					if(Math.Abs(deltaY) > vmgr.Scheme.CenteringDisable)
						this.vmgr.AutoCentering = false;
					this.vmgr.ScrollVertical(deltaY);
					this.vmgr.ScrollHorizontal(p.X - this.lastMP.X);
					this.lastMP = p;
				}
				else this.highlighter.UpdateMouseLevel();
				e.Handled = true;
			}
			base.OnMouseMove(e);
		}
		protected override void OnMouseWheel(MouseWheelEventArgs e) {
			// Only the sign of the wheel delta is used, giving one page per event whatever its
			// magnitude.
			this.Page(Math.Sign(e.Delta));
			e.Handled = true;
			base.OnMouseWheel(e);
		}
		#endregion

		// ***
		public void ClearGraphics() { this.graphics.Clear(); }
		public void ClearLevels() { this.highlighter.Clear(); }
	}
}
