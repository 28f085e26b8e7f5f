/*
 * Draws a cell's number as a glyph run using one of two bases (fonts, brushes, origins). The
 * 1-variants use b1 and the 2-variants use b2. Values below Source.MinValue are not drawn.
 * Alignment comes from Source.Align, and the text is formatted with "N" under Env.BaseFormat.
 */
using System;
using System.Windows.Media;

namespace TaldaNix.View.Clusters.Internals
{
	internal sealed class CellTextPrinter
	{
		private readonly double textMaxWidth;
		private readonly CellTextBasis b1;
		private readonly CellTextBasis b2;

		public readonly CellText Source;

		public CellTextPrinter(CellText source,
			double textMaxWidth,
			CellTextBasis b1,
			CellTextBasis b2)
		{
			Source = source;
			this.textMaxWidth = textMaxWidth;
			this.b1 = b1;
			this.b2 = b2;
		}

		public void PrintU1(DrawingContext dc, uint value)
		{
			Print(dc, b1, value);
		}

		public void PrintS1(DrawingContext dc, int value)
		{
			Print(dc, b1, value);
		}

		public void PrintU2(DrawingContext dc, uint value)
		{
			Print(dc, b2, value);
		}

		public void PrintS2(DrawingContext dc, int value)
		{
			Print(dc, b2, value);
		}

		private void Print(DrawingContext dc,
			CellTextBasis b,
			uint value)
		{
			if (value >= Source.MinValue)
			{
				// The guideline set is pushed only when text is drawn, and the matching Pop
				// follows the switch. An Align value with no case draws nothing but still keeps
				// the push and pop paired.
				dc.PushGuidelineSet(b.GlSet);

				switch (Source.Align)
				{
					case CellTextAlign.Left:
						dc.DrawGlyphRun(b.Brush,
							b.Font.CreateLeftGlyphRun(value.ToString("N", Env.BaseFormat),
							b.TextOrigin, textMaxWidth));
						break;
					case CellTextAlign.Center:
						dc.DrawGlyphRun(b.Brush,
							b.Font.CreateCenterGlyphRun(value.ToString("N", Env.BaseFormat),
							b.TextOrigin, textMaxWidth));
						break;
					case CellTextAlign.Right:
						dc.DrawGlyphRun(b.Brush,
							b.Font.CreateRightGlyphRun(value.ToString("N", Env.BaseFormat),
							b.TextOrigin, textMaxWidth));
						break;
				}
				
				dc.Pop();
			}
		}

		private void Print(DrawingContext dc,
			CellTextBasis b,
			int value)
		{
			// The threshold uses the magnitude, so with MinValue 10 the value -12 is drawn and 5
			// is skipped. Math.Abs throws OverflowException for int.MinValue.
			if (Math.Abs(value) >= Source.MinValue)
			{
				dc.PushGuidelineSet(b.GlSet);

				switch (Source.Align)
				{
					case CellTextAlign.Left:

						// In left alignment, negative values start at TextOrigin with
						// textMaxWidth. Zero and positive values start at the basis's SignedOrigin
						// with SignedMaxWidth instead.
						if (value < 0)
						{
							dc.DrawGlyphRun(b.Brush,
								b.Font.CreateLeftGlyphRun(value.ToString("N", Env.BaseFormat),
								b.TextOrigin, textMaxWidth));
						}
						else
						{
							dc.DrawGlyphRun(b.Brush,
								b.Font.CreateLeftGlyphRun(value.ToString("N", Env.BaseFormat),
								b.SignedOrigin, b.SignedMaxWidth));
						}

						break;
					case CellTextAlign.Center:
						dc.DrawGlyphRun(b.Brush,
							b.Font.CreateCenterGlyphRun(value.ToString("N", Env.BaseFormat),
							b.TextOrigin, textMaxWidth));
						break;
					case CellTextAlign.Right:
						dc.DrawGlyphRun(b.Brush,
							b.Font.CreateRightGlyphRun(value.ToString("N", Env.BaseFormat),
							b.TextOrigin, textMaxWidth));
						break;
				}
				
				dc.Pop();
			}
		}
	}
}
