namespace TaldaNix.Workspace.MarketTone
{
	/// <summary>
	/// Инструмент, по сделкам которого индикатор показывает тон рынка.
	/// </summary>
	internal sealed class ToneSource : SecurityContainer
	{
		public ToneSource() : base()
		{
			// With no arguments, the source has an empty security.
			Security = Security.Empty;
		}

		/// <summary>
		/// Two sources count as equal when their security entries match. Passing null for either
		/// argument throws an exception.
		/// </summary>
		public static bool Equals(ToneSource x, ToneSource y)
		{
			return x.Security.Entry == y.Security.Entry;
		}
	}
}
