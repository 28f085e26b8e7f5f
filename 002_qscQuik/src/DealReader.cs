using System;

using TaldaNix.Data;
using TaldaNix.Connector;

namespace qsc.Quik
{
	// Чтение сделок из общей памяти
	internal static class DealReader
	{
		/// <summary>
		/// Item layout: two fixed string slots of 4 + 28 bytes (64 in total), then seven ints, a
		/// long, a double and three ints (56). Each item is 120 bytes.
		/// </summary>
		private const int maxTickerCodeLength = 28;
		private const int dealPrefixSize = 2 * (sizeof(int) + maxTickerCodeLength);
		private const int dealBodySize = 10 * sizeof(int) + sizeof(long) + sizeof(double);
		public const int ItemSize = dealPrefixSize + dealBodySize;

		public static int ReadKey(ShMemory mem)
		{
			return QuikConnector.GetKey(
				mem.ReadString(maxTickerCodeLength),
				mem.ReadString(maxTickerCodeLength)
			);
		}

		public static void SkipDeal(ShMemory mem)
		{
			// Valid only after ReadKey, when the cursor sits at the body start; it then lands on
			// the next item.
			mem.Offset += dealBodySize;
		}

		public static void ReadDeal(ShMemory mem, StreamDataRequest request)
		{
			// Arguments are evaluated left to right, so their order must match the memory order of
			// the fields.
			var deal = new Deal(
				request,
				DateTime.UtcNow,
				new DateTime(
					mem.ReadInt32(), // iYearStamp
					mem.ReadInt32(), // iMonthStamp
					mem.ReadInt32(), // iDayStamp
					mem.ReadInt32(), // iHourStamp
					mem.ReadInt32(), // iMinuteStamp
					mem.ReadInt32(), // iSecondStamp
					mem.ReadInt32() // iMiliSecondStamp
				),
				mem.ReadInt64(), // lID
				request.Security.GetTicks(mem.ReadDouble()), // dPrice
				mem.ReadInt32(), // lQty
				(DealType)mem.ReadInt32(), // lFlags
				mem.ReadInt32() // lSeries
			);
			deal.CheckAndPut();
		}
	}
}
