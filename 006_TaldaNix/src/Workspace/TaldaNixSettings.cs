using TaldaNix.Connector.Manager;
using TaldaNix.Serialization;
using TaldaNix.Types;

namespace TaldaNix.Workspace
{
	/// <summary>
	/// Общие настройки программы в рабочем окружении: подключения, схема оформления окон,
	/// поведение главного окна и положение служебных окон. Значения по умолчанию заданы
	/// инициализаторами полей, схема создается при доводке (Finisher).
	/// </summary>
	[FinishInit]
	internal sealed class TaldaNixSettings
	{
		/// <summary>
		/// Настройки подключений. Program передает их ConnectorManager при запуске, затем
		/// обнуляет и при выходе записывает заново.
		/// </summary>
		public ConnectorSettings[] Connectors = new ConnectorSettings[0];

		[ObjectInitValue]
		public WindowScheme WindowScheme;

		public bool WindowTopmost = true;
		/// <summary>
		/// Кнопки окон в главном окне располагаются вертикально.
		/// </summary>
		public bool VertOrientation;
		public bool ConfirmExit = true;
		/// <summary>
		/// Загружать историю сделок при открытии окон.
		/// </summary>
		public bool LoadHistory = true;
		/// <summary>
		/// Сохранять журнал сделок в файл.
		/// </summary>
		public bool TradeLogSave = true;
		/// <summary>
		/// Отметки редактора позиции: очищать журнал сделок и статистику.
		/// </summary>
		public bool PosEditClearLog;
		public bool PosEditClearStat;

		public TradeWindowTitle TradeWindowTitle = TradeWindowTitle.CName | TradeWindowTitle.AuxCode;

		/// <summary>
		/// Шаг цены окна риск-менеджера.
		/// </summary>
		public double RiskManPriceStep = 1;

		public WindowLocation MainWindowLocation = new WindowLocation(20, 20);
		public WindowBounds PlayerBounds = new WindowBounds(120, 120, 640, 360);
		public WindowLocation RecorderLocation = new WindowLocation(140, 140);
	}
}
