namespace TaldaNix.View.Clusters
{
	/// <summary>
	/// Horizontal placement of a cell text inside its column (see CellTextPrinter).
	/// </summary>
	public enum CellTextAlign
	{
		Left,
		Center,
		Right
	}
}
