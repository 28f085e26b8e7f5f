namespace TaldaNix.Workspace.ClusterSet
{
	/// <summary>
	/// What closes a cluster when it reaches ClusterSize: seconds (Time), contracts (Volume),
	/// price steps between high and low (Range), deals (Ticks) or absolute delta (Delta). The
	/// dialog casts its selected index to this type, so its list keeps this order.
	/// </summary>
	internal enum ClusterBase
	{
		Time,
		Volume,
		Range,
		Ticks,
		Delta
	}
}
