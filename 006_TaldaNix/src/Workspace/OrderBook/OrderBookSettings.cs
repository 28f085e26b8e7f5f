using TaldaNix.Serialization;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.OrderBook
{
	internal struct OrderBookSettings
	{
		/// <summary>
		/// Quote's volume alignment.
		/// </summary>
		public QuoteVolumeAlign VolumeAlign;

		/// <summary>
		/// Threshold for volume in first color.
		/// </summary>
		public int FillVolume1;

		/// <summary>
		/// Threshold for volume in second color.
		/// </summary>
		public int FillVolume2;

		/// <summary>
		/// Extend price by day min and max?
		/// </summary>
		public bool SpreadPrices;

		/// <summary>
		/// Volume pane width.
		/// </summary>
		public double VolumeWidth;

		/// <summary>
		/// Price pane width.
		/// </summary>
		public double PriceWidth;

		/// <summary>
		/// Ctor.
		/// </summary>
		public OrderBookSettings(object initialize)
		{
			// The argument is ignored. A struct cannot declare a parameterless constructor, so
			// this one exists only to set the defaults.
			VolumeAlign = QuoteVolumeAlign.Left;
			FillVolume1 = 300;
			FillVolume2 = 1500;
			SpreadPrices = false;
			VolumeWidth = 70d;
			PriceWidth = 50d;
		}
	}
}
