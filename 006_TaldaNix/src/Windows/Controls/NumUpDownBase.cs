using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TaldaNix.Windows.Controls
{
	public delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs e);

	/// <summary>
	/// Основа поля ввода числа с кнопками "больше/меньше": необязательная подпись слева
	/// (Label), поле ввода и две кнопки справа. Value округляется до DecimalPlaces знаков и
	/// ограничивается наследником (CoerceValue); введенный текст принимается по Enter, потере
	/// фокуса или нажатию кнопки (ValidateText), Escape возвращает текущее значение (а если
	/// текст не менялся, доходит до кнопки отмены окна). Стрелки
	/// вверх/вниз и колесо мыши действуют как кнопки.
	/// </summary>
	public abstract class NumUpDownBase : UserControl
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			"Value", typeof(double), typeof(NumUpDownBase),
			new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnValuePropertyChanged, OnCoerceValueProperty));

		readonly Label label;
		readonly TextBox textBox;
		double minValue, maxValue = 100d;
		int decimalPlaces;

		public event ValueChangedEventHandler ValueChanged;

		protected NumUpDownBase()
		{
			label = new Label() {
				Padding = new Thickness(0, 0, 5, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Visibility = Visibility.Collapsed
			};
			DockPanel.SetDock(label, Dock.Left);

			var up = CreateButton("M 0 4 L 3.5 0 L 7 4 Z");
			up.Click += delegate { ButtonUpClick(); };
			var down = CreateButton("M 0 0 L 3.5 4 L 7 0 Z");
			down.Click += delegate { ButtonDownClick(); };
			var buttons = new UniformGrid() { Rows = 2, Columns = 1, Width = 16 };
			buttons.Children.Add(up);
			buttons.Children.Add(down);
			DockPanel.SetDock(buttons, Dock.Right);

			textBox = new TextBox() {
				HorizontalContentAlignment = HorizontalAlignment.Right,
				VerticalContentAlignment = VerticalAlignment.Center
			};
			textBox.PreviewKeyDown += TextBoxPreviewKeyDown;
			textBox.LostKeyboardFocus += delegate { ValidateText(); };

			var panel = new DockPanel() { LastChildFill = true };
			panel.Children.Add(label);
			panel.Children.Add(buttons);
			panel.Children.Add(textBox);
			Content = panel;

			UpdateText();
		}

		static RepeatButton CreateButton(string geometry)
		{
			return new RepeatButton() {
				Focusable = false,
				Padding = new Thickness(0),
				Content = new System.Windows.Shapes.Path() {
					Data = Geometry.Parse(geometry),
					Fill = SystemColors.ControlTextBrush,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center
				}
			};
		}

		#region Открытые свойства

		public double Value
		{
			get { return (double)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		public double MinValue
		{
			get { return minValue; }
			set { minValue = value; CoerceValue(ValueProperty); }
		}

		public double MaxValue
		{
			get { return maxValue; }
			set { maxValue = value; CoerceValue(ValueProperty); }
		}

		/// <summary>
		/// Число знаков после запятой, 0..15.
		/// </summary>
		public int DecimalPlaces
		{
			get { return decimalPlaces; }
			set
			{
				decimalPlaces = Math.Max(0, Math.Min(15, value));
				CoerceValue(ValueProperty);
				UpdateText();
			}
		}

		public double TextBoxWidth
		{
			get { return textBox.Width; }
			set { textBox.Width = value; }
		}

		public object Label
		{
			get { return label.Content; }
			set
			{
				label.Content = value;
				label.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		public object LabelToolTip
		{
			get { return label.ToolTip; }
			set { label.ToolTip = value; }
		}

		public double LabelWidth
		{
			get { return label.Width; }
			set { label.Width = value; }
		}

		#endregion

		#region Для наследников

		/// <summary>
		/// Ограничивает новое значение (уже округленное до DecimalPlaces).
		/// </summary>
		protected abstract double CoerceValue(double value);

		protected abstract void ButtonUpClick();

		protected abstract void ButtonDownClick();

		/// <summary>
		/// Принимает введенный текст как Value; текст, не являющийся числом, заменяется текущим
		/// значением. Число читается в текущей культуре, а при неудаче - в инвариантной.
		/// </summary>
		protected void ValidateText()
		{
			double value;
			if (double.TryParse(textBox.Text, NumberStyles.Float | NumberStyles.AllowThousands,
					CultureInfo.CurrentCulture, out value) ||
				double.TryParse(textBox.Text, NumberStyles.Float,
					CultureInfo.InvariantCulture, out value))
				Value = value;
			// Значение могло не измениться, а текст - отличаться от него.
			UpdateText();
		}

		#endregion

		#region Закрытые члены

		static object OnCoerceValueProperty(DependencyObject d, object baseValue)
		{
			var nud = (NumUpDownBase)d;
			double value = (double)baseValue;
			if (double.IsNaN(value))
				value = nud.Value;
			return nud.CoerceValue(Math.Round(value, nud.decimalPlaces));
		}

		static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var nud = (NumUpDownBase)d;
			nud.UpdateText();
			if (nud.ValueChanged != null)
				nud.ValueChanged(nud, new ValueChangedEventArgs((double)e.OldValue, (double)e.NewValue));
		}

		/// <summary>
		/// До DecimalPlaces знаков после запятой, без незначащих нулей.
		/// </summary>
		string FormatValue()
		{
			return Value.ToString(decimalPlaces > 0 ? "0." + new string('#', decimalPlaces) : "0",
				CultureInfo.CurrentCulture);
		}

		void UpdateText()
		{
			textBox.Text = FormatValue();
		}

		void TextBoxPreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter:
					// Не обработано: Enter доходит и до кнопки окна по умолчанию.
					ValidateText();
					textBox.SelectAll();
					return;
				case Key.Escape:
					if (textBox.Text == FormatValue())
						return;
					UpdateText();
					textBox.SelectAll();
					break;
				case Key.Up:
					ButtonUpClick();
					break;
				case Key.Down:
					ButtonDownClick();
					break;
				default:
					return;
			}
			e.Handled = true;
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			if (textBox.IsKeyboardFocusWithin)
			{
				if (e.Delta > 0)
					ButtonUpClick();
				else if (e.Delta < 0)
					ButtonDownClick();
				e.Handled = true;
			}
			base.OnMouseWheel(e);
		}

		#endregion
	}
}
