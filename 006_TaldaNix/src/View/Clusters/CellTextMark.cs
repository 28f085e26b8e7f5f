namespace TaldaNix.View.Clusters
{
	/// <summary>
	/// Rule that prints a cell text with the second font. Maximum marks the cluster's largest
	/// value; BoughtAbove marks a Sold of at least MarkRatio times the Bought of the cell above,
	/// SoldUnder a Bought of at least MarkRatio times the Sold of the cell below.
	/// </summary>
	public enum CellTextMark
	{
		None,
		Maximum,
		BoughtAbove,
		SoldUnder
	}
}
