/*
 * Brush and pen settings for the order mover's selector and target, with defaults declared in the
 * init-value attributes. The constructor ignores its argument and nulls all four fields, because a
 * struct constructor must assign every field.
 */
using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.Singles
{
	[FinishInit]
	internal struct OrderMoverScheme
	{
		[BrushNode]
		[BrushInitValue("Transparent")]
		public SolidColorBrush SelectorBrush;
		[PenNode]
		[PenInitValue("Black", 1)]
		public Pen SelectorPen;

		[BrushNode]
		[BrushInitValue("Transparent")]
		public SolidColorBrush TargetBrush;
		[PenNode]
		[PenInitValue("Gray", 2)]
		public Pen TargetPen;

		public OrderMoverScheme(object initialize)
		{
			SelectorBrush = null;
			SelectorPen = null;

			TargetBrush = null;
			TargetPen = null;
		}
	}
}
