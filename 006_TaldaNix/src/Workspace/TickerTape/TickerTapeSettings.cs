namespace TaldaNix.Workspace.TickerTape
{
	/// <summary>
	/// Параметры тикерного графика окна.
	/// </summary>
	internal struct TickerTapeSettings
	{
		/// <summary>
		/// Объединять сделки одного времени и направления с близкими номерами.
		/// </summary>
		public bool Aggregation;
		/// <summary>
		/// Рисовать линию через центры отпечатков.
		/// </summary>
		public bool ShowGraph;
		/// <summary>
		/// Интервал без сделок в миллисекундах, после которого график сдвигается.
		/// </summary>
		public int TickInterval;
		/// <summary>
		/// Объем, с которого сделка рисуется; с которого отпечаток крупнее; с которого на нем
		/// пишется объем.
		/// </summary>
		public int Volume1, Volume2, Volume3;
		/// <summary>
		/// Делитель объема в надписи отпечатка (1 - без деления).
		/// </summary>
		public double Volume3Div;

		/// <summary>
		/// The argument is ignored: a struct cannot declare a parameterless constructor, so this
		/// one exists only to set the defaults.
		/// </summary>
		public TickerTapeSettings(object initialize)
		{
			Aggregation = true;
			ShowGraph = true;
			TickInterval = 1000;
			Volume1 = 1;
			Volume2 = 10;
			Volume3 = 50;
			Volume3Div = 1;
		}
	}
}
