using TaldaNix.EnumItems;

namespace TaldaNix.View.Clusters
{
	/// <summary>
	/// Value a cell text shows; each member has its own case in CCell.Refresh. Saved by name, so
	/// the order only sets the order of the dialog list.
	/// </summary>
	public enum CellTextType
	{
		[Text("Объём")]
		Volume,
		[Text("Куплено")]
		Bought,
		[Text("Продано")]
		Sold,
		[Text("Куплено, %")]
		BoughtPct,
		[Text("Продано, %")]
		SoldPct,
		[Text("Дельта")]
		Delta,
		[Text("Дельта, %")]
		DeltaPct,
		[Text("Сделок")]
		Ticks,
		[Text("Сделок на покупку")]
		BuyTicks,
		[Text("Сделок на продажу")]
		SellTicks,
		[Text("Сделок на покупку, %")]
		BuyTicksPct,
		[Text("Сделок на продажу, %")]
		SellTicksPct,
		[Text("Средняя сделка")]
		AvgVolume,
		[Text("Средняя покупка")]
		AvgBuy,
		[Text("Средняя продажа")]
		AvgSell,
		[Text("Изменение ОИ")]
		OIChange
	}
}
