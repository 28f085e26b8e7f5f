namespace TaldaNix.Windows.Trade
{
	/// <summary>
	/// Действия одной кнопки мыши по зонам стакана: щелчок по аску, спреду и биду.
	/// </summary>
	internal struct MouseActions
	{
		public OwnAction[] Ask;
		public OwnAction[] Spread;
		public OwnAction[] Bid;
	}
}
