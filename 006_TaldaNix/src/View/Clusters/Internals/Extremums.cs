/*
 * Groups six Extremum trackers, one per measure named by its field; readonly fields mean each
 * tracker lives as long as the group.
 */
namespace TaldaNix.View.Clusters.Internals {
	internal sealed class Extremums {
		public readonly Extremum Volume = new Extremum();
		
		public readonly Extremum Bought = new Extremum();
		
		public readonly Extremum Sold = new Extremum();
		
		public readonly Extremum Ticks = new Extremum();
		
		public readonly Extremum BuyTicks = new Extremum();
		
		public readonly Extremum SellTicks = new Extremum();
	}
}
