using TaldaNix.EnumItems;

namespace TaldaNix
{
	/// <summary>
	/// Вид действия операции (OwnAction.Type).
	/// </summary>
	internal enum ActionType
	{
		[Text("Купить")] Buy,
		[Text("Продать")] Sell,
		/// <summary>Заявка в сторону текущей позиции.</summary>
		[Text("Увеличить позицию")] Upsize,
		/// <summary>Заявка против текущей позиции.</summary>
		[Text("Закрыть позицию")] Close,
		/// <summary>Пауза Quantity мс.</summary>
		[Text("Пауза")] Pause,
		/// <summary>Ожидание: действий с ID = Value (0 - всех), сделок (Similar), результата позиции (Position).</summary>
		[Text("Ожидание")] Wait,
		/// <summary>Снятие заявок с ожиданием их снятия.</summary>
		[Text("Снять и ждать")] Kill,
		/// <summary>Снятие заявок без ожидания.</summary>
		[Text("Снять")] Cancel,
		/// <summary>Задание (Absolute) или изменение (WorkSize) рабочего объема.</summary>
		[Text("Рабочий объём")] WorkSize,
		/// <summary>Выполнение операции с ID = Value.</summary>
		[Text("Операция")] Operation
	}

	/// <summary>
	/// Цена, от которой отсчитывается Value действия.
	/// </summary>
	internal enum BaseQuote
	{
		None,
		/// <summary>Value - сама цена.</summary>
		[Text("Абсолютная")] [Text("Абс.", 1)] Absolute,
		/// <summary>Встречная котировка: аск для покупки, бид для продажи.</summary>
		[Text("Встречная")] [Text("Встр.", 1)] Counter,
		/// <summary>Попутная котировка: бид для покупки, аск для продажи.</summary>
		[Text("Попутная")] [Text("Попут.", 1)] Similar,
		/// <summary>Цена, указанная мышью.</summary>
		[Text("Заданная")] [Text("Задан.", 1)] Stated,
		/// <summary>Встречный лимит цены: верхний для покупки, нижний для продажи.</summary>
		[Text("Встречный лимит")] [Text("Лимит", 1)] CounterLimit,
		/// <summary>Цена позиции.</summary>
		[Text("Позиция")] [Text("Поз.", 1)] Position
	}

	/// <summary>
	/// Как понимать Quantity действия.
	/// </summary>
	internal enum QtyType
	{
		None,
		/// <summary>Количество лотов.</summary>
		Absolute,
		/// <summary>Процент рабочего объема.</summary>
		WorkSize,
		/// <summary>Процент позиции.</summary>
		Position
	}

	/// <summary>
	/// Вид стоп-заявки.
	/// </summary>
	internal enum StopType
	{
		None,
		/// <summary>Хранится программой; срабатывает, когда цена доходит до стоп-цены против позиции.</summary>
		[Text("Локальный")] Local,
		/// <summary>Хранится программой; срабатывает, когда цена доходит до стоп-цены в сторону позиции.</summary>
		[Text("Реверсивный")] Reverse,
		/// <summary>Выставляется на бирже через IStopOrderTrader.</summary>
		[Text("Внешний")] External
	}

	/// <summary>
	/// Место новых авто-заявок в очереди действий.
	/// </summary>
	internal enum InitialPlace
	{
		OnTop,
		Last
	}
}
