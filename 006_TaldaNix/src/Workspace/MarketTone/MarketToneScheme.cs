/*
 * Colors, pens and layout numbers for a market tone display. Brush and pen fields carry node
 * attributes with initial color values, and the numeric fields get their defaults from the
 * constructor; the FinishInit attribute asks for a FinishInit call once fields are set from XML.
 */
using System.Windows.Media;
using TaldaNix.Types.Serialization;
using TaldaNix.Serialization;

namespace TaldaNix.Workspace.MarketTone
{
	[FinishInit]
	internal struct MarketToneScheme
	{
		[BrushNode, BrushInitValue("#B4F0F0F0")]
		public SolidColorBrush BackBrush;
		[PenNode, PenInitValue("Silver", 1)]
		public Pen BorderPen;
		[BrushNode, BrushInitValue("LimeGreen")]
		public SolidColorBrush BullBrush;
		[BrushNode, BrushInitValue("LightGreen")]
		public SolidColorBrush BullOvrBrush;
		[BrushNode, BrushInitValue("Salmon")]
		public SolidColorBrush BearBrush;
		[BrushNode, BrushInitValue("LightPink")]
		public SolidColorBrush BearOvrBrush;
		[BrushNode, BrushInitValue("#9FDCDCDC")]
		public SolidColorBrush BalanceBrush;
		[PenNode, PenInitValue("Gray", 1)]
		public Pen BalancePen;
		public double Offset;
		public double MeterWidth;
		public double MeterDistance;
		public double OverloadMargin;
		public double BalanceXRatio;
		public double BalanceYRatio;
		public int DecreaseInterval;

		/// <summary>
		/// The object argument is never read; it only selects this constructor, which leaves
		/// brushes and pens null and fills the numeric defaults.
		/// </summary>
		public MarketToneScheme(object initialize)
		{
			BackBrush = null;
			BorderPen = null;
			BullBrush = null;
			BullOvrBrush = null;
			BearBrush = null;
			BearOvrBrush = null;
			BalanceBrush = null;
			BalancePen = null;
			Offset = 14;
			MeterWidth = 14;
			MeterDistance = 8;
			OverloadMargin = 2;
			BalanceXRatio = 0.8;
			BalanceYRatio = 0.25;
			DecreaseInterval = 50;
		}
	}
}
