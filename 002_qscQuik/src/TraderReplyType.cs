namespace qsc.Quik
{

  /// <summary>
  /// Code at the start of each item of the trader's ring; it tells which reply the item's fields
  /// make up (Trader.ReadItem).
  /// </summary>
  internal enum TraderReplyType
  {
    OrderAccepted = 1,
    OrderRejected,
    OrderUpdate,
    OwnTrade,
    StopOrderUpdate
  }

}
