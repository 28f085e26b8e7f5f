using System;

namespace TaldaNix.Windows.History.Internals
{
	/// <summary>
	/// Пункт списка шагов перемотки. Пункт без параметров - разделитель групп, перематывает на 0.
	/// </summary>
	sealed class FwdItem
	{
		readonly string text;
		public readonly TimeSpan Value;

		public FwdItem()
		{
			text = "──────";
		}

		public FwdItem(string text, TimeSpan value)
		{
			this.text = text;
			Value = value;
		}

		public override string ToString() { return text; }
	}
}
