using System;

namespace TaldaNix.Windows.Controls
{
	/// <summary>
	/// Поле ввода положительного шага (шаг цены и т.п.): кнопки переводят значение
	/// на соседнее в ряду 1, 2, 5, 10, 20, 50...
	/// </summary>
	public sealed class NumStepBox : NumUpDownBase
	{
		static readonly double[] series = { 1, 2, 5, 10 };

		public NumStepBox()
		{
			DecimalPlaces = 8;
			MinValue = Math.Pow(10, -DecimalPlaces);
			MaxValue = Math.Pow(10, (int)Math.Log10(int.MaxValue));
		}

		protected override double CoerceValue(double value)
		{
			if (value <= MinValue) return MinValue;
			if (value >= MaxValue) return MaxValue;
			return value;
		}

		protected override void ButtonUpClick()
		{
			ValidateText();
			Value = Step(Value, true);
		}

		protected override void ButtonDownClick()
		{
			ValidateText();
			Value = Step(Value, false);
		}

		/// <summary>
		/// Ближайшее значение ряда выше (up) или ниже текущего.
		/// </summary>
		static double Step(double value, bool up)
		{
			double decade = Math.Pow(10, Math.Floor(Math.Log10(value)));
			double m = value / decade;
			const double eps = 1e-9;
			if (up) {
				foreach (double s in series)
					if (s > m + eps) return s * decade;
				return 10 * decade;
			}
			for (int i = series.Length - 1; i >= 0; i--)
				if (series[i] < m - eps) return series[i] * decade;
			return 0.5 * decade;
		}
	}
}
