/*
 * Declares two WPF colour schemes as structs of brushes and pens. On each field, one attribute
 * names the node type used to serialize it and another gives its initial colour, with a thickness
 * for pens.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace TaldaNix.Workspace.Singles
	{
	/// <summary>
	/// Six fields: background brush, border pen, text brush, profit and loss brushes, and a pen for
	/// the result.
	/// </summary>
	[Serialization.FinishInit]
	internal struct PositionInfoScheme
		{
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("Silver")]
		public SolidColorBrush BackBrush;
		
		[Types.Serialization.PenNode]
		[Types.Serialization.PenInitValue("Silver",1.0)]
		public Pen BorderPen;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("Black")]
		public SolidColorBrush TextBrush;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("PaleGreen")]
		public SolidColorBrush ProfitBrush;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("LightSalmon")]
		public SolidColorBrush LossBrush;
		
		[Types.Serialization.PenNode]
		[Types.Serialization.PenInitValue("Gray",1.0)]
		public Pen ResultPen;

		/// <summary>
		/// The argument is not read. A struct constructor must assign every field, so each one
		/// starts null here.
		/// </summary>
		public PositionInfoScheme(object initialize)
			{
			BackBrush=null;
			BorderPen=null;
			TextBrush=null;
			ProfitBrush=null;
			LossBrush=null;
			ResultPen=null;
			}
		}

	/// <summary>
	/// Four groups (order, local, external and mixed), each with a fill brush, an outline pen and a
	/// black text brush.
	/// </summary>
	[Serialization.FinishInit]
	internal struct OrdersInfoScheme
		{
		/// <summary>
		/// The fill colours use #AARRGGBB notation, and alpha 80 hex (128 of 255) makes them about
		/// half transparent over whatever lies beneath.
		/// </summary>
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("#807FFFD4")]
		public SolidColorBrush OrderBrush;
		
		[Types.Serialization.PenNode]
		[Types.Serialization.PenInitValue("Cyan",1.0)]
		public Pen OrderPen;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("Black")]
		public SolidColorBrush OrderTextBrush;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("#80FFA500")]
		public SolidColorBrush LocalBrush;
		
		[Types.Serialization.PenNode]
		[Types.Serialization.PenInitValue("Orange",1.0)]
		public Pen LocalPen;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("Black")]
		public SolidColorBrush LocalTextBrush;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("#80FF69B4")]
		public SolidColorBrush ExternalBrush;
		
		[Types.Serialization.PenNode]
		[Types.Serialization.PenInitValue("HotPink",1.0)]
		public Pen ExternalPen;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("Black")]
		public SolidColorBrush ExternalTextBrush;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("#80CD853F")]
		public SolidColorBrush MixedBrush;
		
		[Types.Serialization.PenNode]
		[Types.Serialization.PenInitValue("Peru",1.0)]
		public Pen MixedPen;
		
		[Types.Serialization.BrushNode]
		[Types.Serialization.BrushInitValue("Black")]
		public SolidColorBrush MixedTextBrush;

		/// <summary>
		/// As in PositionInfoScheme, the argument is ignored and every field is set to null.
		/// </summary>
		public OrdersInfoScheme(object initialize)
			{
			OrderBrush=null;
			OrderPen=null;
			OrderTextBrush=null;
			LocalBrush=null;
			LocalPen=null;
			LocalTextBrush=null;
			ExternalBrush=null;
			ExternalPen=null;
			ExternalTextBrush=null;
			MixedBrush=null;
			MixedPen=null;
			MixedTextBrush=null;
			}
		}
	}
