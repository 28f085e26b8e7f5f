/*
 * A numeric up-down with a symmetric range, a step of 1 and clamping. Each button validates the
 * typed text first and then steps Value.
 */
using System;

namespace TaldaNix.Windows.Controls
{
	public sealed class NumUpDown: NumUpDownBase
	{
		public NumUpDown()
		{
			// int.MaxValue has a log10 of about 9.33, which truncates to 9, so the range is
			// ±1,000,000,000.
			MaxValue = Math.Pow(10, (int)Math.Log10(int.MaxValue));
			MinValue = -MaxValue;
			Increment = 1;
		}

		protected override double CoerceValue(double value)
		{
			if (value <= MinValue) return MinValue;
			if (value >= MaxValue) return MaxValue;
			return value;
		}

		public double Increment { get; set; }

		protected override void ButtonUpClick()
		{
			ValidateText();
			Value += Increment;
		}

		protected override void ButtonDownClick()
		{
			ValidateText();
			Value -= Increment;
		}
	}
}
