using TaldaNix.EnumItems;

namespace TaldaNix.Workspace.ClusterSet
{
	/// <summary>
	/// How a cluster cell's background is filled (see CCell.Refresh). The dialog casts its
	/// selected index to this type, so its list keeps this order.
	/// </summary>
	internal enum CellFill
	{
		[Text("No fill")]
		None,
		[Text("Double: Bought and Sold")]
		Double,
		[Text("Delta: Bought – Sold")]
		Delta,
		[Text("Balance: Bought / Sold")]
		BalanceBuySell,
		[Text("Balance: Sold / Bought")]
		BalanceSellBuy,
		[Text("Centered: Bought – Sold")]
		CenteredSellBuy
	}
}
