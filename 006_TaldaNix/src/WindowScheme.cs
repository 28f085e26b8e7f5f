using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types.Serialization;
using TaldaNix.Workspace.ClusterSet;
using TaldaNix.Workspace.GuideGraph;
using TaldaNix.Workspace.HLevels;
using TaldaNix.Workspace.MarketTone;
using TaldaNix.Workspace.OrderBook;
using TaldaNix.Workspace.Singles;
using TaldaNix.Workspace.TickerTape;
using TaldaNix.Workspace.TotalVolume;

namespace TaldaNix
{
	/// <summary>
	/// Схема оформления торговых окон: цвета, перья, шрифты и размеры всех представлений, общая
	/// для окон (TaldaNixSettings.WindowScheme). Разделы-структуры получают числовые значения
	/// по умолчанию при создании схемы; кисти, перья, шрифты и раздел кластеров - из атрибутов
	/// при доводке (Finisher), так что новая схема готова к работе только после нее.
	/// </summary>
	[FinishInit]
	internal sealed class WindowScheme
	{
		[BrushNode, BrushInitValue("White")]
		public SolidColorBrush BackBrush;

		/// <summary>
		/// Отступы текста от краев ячеек по горизонтали и вертикали.
		/// </summary>
		public double TextHMargin = 3;
		public double TextVMargin = 2;

		public OrderBookScheme OrderBook = new OrderBookScheme(null);
		public TickerTapeScheme TickerTape = new TickerTapeScheme(null);
		public GrowingVolumeScheme GrowingVolume = new GrowingVolumeScheme(null);
		public TotalVolumeScheme TotalVolume = new TotalVolumeScheme(null);
		public GuideGraphScheme GuideGraph = new GuideGraphScheme(null);
		public MarketToneScheme MarketTone = new MarketToneScheme(null);
		public PositionInfoScheme PositionInfo = new PositionInfoScheme(null);
		public OrdersInfoScheme OrdersInfo = new OrdersInfoScheme(null);
		public OrderMoverScheme OrderMover = new OrderMoverScheme(null);
		public HighlighterScheme Highlighter = new HighlighterScheme(null);
		public HLevelsScheme HLevels = new HLevelsScheme(null);
		public VSplitterScheme VSplitter = new VSplitterScheme(null);
		public MessengerScheme Messenger = new MessengerScheme(null);
		[ObjectInitValue]
		public ClusterSetScheme ClusterSet;

		/// <summary>
		/// Линии графика спрэда и линии сетки цен (шаги WindowSettings.Grid1Step и Grid2Step).
		/// </summary>
		[PenNode, PenInitValue("#9FFF69B4", 1)] public Pen AskGraphPen;
		[PenNode, PenInitValue("#9F3CB371", 1)] public Pen BidGraphPen;
		[PenNode, PenInitValue("#FFEBEBEB", 1)] public Pen HGridLine1Pen;
		[PenNode, PenInitValue("#FFC8C8C8", 1)] public Pen HGridLine2Pen;

		/// <summary>
		/// Автоцентрирование: начинается, когда спрэд ушел от центра дальше CenteringStart высоты
		/// окна, и идет шагами в 1/CenteringDiv расстояния, но не менее CenteringMin пикселей.
		/// Сдвиг мышью больше CenteringDisable пикселей выключает его.
		/// </summary>
		public double CenteringStart = 0.2;
		public double CenteringMin = 1;
		public double CenteringDiv = 10;
		public double CenteringDisable = 3;

		/// <summary>
		/// Шаг, наименьший и наибольший масштаб окна.
		/// </summary>
		public double ViewScaleDelta = 0.05;
		public double ViewScaleMin = 0.5;
		public double ViewScaleMax = 2;

		/// <summary>
		/// Прозрачность окна без фокуса.
		/// </summary>
		public double LostFocusOpacity = 0.7;
		/// <summary>
		/// Прокрутка на страницу - доля высоты окна.
		/// </summary>
		public double ManualScrollSize = 0.5;

		/// <summary>
		/// Периоды медленной и быстрой скользящих средних биржевой информации.
		/// </summary>
		public int ExchInfoSlowEma = 60;
		public int ExchInfoFastEma = 10;

		/// <summary>
		/// Время без данных от подключения, после которого выдается предупреждение, мс.
		/// </summary>
		public int DataRcvTimeout = 20000;
		/// <summary>
		/// Сколько медленных тиков обновления (250 мс) горит значок выполненной клавишей операции.
		/// </summary>
		public int KeyEventShowTicks = 4;
		/// <summary>
		/// Через сколько медленных тиков расхождения позиции по заявкам и по сделкам выдается
		/// предупреждение.
		/// </summary>
		public int PosMistimingWarning = 40;
		/// <summary>
		/// Наибольшее число действий одной операции.
		/// </summary>
		public int OpActionsLimit = 50;
	}
}
