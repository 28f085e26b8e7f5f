using System.Windows.Media;
using TaldaNix.Types.Serialization;
using TaldaNix.Serialization;

namespace TaldaNix.Workspace.ClusterSet
{
	/// <summary>
	/// Brush, pen and CellFont2 fields have no initializer, so they stay null unless their
	/// attributes are applied. CellFont1, LegendFont and the numeric fields have values as soon as
	/// an instance is constructed.
	/// </summary>
	[FinishInit]
	internal sealed class ClusterSetScheme
	{
		/// <summary>
		/// Font for cell's text.
		/// </summary>
		public Types.Font CellFont1 = Types.Font.Default;
		/// <summary>
		/// Unlike CellFont1, this font has no field initializer, so its value comes only from this
		/// attribute.
		/// </summary>
		[ObjectInitValue(700)]
		public Types.Font CellFont2;

		/// <summary>
		/// Cell text brush.
		/// </summary>
		[BrushNode, BrushInitValue("Black")]
		public SolidColorBrush CellTextBrush;

		/// <summary>
		/// Cell background brush.
		/// </summary>
		[BrushNode, BrushInitValue("WhiteSmoke")]
		public SolidColorBrush CellBackBrush;

		/// <summary>
		/// Cell padding on left side.
		/// </summary>
		public double CellLeftPadding = 6d;

		/// <summary>
		/// Cell padding on right side.
		/// </summary>
		public double CellRightPadding = 4d;

		/// <summary>
		/// Cell top and bottom padding.
		/// </summary>
		public double CellVertPadding = 1d;

		/// <summary>
		/// Cell borders pen.
		/// </summary>
		[PenNode, PenInitValue("Gainsboro", 0.5d)]
		public Pen CellBorderPen;

		/// <summary>
		/// Cell text-separator vertical ratio.
		/// </summary>
		public double CellTextSepRatio = 0.4d;

		/// <summary>
		/// Min opacity of cell.
		/// </summary>
		public double MinOpacity = 0.1d;

		/// <summary>
		/// Fill brush for first color.
		/// </summary>
		[BrushNode, BrushInitValue("LightBlue")]
		public SolidColorBrush FillBrush1;

		/// <summary>
		/// Fill brush for second color.
		/// </summary>
		[BrushNode, BrushInitValue("Orange")]
		public SolidColorBrush FillBrush2;

		/// <summary>
		/// Buy-balance brush.
		/// </summary>
		[BrushNode, BrushInitValue("#FFA9EFA9")]
		public SolidColorBrush BalanceBuyBrush;

		/// <summary>
		/// Sell-balance brush.
		/// </summary>
		[BrushNode, BrushInitValue("#FFFCC5CE")]
		public SolidColorBrush BalanceSellBrush;

		/// <summary>
		/// Buy-delta brush.
		/// </summary>
		[BrushNode, BrushInitValue("LimeGreen")]
		public SolidColorBrush DeltaBuyBrush;

		/// <summary>
		/// Sell-delta brush.
		/// </summary>
		[BrushNode, BrushInitValue("Salmon")]
		public SolidColorBrush DeltaSellBrush;

		/// <summary>
		/// Body doji brush.
		/// </summary>
		[BrushNode, BrushInitValue("Silver")]
		public SolidColorBrush BodyDojiBrush;

		/// <summary>
		/// Body doji pen.
		/// </summary>
		[PenNode, PenInitValue("Gray", 0.5d)]
		public Pen BodyDojiPen;

		/// <summary>
		/// Body width.
		/// </summary>
		public double BodyWidth = 3d;

		/// <summary>
		/// Body up brush.
		/// </summary>
		[BrushNode, BrushInitValue("LightGreen")]
		public SolidColorBrush BodyUpBrush;

		/// <summary>
		/// Body up pen.
		/// </summary>
		[PenNode, PenInitValue("Gray", 0.5d)]
		public Pen BodyUpPen;

		/// <summary>
		/// Body down brush.
		/// </summary>
		[BrushNode, BrushInitValue("LightPink")]
		public SolidColorBrush BodyDownBrush;

		/// <summary>
		/// Body down pen.
		/// </summary>
		[PenNode, PenInitValue("Gray", 0.5d)]
		public Pen BodyDownPen;

		/// <summary>
		/// Body offset.
		/// </summary>
		public double BodyOffset = 2d;

		/// <summary>
		/// Body vertical margin.
		/// </summary>
		public double BodyVMargin = 1d;

		/// <summary>
		/// Text brush for legend.
		/// </summary>
		[BrushNode, BrushInitValue("Black")]
		public SolidColorBrush LegendTextBrush;

		/// <summary>
		/// Background brush for legend.
		/// </summary>
		[BrushNode, BrushInitValue("Gainsboro")]
		public SolidColorBrush LegendBackBrush;

		/// <summary>
		/// Quote info brush for legend.
		/// </summary>
		[BrushNode, BrushInitValue("DarkGray")]
		public SolidColorBrush LegendInfoBrush;

		/// <summary>
		/// Font for legend text.
		/// </summary>
		public Types.Font LegendFont = Types.Font.Default;

		/// <summary>
		/// Width of cluster requisites.
		/// </summary>
		public double LegendReqWidth = 3d;

		/// <summary>
		/// Width of clipping indicator.
		/// </summary>
		public double ClipIndWidth = 5d;

		/// <summary>
		/// Whether to clear the chart on connect.
		/// </summary>
		public bool ClearOnConnect = true;

		/// <summary>
		/// Grid pen.
		/// </summary>
		[PenNode, PenInitValue("Silver", 1d)]
		public Pen GridPen;
	}
}
