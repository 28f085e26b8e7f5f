/*
 * Converts DateTime to and from whole milliseconds counted from DateTime.MinValue. Sub-millisecond
 * ticks are truncated, so 15,000 ticks become 1 ms.
 */
using System;

namespace TaldaNix.History.Internals {
	internal static class DateTimeHelper {
		public static long ToMs(DateTime dateTime) {
			return dateTime.Ticks / TimeSpan.TicksPerMillisecond;
		}

		public static DateTime FromMs(long milliseconds) {
			return new DateTime(milliseconds * TimeSpan.TicksPerMillisecond);
		}
	}
}
