using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.OrderBook
{
	/// <summary>
	/// Оформление стакана: фон и тексты котировок по видам (свободная цена, спрэд, аск, бид,
	/// лучшие аск и бид), заливка объема, выделение котировки под мышью и разделитель колонок
	/// объема и цены. Font1 - обычный текст, Font2 - выделенный (жирный).
	/// </summary>
	[FinishInit]
	internal struct OrderBookScheme
	{
		[ObjectInitValue(400)] public Font Font1;
		[ObjectInitValue(700)] public Font Font2;

		[BrushNode, BrushInitValue("White")] public SolidColorBrush FreeBackBrush;
		[BrushNode, BrushInitValue("Gray")] public SolidColorBrush FreePriceBrush;
		[BrushNode, BrushInitValue("#FFF8F8F8")] public SolidColorBrush SpreadBackBrush;
		[BrushNode, BrushInitValue("DimGray")] public SolidColorBrush SpreadPriceBrush;

		[BrushNode, BrushInitValue("#FFFFE4E1")] public SolidColorBrush AskBackBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush AskPriceBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush AskVolumeBrush;
		[BrushNode, BrushInitValue("#FFE0FFE0")] public SolidColorBrush BidBackBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush BidPriceBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush BidVolumeBrush;

		[BrushNode, BrushInitValue("LightPink")] public SolidColorBrush BestAskBackBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush BestAskPriceBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush BestAskVolumeBrush;
		[BrushNode, BrushInitValue("LightGreen")] public SolidColorBrush BestBidBackBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush BestBidPriceBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush BestBidVolumeBrush;

		// Заливка объема до порогов OrderBookSettings.FillVolume1 и FillVolume2
		[BrushNode, BrushInitValue("#5F87CEFA")] public SolidColorBrush VolumeFillBrush1;
		[BrushNode, BrushInitValue("#5FFFA500")] public SolidColorBrush VolumeFillBrush2;
		public double FillMargin;

		[BrushNode, BrushInitValue("Transparent")] public SolidColorBrush SelectorBrush;
		[PenNode, PenInitValue("Black", 1)] public Pen SelectorPen;
		[PenNode, PenInitValue("Silver", 1)] public Pen SeparatorPen;

		/// <summary>
		/// Текст на месте цены в спрэде, когда цены спрэда не показываются.
		/// </summary>
		[SimpleInitValue("·")] public string SpreadString;

		/// <summary>
		/// The argument is unused: a struct cannot declare a parameterless constructor. Brushes,
		/// pens, fonts and the spread string start null and come from the init attributes.
		/// </summary>
		public OrderBookScheme(object initialize)
		{
			Font1 = null;
			Font2 = null;
			FreeBackBrush = null;
			FreePriceBrush = null;
			SpreadBackBrush = null;
			SpreadPriceBrush = null;
			AskBackBrush = null;
			AskPriceBrush = null;
			AskVolumeBrush = null;
			BidBackBrush = null;
			BidPriceBrush = null;
			BidVolumeBrush = null;
			BestAskBackBrush = null;
			BestAskPriceBrush = null;
			BestAskVolumeBrush = null;
			BestBidBackBrush = null;
			BestBidPriceBrush = null;
			BestBidVolumeBrush = null;
			VolumeFillBrush1 = null;
			VolumeFillBrush2 = null;
			FillMargin = 1;
			SelectorBrush = null;
			SelectorPen = null;
			SeparatorPen = null;
			SpreadString = null;
		}
	}
}
