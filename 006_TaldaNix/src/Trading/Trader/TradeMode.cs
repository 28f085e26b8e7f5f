namespace TaldaNix.Trading.Trader
{
	/// <summary>
	/// Общий для всех окон режим исполнения заявок (TraderProvider.TradeMode).
	/// </summary>
	internal enum TradeMode
	{
		/// <summary>Обычный режим: заявки идут через коннектор или эмулятор по настройке окна.</summary>
		Normal,
		/// <summary>Принудительная эмуляция (воспроизведение истории).</summary>
		Emulation,
		/// <summary>Исполнение заявок блокировано.</summary>
		Blocking
	}
}
