using System;
using System.Windows;
using System.Windows.Media;

namespace TaldaNix.View.Clusters.Internals
{
	/// <summary>
	/// Shows the state of a cluster set over its content: the loading arrow, centred, while
	/// history loads, and a ClipIndWidth wide strip at the right edge while newer clusters are
	/// scrolled out of view. Each is added to the owner's children only while shown, last, so
	/// it is drawn above the clusters and legends.
	/// </summary>
	sealed class StateIndicator
	{
		readonly ViewManager vmgr;
		readonly VisualCollection children;
		readonly LoadingIndicator loading;
		readonly DrawingVisual clipping;
		Size size;

		public StateIndicator(ViewManager vmgr, VisualCollection children)
		{
			this.vmgr = vmgr;
			this.children = children;
			loading = new LoadingIndicator(vmgr.Scheme.BackBrush);
			clipping = new DrawingVisual();
		}

		public void ShowLoading()
		{
			if (!children.Contains(loading)) children.Add(loading);
		}

		public void HideLoading()
		{
			if (children.Contains(loading)) children.Remove(loading);
		}

		public void ShowClipping()
		{
			if (!children.Contains(clipping))
			{
				DrawClipping();
				children.Add(clipping);
			}
		}

		public void HideClipping()
		{
			if (children.Contains(clipping)) children.Remove(clipping);
		}

		public void SetSize(Size size)
		{
			this.size = size;
			loading.Offset = new Vector(
				Math.Round((size.Width - LoadingIndicator.Size) * 0.5),
				Math.Round((size.Height - LoadingIndicator.Size) * 0.5));
			DrawClipping();
		}

		// The scheme is read at each draw, so a changed scheme shows at the next resize or
		// clipping start.
		void DrawClipping()
		{
			var scheme = vmgr.Scheme.ClusterSet;
			var w = Math.Min(scheme.ClipIndWidth, size.Width);
			// Fades in toward the edge, from transparent to the legend info colour.
			var brush = new LinearGradientBrush(Colors.Transparent, scheme.LegendInfoBrush.Color, 0d);
			brush.Freeze();
			using (var dc = clipping.RenderOpen())
				dc.DrawRectangle(brush, null, new Rect(size.Width - w, 0d, w, size.Height));
		}
	}
}
