namespace qsc.Plaza2
{
	/// <summary>
	/// Codes of the Plaza2 stream fields the connector reads.
	/// </summary>
	static class Enums
	{
		// orders_log.action: 0 - снятие, 1 - постановка, 2 - сделка
		public static class Action
		{
			public const sbyte Deal = 2;
		}

		// dir: 1 - покупка, 2 - продажа
		public static class Dir
		{
			public const int Sell = 2;
		}
	}
}
