using System.Windows.Media;

namespace TaldaNix.View.Graphics
{
	/// <summary>
	/// Geometry shared by all prints of a ticker tape, computed once from the scheme and settings;
	/// any change to them needs a new instance. Print coordinates start at the top of the print's
	/// price row.
	/// </summary>
	internal sealed class PrintBasis
	{
		public readonly Workspace.TickerTape.TickerTapeScheme Scheme;
		public readonly Workspace.TickerTape.TickerTapeSettings Settings;

		public readonly double QuoteHeight;
		/// <summary>
		/// Centre of a ball: the middle of the row.
		/// </summary>
		public readonly double BallY;
		/// <summary>
		/// Baseline that centres the text height on BallY, snapped by BallGlSet.
		/// </summary>
		public readonly double BallTextY;
		public readonly GuidelineSet BallGlSet;
		/// <summary>
		/// Text height plus the vertical text margins; a box is never lower than this.
		/// </summary>
		public readonly double TextRectSingleHeight;
		/// <summary>
		/// TextRectSingleHeight squared, for the diagonal of the text box that a ball must cover.
		/// </summary>
		public readonly double SquaredHeight;
		public readonly double DoubleTextHMargin;
		public readonly double RectPenThikness;
		public readonly double HalfRectPenThikness;
		/// <summary>
		/// Printed volumes are divided by Volume3Div (1 divides by nothing), e.g. 2500 with 1000
		/// prints as 3.
		/// </summary>
		public readonly double VolumeMultiplier;

		public PrintBasis(ViewManager vmgr)
		{
			Scheme = vmgr.Scheme.TickerTape;
			Settings = vmgr.Settings.TickerTape;

			QuoteHeight = vmgr.QuoteHeight;
			BallY = QuoteHeight / 2;
			BallTextY = (QuoteHeight + Scheme.Font.Height) / 2;
			BallGlSet = new GuidelineSet(null, new[] { BallTextY });
			BallGlSet.Freeze();

			TextRectSingleHeight = Scheme.Font.Height + vmgr.Scheme.TextVMargin * 2;
			SquaredHeight = TextRectSingleHeight * TextRectSingleHeight;
			DoubleTextHMargin = vmgr.Scheme.TextHMargin * 2;
			RectPenThikness = Scheme.RectPen.Thickness;
			HalfRectPenThikness = RectPenThikness / 2;
			VolumeMultiplier = Settings.Volume3Div > 0 ? 1.0 / Settings.Volume3Div : 1.0;
		}
	}
}
