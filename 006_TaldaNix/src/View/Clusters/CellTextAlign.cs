using TaldaNix.EnumItems;

namespace TaldaNix.View.Clusters
{
	/// <summary>
	/// Horizontal placement of a cell text inside its column (see CellTextPrinter).
	/// </summary>
	public enum CellTextAlign
	{
		[Text("Слева")]
		Left,
		[Text("По центру")]
		Center,
		[Text("Справа")]
		Right
	}
}
