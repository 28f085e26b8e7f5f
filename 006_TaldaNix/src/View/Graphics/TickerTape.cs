using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

using TaldaNix.Data;
using TaldaNix.Data.History;

namespace TaldaNix.View.Graphics
{
	/// <summary>
	/// Тикерный график.
	/// </summary>
	internal sealed class TickerTape : DrawingVisual
	{
		/// <summary>
		/// Таймер заполнения пустыми сделками.
		/// </summary>
		private readonly DispatcherTimer blankTicking;
		/// <summary>
		/// Менеджер отображения цен.
		/// </summary>
		private readonly ViewManager vmgr;
		/// <summary>
		/// Объект для обновления графика.
		/// </summary>
		private FastRefresher refresher;
		/// <summary>
		/// Обработчик истории сделок по инструменту.
		/// </summary>
		private HistoryHandler hh;
		/// <summary>
		/// Базовый класс для печати сделок.
		/// </summary>
		private PrintBasis basis;
		/// <summary>
		/// Ширина графика.
		/// </summary>
		private double width;
		/// <summary>
		/// Половина высоты ценового интервала.
		/// </summary>
		private double halfQuoteHeight;
		/// <summary>
		/// Сделка, обозначающая отсутствие прошедших сделок.
		/// </summary>
		private TapePrint emptyPrint;
		/// <summary>
		/// Последняя напечатанная сделка.
		/// </summary>
		private TapePrint lastPrint;

		/// <summary>
		/// Происходит при выполнении действий перед началом
		/// заполнения графика исторической информацией.
		/// </summary>
		public event Action HistoryLoadStarting;
		/// <summary>
		/// Происходит при окончании заполнения графика исторической информацией.
		/// </summary>
		public event Action HistoryLoadFinished;

		/// <summary>
		/// Инициализирует экземпляр класса <see cref="TickerTape"/>.
		/// </summary>
		/// <param name="vmgr">Менеджер отображения цен.</param>
		public TickerTape(ViewManager vmgr)
		{
			this.vmgr = vmgr;
			this.refresher = new FastRefresher(this.Refresh);
			this.blankTicking = new DispatcherTimer();
			this.blankTicking.Tick += this.BlankTick;
			this.hh = HistoryHandler.Null;

			// подключения обработчиков событий
			vmgr.VerticalScrolling += this.UpdateOffset;
			vmgr.ContextChanged += this.ContextChanged;
			vmgr.Disposing += this.Disposing;

			// The basis and emptyPrint must exist before the data source is connected, because the
			// history callbacks use lastPrint and basis.
			this.UpdateBasis();
			this.ConnectDataSource();
		}

		/// <summary>
		/// Выполняет действия при разрушении графика.
		/// </summary>
		private void Disposing()
		{
			// Both handlers are removed because which one is subscribed depends on the Aggregation
			// value at the time.
			this.vmgr.DataProvider.DetachHistoryHandler(this.hh);
			this.vmgr.DataProvider.UnsubscribeSafe(
				StreamDataRequestType.Deals, this.vmgr.Settings.Security, this.DealHandler);
			this.vmgr.DataProvider.UnsubscribeSafe(
				StreamDataRequestType.Deals, this.vmgr.Settings.Security, this.DealHandlerAggr);
		}

		/// <summary>
		/// Подключает источник данных.
		/// </summary>
		private void ConnectDataSource()
		{
			if (this.vmgr.Settings.TickerTape.Aggregation) {
				this.hh = this.vmgr.DataProvider.CreateHistoryHandler(
					this.vmgr.Settings.Security, this.DealHandlerAggr,
					this.OnHistoryLoadStarting, this.OnHistoryLoadFinishedAggr);
			}
			else {
				this.hh = this.vmgr.DataProvider.CreateHistoryHandler(
					this.vmgr.Settings.Security, this.DealHandler,
					this.OnHistoryLoadStarting, this.OnHistoryLoadFinished);
			}
		}

		/// <summary>
		/// Вызывается при загрузке исторической информации по источнику.
		/// </summary>
		/// <param name="historyIsExpected">
		/// Ожидается ли обработка исторической информации.
		/// </param>
		private void OnHistoryLoadStarting(bool historyIsExpected)
		{
			if (this.HistoryLoadStarting != null)
				this.HistoryLoadStarting();

			// Live deals are unsubscribed for the duration of the load and resubscribed only when
			// it finishes.
			this.vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals,
				this.vmgr.Settings.Security, this.DealHandler);
			this.vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals,
				this.vmgr.Settings.Security, this.DealHandlerAggr);
			// Resetting lastPrint stops the first deal after the load from merging into a print
			// from before it.
			this.lastPrint = this.emptyPrint;

