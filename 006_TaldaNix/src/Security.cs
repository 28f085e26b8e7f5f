using System;
using System.Globalization;
using System.Text;
using TaldaNix.Types.Serialization;

namespace TaldaNix
{
	/// <summary>
	/// Финансовый инструмент: имя коннектора, тикер, дополнительный код, идентификатор и шаг цены.
	/// Цены везде хранятся в тиках (целых шагах цены).
	/// </summary>
	[SecurityNode]
	public sealed class Security : IFormattable
	{
		private const char entrySeparator = '|';

		public static readonly Security Empty = new Security(null, null, null, 0, 0);

		public readonly string CName;
		public readonly string Ticker;
		public readonly string AuxCode;
		public readonly int Id;
		public readonly double Step;

		/// <summary>Количество знаков после запятой в шаге цены.</summary>
		public readonly int Precision;

		/// <summary>
		/// Строка, под которой инструмент хранится и по которой он сравнивается:
		/// <c>new Security(s.Entry)</c> дает тот же инструмент.
		/// </summary>
		public readonly string Entry;

		public Security(string cname, string ticker, string auxCode, int id, double step)
		{
			CName = cname ?? string.Empty;
			Ticker = ticker ?? string.Empty;
			AuxCode = auxCode ?? string.Empty;
			Id = id;
			Step = step;
			Precision = GetPrecision(step);
			Entry = CName + entrySeparator + Ticker + entrySeparator + AuxCode + entrySeparator
				+ Id.ToString(CultureInfo.InvariantCulture) + entrySeparator
				+ Step.ToString("R", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Восстанавливает инструмент из его <see cref="Entry"/>.
		/// </summary>
		public Security(string entry)
			: this(Field(entry, 0), Field(entry, 1), Field(entry, 2),
				int.Parse(Field(entry, 3), CultureInfo.InvariantCulture),
				double.Parse(Field(entry, 4), CultureInfo.InvariantCulture))
		{
		}

		private static string Field(string entry, int index)
		{
			string[] fields = entry.Split(entrySeparator);
			if (fields.Length != 5)
				throw new FormatException("Неверная запись инструмента: " + entry);
			return fields[index];
		}

		private static int GetPrecision(double step)
		{
			string s = ((decimal)step).ToString(CultureInfo.InvariantCulture);
			int point = s.IndexOf('.');
			return point < 0 ? 0 : s.Length - point - 1;
		}

		/// <summary>Цена в тиках, ближайшая к заданной.</summary>
		public int GetTicks(double price)
		{
			return (int)Math.Round(price / Step);
		}

		/// <summary>Цена по количеству тиков.</summary>
		public double GetPrice(double ticks)
		{
			return Math.Round(ticks * Step, Precision);
		}

		/// <summary>Цена по количеству тиков строкой с точностью шага цены.</summary>
		public string GetString(double ticks)
		{
			return GetString(ticks, "N");
		}

		/// <summary>
		/// Цена по количеству тиков строкой; к стандартному формату ("F", "N") добавляется
		/// точность шага цены. Точка - разделитель дробной части.
		/// </summary>
		public string GetString(double ticks, string format)
		{
			return GetPrice(ticks).ToString(format + Precision.ToString(CultureInfo.InvariantCulture),
				CultureInfo.InvariantCulture);
		}

		public override string ToString()
		{
			return ToString("c / t a");
		}

		public string ToString(string format)
		{
			return ToString(format, null);
		}

		/// <summary>
		/// Буквы формата c, t, a, i, s заменяются на CName, Ticker, AuxCode, Id и Step, прочие
		/// символы остаются как есть.
		/// </summary>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			if (string.IsNullOrEmpty(format)) return ToString();
			var sb = new StringBuilder(format.Length + 32);
			foreach (char c in format)
				switch (c) {
					case 'c': sb.Append(CName); break;
					case 't': sb.Append(Ticker); break;
					case 'a': sb.Append(AuxCode); break;
					case 'i': sb.Append(Id.ToString(formatProvider)); break;
					case 's': sb.Append(Step.ToString("F" + Precision.ToString(CultureInfo.InvariantCulture), formatProvider)); break;
					default: sb.Append(c); break;
				}
			return sb.ToString();
		}
	}
}
