using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.View.Clusters.Internals
{
	/// <summary>
	/// Layouts of the candle body drawn beside a cluster, one per direction. A struct: each CBody
	/// keeps its own copy and moves the copy's rectangles to its prices.
	/// </summary>
	struct CBodyBasis
	{
		public readonly ClusterSetScheme Scheme;
		public CBodyLayout Up, Down, Doji;

		public CBodyBasis(ViewManager vmgr, ClusterSetScheme scheme, ClusterSetSettings settings)
		{
			Scheme = scheme;
			// Each pen has its own thickness, so each direction gets its own inset.
			Up = new CBodyLayout(vmgr, scheme, scheme.BodyUpPen, scheme.BodyWidth);
			Down = new CBodyLayout(vmgr, scheme, scheme.BodyDownPen, scheme.BodyWidth);
			Doji = new CBodyLayout(vmgr, scheme, scheme.BodyDojiPen, scheme.BodyWidth);
		}
	}
}
