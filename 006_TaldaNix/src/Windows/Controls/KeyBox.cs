using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TaldaNix.Windows.Controls
{
	/// <summary>
	/// Поле выбора клавиши: получив фокус, принимает любую нажатую клавишу (включая Enter,
	/// Escape, Tab и клавиши с Alt) как значение Key и показывает ее название.
	/// </summary>
	public sealed class KeyBox : TextBox
	{
		public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
			"Key", typeof(Key), typeof(KeyBox),
			new FrameworkPropertyMetadata(Key.None, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((KeyBox)d).Text = GetKeyText((Key)e.NewValue)));

		public KeyBox()
		{
			IsReadOnly = true;
			IsReadOnlyCaretVisible = false;
			IsUndoEnabled = false;
		}

		public Key Key
		{
			get { return (Key)GetValue(KeyProperty); }
			set { SetValue(KeyProperty, value); }
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// С Alt (и для F10) WPF сообщает Key.System, а саму клавишу - в SystemKey.
			Key key = e.Key == Key.System ? e.SystemKey : e.Key;
			if (key != Key.None && key != Key.ImeProcessed && key != Key.DeadCharProcessed)
				Key = key;
			e.Handled = true;
			base.OnPreviewKeyDown(e);
		}

		/// <summary>
		/// Название клавиши для показа; у Key.None - пустая строка.
		/// </summary>
		public static string GetKeyText(Key key)
		{
			if (key >= Key.D0 && key <= Key.D9)
				return ((char)('0' + (key - Key.D0))).ToString();
			if (key >= Key.NumPad0 && key <= Key.NumPad9)
				return "Num " + (char)('0' + (key - Key.NumPad0));

			// Клавиши, у которых в Key несколько имен или имя неудобочитаемо.
			switch (key)
			{
				case Key.None: return string.Empty;
				case Key.Multiply: return "Num *";
				case Key.Add: return "Num +";
				case Key.Subtract: return "Num -";
				case Key.Divide: return "Num /";
				case Key.Decimal: return "Num .";
				case Key.Return: return "Enter";
				case Key.Back: return "Backspace";
				case Key.Escape: return "Esc";
				case Key.Capital: return "CapsLock";
				case Key.Prior: return "PageUp";
				case Key.Next: return "PageDown";
				case Key.Snapshot: return "PrintScreen";
				case Key.OemPlus: return "+";
				case Key.OemMinus: return "-";
				case Key.OemComma: return ",";
				case Key.OemPeriod: return ".";
				case Key.OemQuestion: return "/";
				case Key.OemSemicolon: return ";";
				case Key.OemTilde: return "`";
				case Key.OemOpenBrackets: return "[";
				case Key.OemCloseBrackets: return "]";
				case Key.OemPipe: return "\\";
				case Key.OemQuotes: return "'";
				case Key.OemBackslash: return "\\ (102)";
				default: return key.ToString();
			}
		}
	}
}
