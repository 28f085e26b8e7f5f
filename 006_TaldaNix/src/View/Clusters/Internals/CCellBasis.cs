/*
 * Precomputes the layout shared by cluster cells: the cell rectangle inside paddings and border,
 * an optional background rectangle, slanted separators between text columns, and one text printer
 * per configured cell text. The constructor first subtracts the separator widths, then splits the
 * remaining inner width evenly among the texts. For each column it builds two text bases, one per
 * font, each centered vertically with its own guideline. Drawing code reads the frozen geometry,
 * and it reads the printers through the indexer and PrinterCount.
 */
using System.Windows;
using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.View.Clusters.Internals {
	sealed class CCellBasis {
		readonly CellTextPrinter[] printers;

		public readonly ClusterSetScheme Scheme;
		public readonly Rect BackRect, Rect;
		public readonly double HalfRectWidth;
		public readonly double OpacityRatio;
		public readonly StreamGeometry Separators;

		public readonly int PrinterCount;
		public CellTextPrinter this[int i] {
			get { return printers[i]; }
		}

		/// <summary>
		/// Smallest width that still holds both paddings plus the border thickness on each side.
		/// </summary>
		public static double ClusterMinWidth(ClusterSetScheme scheme) {
			return scheme.CellLeftPadding + scheme.CellRightPadding + scheme.CellBorderPen.Thickness * 2.0;
		}

		public CCellBasis(ViewManager vmgr, ClusterSetScheme scheme, ClusterSetSettings settings) {
			Scheme = scheme;

			if(settings.ShowBack) {
				// The background is inset by half the pen thickness so that a border stroke
				// centered on its edge ends exactly at the paddings.
				BackRect = new Rect(
					scheme.CellLeftPadding + scheme.CellBorderPen.Thickness / 2.0,
					scheme.CellVertPadding + scheme.CellBorderPen.Thickness / 2.0,
					settings.ClusterWidth - scheme.CellLeftPadding - scheme.CellRightPadding - scheme.CellBorderPen.Thickness,
					vmgr.QuoteHeight - scheme.CellVertPadding * 2.0 - scheme.CellBorderPen.Thickness
				);
				// The text area moves in another half thickness on each side, so it lies fully
				// inside the border stroke.
				Rect = new Rect(
					scheme.CellLeftPadding + scheme.CellBorderPen.Thickness,
					scheme.CellVertPadding + scheme.CellBorderPen.Thickness,
					BackRect.Width - scheme.CellBorderPen.Thickness,
					BackRect.Height - scheme.CellBorderPen.Thickness
				);
			}
			else
				Rect = new Rect(scheme.CellLeftPadding,
					scheme.CellVertPadding,
					settings.ClusterWidth - scheme.CellLeftPadding - scheme.CellRightPadding,
					vmgr.QuoteHeight - scheme.CellVertPadding * 2.0
				);

			HalfRectWidth = Rect.Width / 2.0;

			// Range left above the minimum opacity; for example, MinOpacity 0.3 gives 0.7.
			OpacityRatio = 1.0 - scheme.MinOpacity;

			// Remains null unless there are at least two texts, because only then are separators
			// drawn.
			Separators = null;

			if(settings.CellTexts.Length > 0) {
				PrinterCount = settings.CellTexts.Length;
				printers = new CellTextPrinter[PrinterCount];
				int n = PrinterCount - 1;
				double sepWidth, printerWidth;
				if(n > 0) {
					// A separator's width is proportional to the cell height plus one text margin;
					// for example, width 100, two texts and a separator of 10 give columns of (100
					// - 10) / 2 = 45.
					sepWidth = Rect.Height * scheme.CellTextSepRatio + vmgr.Scheme.TextHMargin;
					printerWidth = (Rect.Width - sepWidth * n) / PrinterCount;

					Separators = new StreamGeometry();
					// Each separator runs from the bottom of its gap to the top, inset half a
					// margin at each end, so it leans to the right.
					var p1 = new Point(Rect.X + printerWidth + vmgr.Scheme.TextHMargin / 2.0, Rect.Y + Rect.Height);
					var p2 = new Point(Rect.X + printerWidth - vmgr.Scheme.TextHMargin / 2.0 + sepWidth, Rect.Y);
					// Step between consecutive separators: one column plus one separator.
					double dx = printerWidth + sepWidth;
					using(StreamGeometryContext sct = Separators.Open()) {
						for(int i = 0; i < n; i++) {
							sct.BeginFigure(p1, false, false);
							sct.LineTo(p2, true, false);
							p1.X += dx;
							p2.X += dx;
						}
					}
					Separators.Freeze();
				}
				else {
					sepWidth = 0.0;
					printerWidth = Rect.Width / PrinterCount;
				}

				// Each y is where text of that font's height ends when centered vertically; for
				// example, Y 2, height 20 and font height 12 give 2 + (20 + 12) / 2 = 18.
				double y11 = Rect.Y + (Rect.Height + scheme.CellFont1.Height) / 2.0;
				double y21 = Rect.Y + (Rect.Height + scheme.CellFont2.Height) / 2.0;
				double w1 = printerWidth - vmgr.Scheme.TextHMargin * 2.0;
				// Width of a minus sign per font: each basis places its second point that far
				// right of the first, and the right limit is reduced by the same amount.
				double dw11 = scheme.CellFont1.GetTextWidth("-");
				double dw21 = scheme.CellFont2.GetTextWidth("-");
				double xRight11 = w1 - dw11;
				double xRight21 = w1 - dw21;

				// Horizontal guidelines at these y values snap text rendering to device pixels.
				var gl11 = new GuidelineSet(null, new double[] { y11 });
				gl11.Freeze();
				var gl21 = new GuidelineSet(null, new double[] { y21 });
				gl21.Freeze();

				for(int i = 0; i < settings.CellTexts.Length; i++) {
					var mp11 = new Point(Rect.X + vmgr.Scheme.TextHMargin + (printerWidth + sepWidth) * i, y11);
					var mp12 = new Point(mp11.X + dw11, y11);
					var basis1 = new CellTextBasis(scheme.CellTextBrush, scheme.CellFont1, gl11, mp11, mp12, xRight11);
					// The same start point is reused for the second font after moving it to that
					// font's y.
					mp11.Y = mp12.Y = y21;
					var mp22 = new Point(mp11.X + dw21, y21);
					var basis2 = new CellTextBasis(scheme.CellTextBrush, scheme.CellFont2, gl21, mp11, mp22, xRight21);
					printers[i] = new CellTextPrinter(settings.CellTexts[i], w1, basis1, basis2);
				}
			}
		}
	}
}
