using TaldaNix.Serialization;

namespace TaldaNix.Workspace.GuideGraph
{
	/// <summary>
	/// Задает параметры графика межрыночных спрэдов.
	/// </summary>
	[FinishInit]
	internal struct GuideGraphSettings
	{
		/// <summary>
		/// Источники данных.
		/// </summary>
		public GuideSource[] Sources;
		/// <summary>
		/// Ширина одного интервала.
		/// </summary>
		public double TickWidth;
		/// <summary>
		/// Отображаемый интервал цены.
		/// </summary>
		public double TickHeight;
		/// <summary>
		/// Минимальный временной интервал между точками графика в миллисекундах.
		/// </summary>
		public int MinTickInterval;

		/// <summary>
		/// Создает параметры, используемые по умолчанию.
		/// </summary>
		/// <param name="initialize">
		/// Фиктивное значение, обозначающее создание экземпляра класса
		/// для определения параметров, используемых по умолчанию.
		/// </param>
		public GuideGraphSettings(object initialize)
		{
			// The argument is ignored. A default(GuideGraphSettings) would also zero TickWidth and
			// TickHeight, unlike the 4.0 and 3.0 set here.
			this.Sources = null;
			this.TickWidth = 4.0;
			this.TickHeight = 3.0;
			this.MinTickInterval = 0;
		}
	}
}
