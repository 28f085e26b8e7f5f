using System;

namespace TaldaNix
{
	/// <summary>
	/// Выравнивание объема в котировке стакана (OrderBookSettings.VolumeAlign).
	/// </summary>
	internal enum QuoteVolumeAlign
	{
		Left,
		Right
	}

	/// <summary>
	/// Где в окне показывается элемент (суммарные объемы, индикаторы тона рынка).
	/// </summary>
	internal enum ViewItemLocation
	{
		/// <summary>Не показывается.</summary>
		None,
		Top,
		Bottom,
		/// <summary>Сверху и снизу.</summary>
		Edges
	}

	/// <summary>
	/// Что добавляется к тикеру в заголовке торгового окна (кроме названия, заданного пользователем).
	/// </summary>
	[Flags]
	internal enum TradeWindowTitle
	{
		None = 0,
		CName = 1,
		AuxCode = 2,
		Account = 4,
		WinId = 8
	}
}
