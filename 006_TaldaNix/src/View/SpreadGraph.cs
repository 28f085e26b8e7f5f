using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TaldaNix.Data;

namespace TaldaNix.View
{
	/// <summary>
	/// Graph of the best ask and bid over time. Every SpreadTickInterval ms the last quotes are
	/// sampled; the newest sample ends at the right edge and each older one lies SpreadTickWidth
	/// further left, as a step line: the ask along the bottom of its row, the bid along the top of
	/// its row, so a one-tick spread shows as touching lines. A side without a quote leaves a gap.
	/// The drawing is kept relative to BaseY, so scrolling only moves the visual.
	/// </summary>
	internal sealed class SpreadGraph : DrawingVisual
	{
		private struct Sample { public int Ask, Bid; }

		private readonly ViewManager vmgr;
		private readonly DispatcherTimer timer;
		/// <summary>
		/// Newest sample last.
		/// </summary>
		private readonly List<Sample> samples = new List<Sample>();
		private double width;

		public SpreadGraph(ViewManager vmgr)
		{
			this.vmgr = vmgr;
			timer = new DispatcherTimer();
			timer.Tick += Tick;
			Setup();
			UpdateOffset();
			vmgr.VerticalScrolling += UpdateOffset;
			vmgr.ContextChanged += ContextChanged;
			vmgr.Disposing += Disposing;
		}

		private void Disposing()
		{
			timer.Stop();
			vmgr.VerticalScrolling -= UpdateOffset;
			vmgr.ContextChanged -= ContextChanged;
			vmgr.Disposing -= Disposing;
		}

		/// <summary>
		/// Runs the sampling only while the interval and the step width are positive.
		/// </summary>
		private void Setup()
		{
			timer.Stop();
			if (vmgr.Settings.SpreadTickInterval > 0 && vmgr.Settings.SpreadTickWidth > 0) {
				timer.Interval = TimeSpan.FromMilliseconds(vmgr.Settings.SpreadTickInterval);
				timer.Start();
			}
			else samples.Clear();
			Redraw();
		}

		private void UpdateOffset() { Offset = new Vector(0, vmgr.BaseY); }

		public void SetViewWidth(double width)
		{
			this.width = width;
			Trim();
			Redraw();
		}

		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
		{
			if (e.SecurityChanged) samples.Clear();
			if (e.SecurityChanged || e.SchemeChanged ||
				vmgr.Settings.SpreadTickInterval != e.OldSettings.SpreadTickInterval ||
				vmgr.Settings.SpreadTickWidth != e.OldSettings.SpreadTickWidth)
			{
				Setup();
			}
		}

		private void Tick(object sender, EventArgs e)
		{
			Quotes q = vmgr.DataProvider.LastQuotes;
			samples.Add(new Sample { Ask = q.Ask, Bid = q.Bid });
			Trim();
			Redraw();
		}

		/// <summary>
		/// Keeps one sample more than fits, so the line runs off the left edge.
		/// </summary>
		private void Trim()
		{
			double w = vmgr.Settings.SpreadTickWidth;
			int max = w > 0 ? (int)Math.Ceiling(width / w) + 1 : 0;
			if (samples.Count > max) samples.RemoveRange(0, samples.Count - max);
		}

		private void Redraw()
		{
			using (DrawingContext dc = RenderOpen()) {
				if (samples.Count == 0) return;
				DrawSide(dc, vmgr.Scheme.AskGraphPen, true);
				DrawSide(dc, vmgr.Scheme.BidGraphPen, false);
			}
		}

		private void DrawSide(DrawingContext dc, Pen pen, bool ask)
		{
			double w = vmgr.Settings.SpreadTickWidth;
			var sg = new StreamGeometry();
			using (StreamGeometryContext ctx = sg.Open()) {
				bool open = false;
				double x = width;
				for (int i = samples.Count - 1; i >= 0; --i, x -= w) {
					Sample s = samples[i];
					bool none = ask ? s.Ask == int.MaxValue : s.Bid == int.MinValue;
					if (none) { open = false; continue; }
					double y = ask ? vmgr.PriceOffset(s.Ask) + vmgr.QuoteHeight : vmgr.PriceOffset(s.Bid);
					if (open) ctx.LineTo(new Point(x, y), true, false);
					else { ctx.BeginFigure(new Point(x, y), false, false); open = true; }
					ctx.LineTo(new Point(x - w, y), true, false);
				}
			}
			sg.Freeze();
			dc.DrawGeometry(null, pen, sg);
		}
	}
}
