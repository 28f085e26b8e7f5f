namespace TaldaNix.View.Clusters
{
	/// <summary>
	/// Value a cell text shows; each member has its own case in CCell.Refresh. Saved by name; the
	/// dialog's list of texts follows this order.
	/// </summary>
	public enum CellTextType
	{
		Volume,
		Bought,
		Sold,
		BoughtPct,
		SoldPct,
		Delta,
		DeltaPct,
		Ticks,
		BuyTicks,
		SellTicks,
		BuyTicksPct,
		SellTicksPct,
		AvgVolume,
		AvgBuy,
		AvgSell,
		OIChange
	}
}
