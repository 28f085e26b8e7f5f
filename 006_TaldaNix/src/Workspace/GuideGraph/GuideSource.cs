/*
 * A security with two weights that both default to 1, plus a static comparison by entry string and
 * exact weight values.
 */
namespace TaldaNix.Workspace.GuideGraph
{
	internal sealed class GuideSource : SecurityContainer
	{
		public double Wnew { get; set; }
		public double Wsrc { get; set; }

		public GuideSource() : base()
		{
			Security = Security.Empty;
			Wnew = 1d;
			Wsrc = 1d;
		}

		public GuideSource(string secEntry, double wnew, double wsrc) : base()
		{
			Security = new Security(secEntry);
			Wnew = wnew;
			Wsrc = wsrc;
		}

		/// <summary>
		/// Compares by value, not by reference; the weights must match with exact double equality.
		/// </summary>
		public static bool Equals(GuideSource x, GuideSource y)
		{
			return x.Security.Entry == y.Security.Entry && x.Wnew == y.Wnew && x.Wsrc == y.Wsrc;
		}
	}
}
