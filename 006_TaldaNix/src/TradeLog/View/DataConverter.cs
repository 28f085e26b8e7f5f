/*
 * Formats trade-log values as text. Prices are built from tick counts with the security's
 * precision plus an extra number of decimals, timestamps with an optional date and milliseconds,
 * and durations in one of three formats chosen by length. Until SetFormat runs, the open, close
 * and soft-duration format fields are null, so the default formats apply.
 */
using System;
using System.Globalization;
using TaldaNix.Data;

namespace TaldaNix.TradeLog.View
	{
	internal sealed class DataConverter
		{
		private int extraPrecision;

		public void SetExtraPrecision(int extraPrecision)
			{
			this.extraPrecision=extraPrecision;
			}

		public string ToString(Security security, double ticks)
			{
			// One clone is reused and its digit count is overwritten on every call. Example:
			// Precision 2 and extraPrecision 1 give "N" with 3 decimals and the current culture's
			// group separators.
			workingNumberFormat.NumberDecimalDigits=security.Precision+extraPrecision;
			return security.GetPrice(ticks).ToString("N",workingNumberFormat);
			}

		/// <summary>
		/// NumberFormatInfo.CurrentInfo is read-only, so a writable clone is needed before
		/// NumberDecimalDigits can be changed.
		/// </summary>
		private readonly NumberFormatInfo workingNumberFormat=
			(NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();

		private const string timeSpanFmt1a=@"mm\:ss";
		private const string timeSpanFmt2a=@"hh\:mm\:ss";
		/// <summary>
		/// In custom TimeSpan formats, literal characters must be escaped. This format shows the
		/// day count, a literal suffix, then the hours, minutes and seconds components.
		/// </summary>
		private const string timeSpanFmt3a=@"d\ \д\.\ hh\:mm\:ss";
		private const string timeSpanFmt1b=@"mm\:ss\.fff";
		private const string timeSpanFmt2b=@"hh\:mm\:ss\.fff";
		private const string timeSpanFmt3b=@"d\ \д\.\ hh\:mm\:ss\.fff";

		private string openDateTimeFmt;
		private string closeDateTimeFmt;
		private string timeSpanFmt1;
		private string timeSpanFmt2;
		private string timeSpanFmt3;

		private string BuildDateTimeFmt(bool date, bool milliseconds)
			{
			// Concatenating null adds nothing. Example: date false and milliseconds true give
			// "HH:mm:ss.fff"; date true and milliseconds false give "dd/MM/yyyy HH:mm:ss".
			return (date? "dd/MM/yyyy ": null)+"HH:mm:ss"+
				(milliseconds? ".fff": null);
			}

		public void SetFormat(bool openDate, bool closeDate, bool milliseconds)
			{
			openDateTimeFmt=BuildDateTimeFmt(openDate,milliseconds);
			closeDateTimeFmt=BuildDateTimeFmt(closeDate,milliseconds);
			if(milliseconds)
				{
				timeSpanFmt1=timeSpanFmt1b;
				timeSpanFmt2=timeSpanFmt2b;
				timeSpanFmt3=timeSpanFmt3b;
				}
			else
				{
				timeSpanFmt1=timeSpanFmt1a;
				timeSpanFmt2=timeSpanFmt2a;
				timeSpanFmt3=timeSpanFmt3a;
				}
			}

		public string OpenTime(DateTime dateTime)
			{
			return dateTime.ToString(openDateTimeFmt);
			}

		public string CloseTime(DateTime dateTime)
			{
			return dateTime.ToString(closeDateTimeFmt);
			}

		/// <summary>
		/// Always uses the formats without milliseconds, whatever SetFormat chose. Example: 90
		/// minutes has TotalHours 1.5, so the result is "01:30:00"; 2 days 3 hours uses the day
		/// format.
		/// </summary>
		public string TimeSpanHard(TimeSpan timeSpan)
			{
			if(timeSpan.TotalHours<1.0) return timeSpan.ToString(timeSpanFmt1a);
			if(timeSpan.TotalDays<1.0) return timeSpan.ToString(timeSpanFmt2a);
			return timeSpan.ToString(timeSpanFmt3a);
			}

		/// <summary>
		/// Uses the same thresholds as TimeSpanHard, but with the formats picked by SetFormat's
		/// milliseconds flag.
		/// </summary>
		public string TimeSpanSoft(TimeSpan timeSpan)
			{
			if(timeSpan.TotalHours<1.0) return timeSpan.ToString(timeSpanFmt1);
			if(timeSpan.TotalDays<1.0) return timeSpan.ToString(timeSpanFmt2);
			return timeSpan.ToString(timeSpanFmt3);
			}
		}
	}
