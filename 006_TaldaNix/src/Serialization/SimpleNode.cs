using System;
using System.Diagnostics;
using System.Globalization;

namespace TaldaNix.Serialization
{
	/// <summary>
	/// Узел со строковым значением. Числа хранятся и читаются в инвариантной культуре, так что
	/// файл читается одинаково при любых региональных настройках.
	/// </summary>
	[DebuggerDisplay("Name = {Name}, Value = {Value}")]
	internal sealed class SimpleNode : ObjectNode
	{
		public string Value { get; set; }

		/// <summary>
		/// Строка берется как есть, прочие значения (int, double...) переводятся в строку.
		/// </summary>
		public SimpleNode(string name, object value)
			: base(name, ObjectNodeType.Simple)
		{
			Value = Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public int ToInt32()
		{
			return Int32.Parse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		public double ToDouble()
		{
			return Double.Parse(Value, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}
}
