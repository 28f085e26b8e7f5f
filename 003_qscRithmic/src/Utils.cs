using System;
using com.omnesys.rapi;
using TaldaNix.Data;
using TaldaNix.Data.Fixed;

namespace qsc.Rithmic
{
	/// <summary>
	/// Time conversion, request keys and trade-to-deal mapping shared by the streaming and history
	/// code.
	/// </summary>
	static class Utils
	{
		static readonly DateTime dateTimeBase = new DateTime
		(
			1970, 1, 1, 0, 0, 0, DateTimeKind.Utc
		);

		/// <summary>
		/// ssboe is seconds since the epoch, usecs microseconds; e.g. ssboe 10, usecs 1500 gives
		/// base plus 10 s plus 15000 ticks, in local time at that instant's offset.
		/// </summary>
		public static DateTime GetDateTime(int ssboe, int usecs)
		{
			return dateTimeBase.AddTicks
			(
				ssboe * TimeSpan.TicksPerSecond +
				usecs * TimeSpan.TicksPerMillisecond / 1000
			).ToLocalTime();
		}

		public static int GetKey(string symbol, string exchange)
		{
			// Hash-based key; different pairs may collide, and collisions are not detected.
			return symbol.GetHashCode() ^ ~exchange.GetHashCode();
		}

		public static Deal GetDeal(StreamDataRequest request, TradeInfo obj)
		{
			DealType type;
			switch (obj.AggressorSide)
			{
			case "B":
				type = DealType.Buy;
				break;
			case "S":
				type = DealType.Sell;
				break;
			default:
				type = DealType.Unknown;
				break;
			}
			Deal deal = new Deal
			(
				request,
				DateTime.UtcNow,
				GetDateTime(obj.Ssboe, obj.Usecs),
				((long)obj.Ssboe << 32) | (uint)obj.Usecs,
				request.Security.GetTicks(obj.Price),
				obj.Size,
				type,
				0
			);
			return deal;
		}
	}
}
