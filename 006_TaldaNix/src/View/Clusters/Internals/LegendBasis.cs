/*
 * Precomputes legend geometry for one cluster column from its width, the cell paddings and the
 * legend font. This covers the bottom time line (background rectangle, baseline, time format), the
 * top stack of info rows with optional one-character header glyph runs, and the grid line end
 * points. Fields for a disabled feature, or for one that does not fit the available width, keep
 * their default values.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.View.Clusters.Internals
{
	internal sealed class LegendBasis
	{
		private const double BackPenMargin = 1;
		/// <summary>
		/// The background is widened by one pen width and shifted left by half of it. With a left
		/// padding of 2, the left edge sits at 1.5 and the 1-wide stroke covers 1 to 2.
		/// </summary>
		private const double BackPenNegHalfMargin = -BackPenMargin / 2;

		public readonly ClusterSetScheme Scheme;
		public readonly Pen BackPen;
		public readonly double BottomTextMaxWidth;
		public readonly Rect BottomBackRect;
		public readonly GuidelineSet BottomGlSet;
		public readonly Point BottomTextOrigin;
		public readonly string BottomTextFormat;
		public readonly double TopTextMaxWidth;
		public readonly Rect TopBackRect;
		public readonly GuidelineSet TopGlSet;
		public readonly Point TopTextOrigin;
		public readonly GlyphRun[] TopInfoRuns;
		public readonly Point GridPoint1, GridPoint2;

		public LegendBasis(ViewManager vmgr, ClusterSetScheme scheme, ClusterSetSettings s)
		{
			Scheme = scheme;

			// Example: ClusterWidth 60 with paddings 2 and 2 gives 56, and a TextHMargin of 3
			// leaves a BottomTextMaxWidth of 50.
			double backRectWidth = s.ClusterWidth - scheme.CellLeftPadding - scheme.CellRightPadding;
			double backLeft = scheme.CellLeftPadding + BackPenNegHalfMargin;
			double backWidth = backRectWidth + BackPenMargin;
			double textLeft = scheme.CellLeftPadding + vmgr.Scheme.TextHMargin;
			BottomTextMaxWidth = backRectWidth - vmgr.Scheme.TextHMargin * 2;

			// With no room for text, neither legend line is prepared and BackPen stays null; only
			// the grid points can still be set.
			if (BottomTextMaxWidth > 0) {
				BackPen = new Pen(vmgr.Scheme.BackBrush, BackPenMargin);
				BackPen.Freeze();
				// Нижняя строчка.
				if (s.Legend.BottomCount > 0) {
					// The rectangle top is Height − FullHeight − 0.5 and its height is FullHeight
					// + 1, so the bottom edge lies half a pen below the view height.
					BottomBackRect = new Rect(backLeft,
						vmgr.Height - scheme.LegendFont.FullHeight - BackPenMargin - BackPenNegHalfMargin,
						backWidth, scheme.LegendFont.FullHeight + BackPenMargin);
					BottomTextOrigin = new Point(textLeft, vmgr.Height - scheme.LegendFont.Margin);
					BottomGlSet = new GuidelineSet(null, new [] { BottomTextOrigin.Y });
					BottomGlSet.Freeze();
					var sb = new StringBuilder(10);
					if (s.Legend.Hours)
						sb.Append("HH:");
					if (s.Legend.Minutes)
						sb.Append("mm:");
					if (s.Legend.Seconds)
						sb.Append("ss:");
					// Drops the trailing colon; for example, hours plus minutes give "HH:mm".
					--sb.Length;
					BottomTextFormat = sb.ToString();
				}
				// Верхняя строчка.
				if (s.Legend.TopCount > 0) {
					TopTextOrigin = new Point(textLeft, scheme.LegendFont.Height + scheme.LegendFont.Margin);
					// n ends as the number of enabled items in flag order, and the loop below
					// consumes it back down to 0.
					string[] infoTexts = new string[s.Legend.TopCount];
					int n = 0;
					if (s.Legend.Volume) infoTexts[n++] = "Σ";
					if (s.Legend.Ticks) infoTexts[n++] = "∙";
					if (s.Legend.Bought) infoTexts[n++] = "B";
					if (s.Legend.Sold) infoTexts[n++] = "S";
					if (s.Legend.BoughtPct) infoTexts[n++] = "b";
					if (s.Legend.SoldPct) infoTexts[n++] = "s";
					if (s.Legend.Delta) infoTexts[n++] = "Δ";
					if (s.Legend.DeltaPct) infoTexts[n++] = "%";
					if (s.Legend.AvgVolume) infoTexts[n++] = "◊";
					if (s.Legend.Range) infoTexts[n++] = "≡";
					if (s.Legend.OIChange) infoTexts[n++] = "i";

					double maxTextWidth = 0;
					double[] infoYs = new double[s.Legend.TopCount];
					{
						double infoY = TopTextOrigin.Y;
						// The walk runs from the last label to the first. infoYs[last] gets the
						// top line and infoYs[0] the lowest, while maxTextWidth collects the
						// widest label. The loop leaves n at 0, which is where the header loop
						// starts.
						while (n > 0) {
							double width = scheme.LegendFont.GetTextWidth(infoTexts[--n]);
							if (maxTextWidth < width) maxTextWidth = width;
							infoYs[n] = infoY;
							infoY += scheme.LegendFont.FullHeight;
						}
					}

					// The whole top block is prepared only when the widest label fits into the
					// text width.
					if (BottomTextMaxWidth >= maxTextWidth) {
						TopTextMaxWidth = BottomTextMaxWidth;
						TopBackRect = new Rect(backLeft, BackPenNegHalfMargin,
							backWidth, scheme.LegendFont.FullHeight * s.Legend.TopCount + BackPenMargin);
						TopGlSet = new GuidelineSet(null, infoYs);
						TopGlSet.Freeze();
						// Заголовки.
						if (TopTextMaxWidth >= maxTextWidth * scheme.LegendReqWidth) {
							TopInfoRuns = new GlyphRun[infoTexts.Length];
							var head = TopTextOrigin;
							for (; n < infoTexts.Length; ++n) {
								TopInfoRuns[n] = scheme.LegendFont.CreateCenterGlyphRun(infoTexts[n], head, maxTextWidth);
								head.Y += scheme.LegendFont.FullHeight;
							}
							// The values now start after the header column, so their width shrinks
							// by that column.
							TopTextOrigin.X += maxTextWidth;
							TopTextMaxWidth -= maxTextWidth;
						}
					}
				}
			}

			// Сетка.
			if (s.ShowGrid) {
				// Offsetting by half the pen thickness puts the stroke flush at x = 0; a 1-wide
				// pen gives x = 0.5 and covers 0 to 1.
				GridPoint1 = new Point(scheme.GridPen.Thickness / 2, 0);
				GridPoint2 = new Point(GridPoint1.X, vmgr.Height);
			}
		}
	}
}
