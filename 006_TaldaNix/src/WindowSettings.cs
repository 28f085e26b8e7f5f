using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using TaldaNix.Serialization;
using TaldaNix.TradeLog;
using TaldaNix.Types;
using TaldaNix.Types.Serialization;
using TaldaNix.Workspace.ClusterSet;
using TaldaNix.Workspace.GuideGraph;
using TaldaNix.Workspace.HLevels;
using TaldaNix.Workspace.MarketTone;
using TaldaNix.Workspace.OrderBook;
using TaldaNix.Workspace.TickerTape;
using TaldaNix.Workspace.TotalVolume;
using TaldaNix.Workspace.Trading;

namespace TaldaNix
{
	/// <summary>
	/// Настройки одного торгового окна (файл .qsw): инструмент, счет, рабочий объем, положение
	/// окна, операции и их назначение клавишам и мыши, параметры представлений. Новый экземпляр
	/// уже содержит значения по умолчанию. Разделы - поля (структуры меняются на месте).
	/// </summary>
	[FinishInit]
	internal sealed class WindowSettings
	{
		public Quid Id;

		public Security Security = Security.Empty;
		public Account Account;
		/// <summary>
		/// Название окна, добавляемое к заголовку.
		/// </summary>
		public string UserTitle;
		public int WorkSize = 1;

		public double ViewScale = 1;
		public WindowBounds WindowBounds = new WindowBounds(100, 100, 360, 640);
		public WindowState WindowState = WindowState.Normal;

		/// <summary>
		/// Операции по их ID.
		/// </summary>
		[OperationsNode]
		public Dictionary<int, Operation> Operations = new Dictionary<int, Operation>();
		public KeyBinding[] KeyDownBindings = new KeyBinding[0];
		public KeyBinding[] KeyUpBindings = new KeyBinding[0];
		public MouseBinding[] MouseBindings = new MouseBinding[0];
		/// <summary>
		/// ID операции закрытия позиции (0 - нет), как ее выбирает окно настроек.
		/// </summary>
		public int OpOnClose;

		/// <summary>
		/// Шаги линий сетки цен в пунктах.
		/// </summary>
		public int Grid1Step = 10;
		public int Grid2Step = 50;

		/// <summary>
		/// График спрэда: интервал отсчетов в мс и ширина отсчета (0 - график не строится).
		/// </summary>
		public int SpreadTickInterval = 250;
		public double SpreadTickWidth = 1;
		/// <summary>
		/// Плотность графика нарастающего объема (0 - не показывается).
		/// </summary>
		public double GVolumeDensity = 1;
		/// <summary>
		/// Показывать цену позиции, приведенную с учетом закрытых частей.
		/// </summary>
		public bool ReducePosPrice;

		public ClusterSetSettings[] ClusterSets = new ClusterSetSettings[0];
		/// <summary>
		/// ID набора кластеров, который растягивается по ширине окна (0 - нет).
		/// </summary>
		public int RubberClusterId;

		public OrderBookSettings OrderBook = new OrderBookSettings(null);
		public TickerTapeSettings TickerTape = new TickerTapeSettings(null);
		public TotalVolumeSettings TotalVolume = new TotalVolumeSettings(null);
		public HLevelsSettings HLevels = new HLevelsSettings(null);
		public GuideGraphSettings GuideGraph = new GuideGraphSettings(null) { Sources = new GuideSource[0] };
		public MarketToneSettings MarketTone = new MarketToneSettings(null) { Sources = new ToneSource[0] };
		public AutoOrdersSettings AutoOrders = new AutoOrdersSettings(null);
		public EmulatorSettings Emulator = new EmulatorSettings(null);
		public TradeLogSettings TradeLog = new TradeLogSettings();

		/// <summary>
		/// Глубокая копия (Cloner). Словарь операций Cloner не обходит: он хранит ссылки на самого
		/// себя (Keys, Values), а операции неизменяемы, поэтому копия получает новый словарь с
		/// теми же операциями.
		/// </summary>
		public WindowSettings Clone()
		{
			var s = (WindowSettings)MemberwiseClone();
			foreach (FieldInfo field in typeof(WindowSettings).GetFields(
				BindingFlags.Instance | BindingFlags.Public))
			{
				if (field.Name != nameof(Operations))
					field.SetValue(s, Cloner.DeepClone(field.GetValue(this), field.FieldType));
			}
			if (Operations != null)
				s.Operations = new Dictionary<int, Operation>(Operations);
			return s;
		}
	}
}
