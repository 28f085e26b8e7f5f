using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.TickerTape
{
	/// <summary>
	/// Оформление тикерного графика: кисти сделок покупки, продажи и неизвестного направления,
	/// шарик одиночной сделки и прямоугольник агрегированной, линия графика и размеры отпечатков.
	/// </summary>
	[FinishInit]
	internal struct TickerTapeScheme
	{
		[ObjectInitValue(400, 7)] public Font Font;

		[BrushNode, BrushInitValue("#FF90EE90")] public SolidColorBrush BuyBackBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush BuyTextBrush;
		[BrushNode, BrushInitValue("#FFFFB6C1")] public SolidColorBrush SellBackBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush SellTextBrush;
		[BrushNode, BrushInitValue("Gainsboro")] public SolidColorBrush UnknownBackBrush;
		[BrushNode, BrushInitValue("Black")] public SolidColorBrush UnknownTextBrush;

		[PenNode, PenInitValue("Gray", 1)] public Pen BallPen;
		[PenNode, PenInitValue("Gray", 1)] public Pen RectPen;
		[PenNode, PenInitValue("#9F808080", 1)] public Pen GraphPen;

		/// <summary>
		/// Ширина отпечатка сделки объемом меньше Volume2, меньше Volume3 и наименьшая ширина
		/// отпечатка с объемом (от Volume3).
		/// </summary>
		public double PrintWidth1, PrintWidth2, PrintWidth3;
		/// <summary>
		/// Промежуток между отпечатками.
		/// </summary>
		public double PrintDistance;
		/// <summary>
		/// Радиус скругления прямоугольника агрегированной сделки.
		/// </summary>
		public double RectRadius;
		/// <summary>
		/// Сдвиг графика за интервал без сделок (TickerTapeSettings.TickInterval).
		/// </summary>
		public double BlankShift;
		/// <summary>
		/// Наибольшая разница номеров сделок, которые еще объединяются в одну.
		/// </summary>
		public int AggrMaxIdDiff;

		/// <summary>
		/// The argument is unused: a struct cannot declare a parameterless constructor. Brushes,
		/// pens and the font start null and come from the init attributes.
		/// </summary>
		public TickerTapeScheme(object initialize)
		{
			Font = null;
			BuyBackBrush = null;
			BuyTextBrush = null;
			SellBackBrush = null;
			SellTextBrush = null;
			UnknownBackBrush = null;
			UnknownTextBrush = null;
			BallPen = null;
			RectPen = null;
			GraphPen = null;
			PrintWidth1 = 5;
			PrintWidth2 = 9;
			PrintWidth3 = 15;
			PrintDistance = 2;
			RectRadius = 3;
			BlankShift = 4;
			AggrMaxIdDiff = 1;
		}
	}
}
