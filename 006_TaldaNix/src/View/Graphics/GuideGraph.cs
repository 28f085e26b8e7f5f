using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Data;
using TaldaNix.Workspace.GuideGraph;

namespace TaldaNix.View.Graphics
{
	/// <summary>
	/// График межрыночных спрэдов: цена рабочего инструмента, которую "подсказывают" источники.
	/// Каждый источник сглаживает свою цену (Wnew - вес новой сделки) и смещает график на свое
	/// относительное изменение с весом Wsrc. Точка добавляется на сделку инструмента окна или
	/// источника, если с прошлой точки прошло не меньше MinTickInterval мс; точки идут через
	/// TickWidth по горизонтали, TickHeight растягивает отклонение по вертикали; график
	/// притягивается к последней цене, когда уходит от нее дальше CenteringStart высоты окна.
	/// </summary>
	internal sealed class GuideGraph : DrawingVisual
	{
		private sealed class Source
		{
			public readonly GuideSource Settings;
			public double Start, Smoothed;
			private readonly Action tick;

			public Source(GuideSource settings, Action tick) { Settings = settings; this.tick = tick; }

			public void DealHandler(StreamData data)
			{
				double price = ((Deal)data).Price;
				if (Start == 0) Start = Smoothed = price;
				else Smoothed += Settings.Wnew * (price - Smoothed);
				tick();
			}
		}

		private readonly ViewManager vmgr;
		private readonly List<double> points = new List<double>();
		private Source[] sources = new Source[0];
		private double basePrice;
		private DateTime lastPoint;
		private Security security;
		private Size size;

		public GuideGraph(ViewManager vmgr)
		{
			this.vmgr = vmgr;
			vmgr.ContextChanged += ContextChanged;
			vmgr.VerticalScrolling += Redraw;
			vmgr.Disposing += Disposing;
			Connect();
		}

		private void Connect()
		{
			GuideSource[] settings = vmgr.Settings.GuideGraph.Sources;
			sources = new Source[settings.Length];
			for (int i = 0; i < settings.Length; i++) {
				sources[i] = new Source(settings[i], Tick);
				vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.Deals,
					settings[i].Security, sources[i].DealHandler);
			}
			security = vmgr.Settings.Security;
			if (sources.Length > 0)
				vmgr.DataProvider.SubscribeSafe(StreamDataRequestType.Deals, security, WindowDealHandler);
		}

		private void Disposing()
		{
			if (sources.Length > 0)
				vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals, security, WindowDealHandler);
			foreach (Source s in sources)
				vmgr.DataProvider.UnsubscribeSafe(StreamDataRequestType.Deals,
					s.Settings.Security, s.DealHandler);
			sources = new Source[0];
		}

		/// <summary>
		/// Only a new security or other sources start the graph anew (sources compared as
		/// MarketTone compares its own); any other change redraws it.
		/// </summary>
		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
		{
			GuideSource[] settings = vmgr.Settings.GuideGraph.Sources;
			bool rebuild = e.SecurityChanged || settings.Length != sources.Length;
			for (int i = 0; !rebuild && i < settings.Length; i++)
				rebuild = !GuideSource.Equals(settings[i], sources[i].Settings);
			if (rebuild) {
				Disposing();
				Clear();
				Connect();
			}
			else Redraw();
		}

		public void ResizeView(Size size)
		{
			this.size = size;
			Redraw();
		}

		public void Clear()
		{
			points.Clear();
			basePrice = 0;
			Redraw();
		}

		private void WindowDealHandler(StreamData data) { Tick(); }

		private void Tick()
		{
			Deal last = vmgr.DataProvider.LastDeal;
			if (last == Deal.Empty) return;
			if ((DateTime.Now - lastPoint).TotalMilliseconds < vmgr.Settings.GuideGraph.MinTickInterval) return;
			lastPoint = DateTime.Now;
			if (basePrice == 0) basePrice = last.Price;

			double shift = 0;
			foreach (Source s in sources)
				if (s.Start != 0)
					shift += s.Settings.Wsrc * (s.Smoothed / s.Start - 1);
			double price = basePrice + basePrice * shift * vmgr.Settings.GuideGraph.TickHeight;

			// Centering: the graph is drawn towards the last price once it strays too far.
			GuideGraphScheme scheme = vmgr.Scheme.GuideGraph;
			double diff = last.Price - price;
			double range = vmgr.Height / vmgr.QuoteHeight;
			if (Math.Abs(diff) > scheme.CenteringStart * range) {
				double step = Math.Min(Math.Abs(diff),
					Math.Max(scheme.CenteringMin, Math.Abs(diff) / scheme.CenteringDiv));
				basePrice += Math.Sign(diff) * step;
				price += Math.Sign(diff) * step;
			}

			points.Add(price);
			int max = (int)(size.Width / vmgr.Settings.GuideGraph.TickWidth) + 2;
			if (points.Count > max) points.RemoveRange(0, points.Count - max);
			Redraw();
		}

		private void Redraw()
		{
			using (DrawingContext dc = RenderOpen()) {
				if (points.Count == 0 || size.Width <= 0) return;
				GuideGraphScheme scheme = vmgr.Scheme.GuideGraph;
				double mid = vmgr.QuoteHeight / 2;
				double x = size.Width - scheme.RightOffset;
				double tw = vmgr.Settings.GuideGraph.TickWidth;
				var head = new Point(x, vmgr.BaseY + vmgr.PriceOffset(points[points.Count - 1]) + mid);
				var geometry = new StreamGeometry();
				using (StreamGeometryContext g = geometry.Open()) {
					g.BeginFigure(head, false, false);
					for (int i = points.Count - 2; i >= 0; i--) {
						x -= tw;
						g.LineTo(new Point(x, vmgr.BaseY + vmgr.PriceOffset(points[i]) + mid), true, true);
					}
				}
				geometry.Freeze();
				dc.DrawGeometry(null, scheme.Pen, geometry);
				dc.DrawEllipse(scheme.Pen.Brush, null, head, scheme.HeadRadius, scheme.HeadRadius);
			}
		}
	}
}
