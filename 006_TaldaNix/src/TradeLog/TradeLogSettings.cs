using TaldaNix.Types;

namespace TaldaNix.TradeLog {
	internal sealed class TradeLogSettings {
		// - Окно
		public bool Show = false;
		/// <summary>
		/// These are the window defaults: left, top, width, height.
		/// </summary>
		public WindowBounds Bounds = new WindowBounds(
			100d, // #Left
			100d, // #Top
			585d, // #Width
			400d  // #Height
		);
		// - Колонки
		public double[] ColumnWidths = new double[] {
			65d, // #Открытие - Дата
			 50d, // #Открытие - Сторона
			 60d, // #Открытие - Объем
			 65d, // #Открытие - Цена
			 50d, // #Закрытие - Сторона
			 60d, // #Закрытие - Объем
			 70d, // #Закрытие - Цена
			 70d, // #Доход
			 70d, // #Доход на лот
			 70d, // #Комиссионные
			 65d  // #Время удержания
		};
		public bool OpenDate = false;
		public bool OpenQty = true;
		public bool OpenPrice = true;
		public bool CloseDate = false;
		public bool CloseQty = true;
		public bool ClosePrice = true;
		public bool Result = true;
		public bool RPerLot = false;
		public bool Total = true;
		public bool TPerLot = false;
		public bool Duration = false;
		public bool Milliseconds = false;
		// - Дополнительные сведения
		public bool Summary = true;
		public bool ExchInfo = true;
		public bool Position = true;
		// - Прочие настройки
		public int ExtraPrecision = 0;
		public int SingleTradeTimeout = 4000;
	}
}