			if (historyIsExpected) {
				this.Children.Clear();
				if (this.basis.Settings.ShowGraph)
					this.DrawGraph();
			}
		}
		/// <summary>
		/// Вызывается при окончании загрузки исторической информации по источнику,
		/// если параметр тикерного графика <see cref="TickerTapeSettings.Aggregation"/>
		/// установлен в <c>false</c>.
		/// </summary>
		private void OnHistoryLoadFinished()
		{
			this.vmgr.DataProvider.SubscribeSafe(
				StreamDataRequestType.Deals, this.vmgr.Settings.Security, this.DealHandler);
			if (this.HistoryLoadFinished != null)
				this.HistoryLoadFinished();
		}
		/// <summary>
		/// Вызывается при окончании загрузки исторической информации по источнику,
		/// если параметр тикерного графика <see cref="TickerTapeSettings.Aggregation"/>
		/// установлен в <c>true</c>.
		/// </summary>
		private void OnHistoryLoadFinishedAggr()
		{
			this.vmgr.DataProvider.SubscribeSafe(
				StreamDataRequestType.Deals, this.vmgr.Settings.Security, this.DealHandlerAggr);
			if (this.HistoryLoadFinished != null)
				this.HistoryLoadFinished();
		}

		/// <summary>
		/// Устанавливает ширину графика.
		/// </summary>
		/// <param name="width">Устанавливаемая ширина.</param>
		public void SetViewWidth(double width)
		{
			// Prints are anchored to the right edge, so narrowing the view by 50 shifts everything
			// 50 to the left, and widening shifts right by a negative value.
			this.LeftShift(this.width - width);
			this.width = width;
			if (this.basis.Settings.ShowGraph)
				this.DrawGraph();
		}

		/// <summary>
		/// Добавляет заданную сделку на координатную плоскость графика.
		/// </summary>
		/// <param name="tp">Добавляемая сделка.</param>
		private void AddPrint(TapePrint tp)
		{
			// The new print sits flush with the right edge. It is added after the shift, so only
			// the earlier prints move: with width 200, a print width of 30 and a distance of 2, it
			// lands at 170 and the older prints move 32 left.
			tp.Offset = new Vector(this.width - tp.Width, this.vmgr.PriceOffset(tp.Price));
			this.LeftShift(tp.Width + this.basis.Scheme.PrintDistance);
			this.Children.Add(tp);
		}
		/// <summary>
		/// Обрабатывает получение сделки, когда
		/// параметр тикерного графика <see cref="TickerTapeSettings.Aggregation"/>
		/// установлен в <c>false</c>.
		/// </summary>
		/// <param name="data">Сделка.</param>
		private void DealHandler(StreamData data)
		{
			Deal d = (Deal)data;

			// Deals below Volume1 are never drawn. The blank timer is stopped here and restarted
			// in Refresh, so blank shifts begin only after a full TickInterval without a drawn
			// deal.
			if (d.Volume >= this.vmgr.Settings.TickerTape.Volume1) {
				this.blankTicking.Stop();
				this.AddPrint(new TapePrint(this.basis, d));
				this.refresher.Enqueue();
			}
		}
		/// <summary>
		/// Обрабатывает получение сделки, когда
		/// параметр тикерного графика <see cref="TickerTapeSettings.Aggregation"/>
		/// установлен в <c>true</c>.
		/// </summary>
		/// <param name="data">Сделка.</param>
		private void DealHandlerAggr(StreamData data)
		{
			Deal d = (Deal)data;

			// Deals merge only when they share a time and type and their Id gap is within
			// AggrMaxIdDiff. With a limit of 1, Ids 100 and 101 merge, but 100 and 103 do not.
			if (this.lastPrint.DateTime == d.DateTime && this.lastPrint.DealType == d.Type &&
				d.Id - this.lastPrint.LastId <= this.basis.Scheme.AggrMaxIdDiff)
			{
				// The width before merging is kept so that growth can be measured. Shifting every
				// print by that growth keeps the merged print's right edge at the view edge.
				double widthBefore = this.lastPrint.Width;
				this.lastPrint.AddDeal(d);
				if (this.lastPrint.Volume >= this.vmgr.Settings.TickerTape.Volume1) {
					this.blankTicking.Stop();

					// A null Parent means the merged volume has only now reached Volume1, so the
					// print is added for the first time.
					if (this.lastPrint.Parent == null)
						this.AddPrint(this.lastPrint);
					else {
						Vector v = this.lastPrint.Offset;
						v.Y = this.vmgr.PriceOffset(this.lastPrint.Price);
						this.lastPrint.Offset = v;

						double diff = this.lastPrint.Width - widthBefore;
						if (diff > 0.0)
							this.LeftShift(diff);
					}
					this.refresher.Enqueue();
				}
			}
			else {
				// The new print becomes the merge candidate even below Volume1, so small deals can
				// add up to the threshold.
				this.lastPrint = new TapePrint(this.basis, d);
				if (d.Volume >= this.vmgr.Settings.TickerTape.Volume1) {
					this.blankTicking.Stop();
					this.AddPrint(this.lastPrint);
					this.refresher.Enqueue();
				}
			}
		}
		/// <summary>
		/// Обрабатывает срабатывание таймера заполнения сделками.
		/// </summary>
		/// <param name="sender">Объект-источник данных.</param>
		/// <param name="e">Аргументы события.</param>
		private void BlankTick(object sender, EventArgs e)
		{
			this.LeftShift(this.basis.Scheme.BlankShift);
			// Resetting lastPrint stops a deal arriving after an idle gap from merging across it.
			this.lastPrint = this.emptyPrint;
			if (this.Children.Count == 0)
				this.blankTicking.Stop();
			if (this.basis.Settings.ShowGraph)
				this.DrawGraph();
		}

		/// <summary>
		/// Сдвигает графическое представление влево на заданное значение.
		/// </summary>
		/// <param name="value">Величина сдвига.</param>
		private void LeftShift(double value)
		{
			for (int i = 0; i < this.Children.Count; i++) {
				TapePrint tp = (TapePrint)this.Children[i];
				Vector v = tp.Offset;
				// The test uses the position after the shift: the first print whose right edge is
				// still above 0 is the first visible one.
				if (v.X - value + tp.Width > 0.0) {
					// One fully hidden print is kept before it, so the graph line still runs off
					// the left edge. For example, right edges at -10, -5 and 20 remove only the
					// first print. When no print stays visible, all are cleared.
					if (i > 1)
						this.Children.RemoveRange(0, i - 1);
					i = 0;
					for (; i < this.Children.Count; i++) {
						tp = (TapePrint)this.Children[i];
						v = tp.Offset;
						v.X -= value;
						tp.Offset = v;
					}
					return;
				}
			}
			this.Children.Clear();
		}
		/// <summary>
		/// Выполняет прорисовку графика.
		/// </summary>
		private void DrawGraph()
		{
			// With fewer than two prints, the context is opened but never drawn into, which erases
			// the previous line.
			using (DrawingContext dc = this.RenderOpen()) {
				if (this.Children.Count > 1) {
					// The walk goes from the newest print (the last child) toward older ones,
					// joining the centres of neighbouring prints.
					int i = this.Children.Count - 1;
					Point p;
					TapePrint tpNewer = (TapePrint)this.Children[i];
					Vector v = tpNewer.Offset;
					p = new Point(v.X + tpNewer.Width * 0.5, 0.0);
					TapePrint tpOlder;
					Point q;
					for (; ; ) {
						p.Y = this.halfQuoteHeight;
						// A LoPrice of int.MaxValue is treated as having no range, so Price is
						// used. A mixed print uses the midpoint: Price 105 and LoPrice 101 give
						// 103.
						if (tpNewer.LoPrice == int.MaxValue ||
							tpNewer.DealType == DealType.Sell)
						{
							p.Y += this.vmgr.PriceOffset(tpNewer.Price);
						}
						else if (tpNewer.DealType == DealType.Buy)
							p.Y += this.vmgr.PriceOffset(tpNewer.LoPrice);
						else {
							p.Y += this.vmgr.PriceOffset(
								tpNewer.Price - (tpNewer.Price - tpNewer.LoPrice) * 0.5);
						}

						--i;
						tpOlder = (TapePrint)this.Children[i];
						q = new Point(tpOlder.Offset.X + tpOlder.Width * 0.5, this.halfQuoteHeight);
						if (tpOlder.LoPrice == int.MaxValue ||
							tpOlder.DealType == DealType.Buy)
						{
							q.Y += this.vmgr.PriceOffset(tpOlder.Price);
						}
						else if (tpOlder.DealType == DealType.Sell)
							q.Y += this.vmgr.PriceOffset(tpOlder.LoPrice);
						else {
							q.Y += this.vmgr.PriceOffset(
								tpOlder.Price - (tpOlder.Price - tpOlder.LoPrice) * 0.5);
						}

						dc.DrawLine(this.basis.Scheme.GraphPen, p, q);
						if (i < 1)
							break;
						tpNewer = tpOlder;
						p.X = q.X;
					}
				}
			}
		}

		/// <summary>
		/// Выполняет обновление графического представления.
		/// </summary>
		private void Refresh()
		{
			// Starting the blank timer here makes the idle interval count from the last drawn
			// deal.
			this.refresher.Reset();
			this.blankTicking.Start();
			if (this.basis.Settings.ShowGraph)
				this.DrawGraph();
		}

		/// <summary>
		/// Обновляет данные о стиле печати сделок.
		/// </summary>
		private void UpdateBasis()
		{
			this.basis = new PrintBasis(this.vmgr);
			this.emptyPrint = new TapePrint(this.basis, Deal.Empty);
			// Floored so the line sits on whole pixels: a QuoteHeight of 15 gives 7.
			this.halfQuoteHeight = Math.Floor(this.vmgr.QuoteHeight * 0.5);
			this.blankTicking.Interval = new TimeSpan(
				0, 0, 0, 0, this.basis.Settings.TickInterval);

			if (this.Children.Count > 0) {
				int i = this.Children.Count - 1;
				TapePrint prev = (TapePrint)this.Children[i];
				Vector v = prev.Offset;
				double offsetX = v.X, locX = offsetX + prev.Width;
				// Prints are re-laid from the right with their new widths while the gaps between
				// neighbours are kept. Suppose prev is at 170 with width 30, so its right edge is
				// 200, and cur's right edge is 150, leaving a gap of 20. If prev's width becomes
				// 40, prev moves to 160 and cur's right edge moves to 140.
				while (--i >= 0) {
					TapePrint cur = (TapePrint)this.Children[i];
					double curOffs = cur.Offset.X, shift = offsetX - curOffs - cur.Width;

					prev.Setup(this.basis);
					v.X = locX - prev.Width;
					locX = v.X - shift;
					v.Y = this.vmgr.PriceOffset(prev.Price);
					prev.Offset = v;

					prev = cur;
					offsetX = curOffs;
				}
				prev.Setup(this.basis);
				v.X = locX - prev.Width;
				v.Y = this.vmgr.PriceOffset(prev.Price);
				prev.Offset = v;
			}

			if (this.basis.Settings.ShowGraph)
				this.DrawGraph();
			else
				this.RenderOpen().Close();
		}
		/// <summary>
		/// Обновляет смещение графического представления.
		/// </summary>
		private void UpdateOffset()
		{
			// Vertical scrolling moves the whole visual instead of repositioning each print.
			this.Offset = new Vector(0.0, this.vmgr.BaseY);
		}
		/// <summary>
		/// Обрабоатывает событие изменения контекста элемента управления.
		/// </summary>
		/// <param name="vmgr">Менеджер отображения цен.</param>
		/// <param name="e">Аргументы события.</param>
		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
		{
			if (e.SchemeChanged ||
				vmgr.Settings.TickerTape.TickInterval !=
					e.OldSettings.TickerTape.TickInterval ||
				vmgr.Settings.TickerTape.Volume2 != e.OldSettings.TickerTape.Volume2 ||
				vmgr.Settings.TickerTape.Volume3 != e.OldSettings.TickerTape.Volume3 ||
				vmgr.Settings.TickerTape.Volume3Div !=
					e.OldSettings.TickerTape.Volume3Div ||
				vmgr.Settings.TickerTape.ShowGraph != e.OldSettings.TickerTape.ShowGraph)
			{
				this.UpdateBasis();
			}

			// Volume1 and Aggregation change which deals are drawn and how they merge, so the data
			// source is rebuilt instead of only restyling the prints.
			if (e.SecurityChanged || 
				vmgr.Settings.TickerTape.Volume1 != e.OldSettings.TickerTape.Volume1 ||
				vmgr.Settings.TickerTape.Aggregation != e.OldSettings.TickerTape.Aggregation)
			{
				vmgr.DataProvider.DetachHistoryHandler(this.hh);
				// Unsubscribing uses the old security because the existing subscription was made
				// with it.
				vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals,
					e.OldSettings.Security, this.DealHandler);
				vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals,
					e.OldSettings.Security, this.DealHandlerAggr);
				this.ConnectDataSource();
			}
		}
	}
}
