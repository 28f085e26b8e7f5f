/*
 * Text display settings for a cluster cell; Clone makes a member-wise shallow copy.
 */
namespace TaldaNix.View.Clusters
{
	public sealed class CellText
	{
		public CellTextType Type;
		public CellTextAlign Align;
		public CellTextMark Mark;
		public bool Show = true;
		public int MinValue = 1;
		public double MarkRatio = 1;

		public CellText Clone()
		{ return (CellText)MemberwiseClone(); }
	}
}
