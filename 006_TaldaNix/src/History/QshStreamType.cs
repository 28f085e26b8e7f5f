namespace TaldaNix.History
{
	/// <summary>
	/// Тип потока в файле истории; пишется в заголовок потока одним байтом.
	/// </summary>
	public enum QshStreamType : byte
	{
		Quotes = 1,
		Deals,
		OwnOrders,
		OwnTrades,
		Messages,
		AuxInfo,
		OrdLog
	}
}
