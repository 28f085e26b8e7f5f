using TaldaNix.EnumItems;

namespace TaldaNix.Workspace.ClusterSet
{
	/// <summary>
	/// How a cluster cell's background is filled (see CCell.Refresh). The dialog casts its
	/// selected index to this type, so its list keeps this order.
	/// </summary>
	internal enum CellFill
	{
		[Text("Без заливки")]
		None,
		[Text("Двойная: объём")]
		Double,
		[Text("Дельта: покупки – продажи")]
		Delta,
		[Text("Баланс: покупки / продажи")]
		BalanceBuySell,
		[Text("Баланс: продажи / покупки")]
		BalanceSellBuy,
		[Text("От центра: продажи | покупки")]
		CenteredSellBuy
	}
}
