using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TaldaNix.View
{
	/// <summary>
	/// Highlights whole price rows behind the ladder: the mouse level follows the row under the
	/// mouse while it is shown, and fixed levels are switched on and off at the row under the
	/// mouse. The rows live in a visual offset by BaseY, so they scroll with their prices.
	/// </summary>
	internal sealed class Highlighter : FrameworkElement
	{
		private readonly ViewManager vmgr;
		private readonly ContainerVisual levels;
		private readonly Dictionary<int, DrawingVisual> fixedLevels = new Dictionary<int, DrawingVisual>();
		private DrawingVisual mouseLevel;
		private double width;

		protected override int VisualChildrenCount { get { return 1; } }
		protected override Visual GetVisualChild(int index) { return levels; }

		public Highlighter(ViewManager vmgr)
		{
			this.vmgr = vmgr;
			levels = new ContainerVisual();
			AddVisualChild(levels);
			UpdateOffset();
			vmgr.VerticalScrolling += UpdateOffset;
			vmgr.ContextChanged += ContextChanged;
		}

		private void UpdateOffset() { levels.Offset = new Vector(0, vmgr.BaseY); }

		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
		{
			// Fixed levels belong to the prices of one security.
			if (e.SecurityChanged) Clear();
			if (e.SchemeChanged) Redraw();
		}

		public void SetWidth(double width)
		{
			this.width = width;
			Redraw();
		}

		private void Redraw()
		{
			foreach (KeyValuePair<int, DrawingVisual> l in fixedLevels)
				Draw(l.Value, l.Key, vmgr.Scheme.Highlighter.FixedLevelBrush,
					vmgr.Scheme.Highlighter.FixedLevelPen);
			if (mouseLevel != null) UpdateMouseLevel();
		}

		private void Draw(DrawingVisual level, int price, Brush brush, Pen pen)
		{
			double t = pen.Thickness;
			using (DrawingContext dc = level.RenderOpen())
				if (width - t > 0 && vmgr.QuoteHeight - t > 0)
					dc.DrawRectangle(brush, pen, new Rect(t / 2, t / 2, width - t, vmgr.QuoteHeight - t));
			level.Offset = new Vector(0, vmgr.PriceOffset(price));
		}

		/// <summary>
		/// Adds a fixed level at the row under the mouse, or removes the one already there.
		/// </summary>
		public void SwitchFixedLevel()
		{
			int price = vmgr.MousePrice();
			DrawingVisual level;
			if (fixedLevels.TryGetValue(price, out level)) {
				levels.Children.Remove(level);
				fixedLevels.Remove(price);
			}
			else {
				level = new DrawingVisual();
				Draw(level, price, vmgr.Scheme.Highlighter.FixedLevelBrush,
					vmgr.Scheme.Highlighter.FixedLevelPen);
				// Fixed levels stay below the mouse level.
				levels.Children.Insert(0, level);
				fixedLevels.Add(price, level);
			}
		}

		public void ShowMouseLevel()
		{
			if (mouseLevel == null) {
				mouseLevel = new DrawingVisual();
				levels.Children.Add(mouseLevel);
			}
			UpdateMouseLevel();
		}

		public void UpdateMouseLevel()
		{
			if (mouseLevel != null)
				Draw(mouseLevel, vmgr.MousePrice(), vmgr.Scheme.Highlighter.MouseLevelBrush,
					vmgr.Scheme.Highlighter.MouseLevelPen);
		}

		public void HideMouseLevel()
		{
			if (mouseLevel != null) {
				levels.Children.Remove(mouseLevel);
				mouseLevel = null;
			}
		}

		/// <summary>
		/// Removes every fixed level.
		/// </summary>
		public void Clear()
		{
			foreach (DrawingVisual level in fixedLevels.Values)
				levels.Children.Remove(level);
			fixedLevels.Clear();
		}
	}
}
