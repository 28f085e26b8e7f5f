using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TaldaNix.Windows.Main
{
	/// <summary>
	/// Перехватывает системные команды окна "свернуть" и "восстановить" (кнопка заголовка,
	/// системное меню, щелчок по кнопке на панели задач): при наличии подписчика Minimizing или
	/// Restoring команда не выполняется, а передается ему. Кроме того, отмечает закрытие окна:
	/// IsClosing истинно, пока идет обработка WM_CLOSE (в том числе вопросы пользователю в
	/// обработчиках Closing), и после уничтожения окна.
	/// HideWindow и RestoreWindow скрывают и снова показывают окно вместе со всеми окнами,
	/// которыми оно владеет; восстанавливаются только окна, скрытые через HideWindow.
	/// </summary>
	internal sealed class WindowStateHook
	{
		const int WM_DESTROY = 0x0002;
		const int WM_CLOSE = 0x0010;
		const int WM_SYSCOMMAND = 0x0112;
		const int SC_MINIMIZE = 0xF020;
		const int SC_RESTORE = 0xF120;

		// Состояние окна хранится в нем самом, поэтому его видят все перехватчики одного окна и
		// статические методы, в том числе для окон без перехватчика.
		static readonly DependencyProperty IsClosingProperty = DependencyProperty.RegisterAttached(
			"IsClosing", typeof(bool), typeof(WindowStateHook), new PropertyMetadata(false));
		static readonly DependencyProperty IsClosedProperty = DependencyProperty.RegisterAttached(
			"IsClosed", typeof(bool), typeof(WindowStateHook), new PropertyMetadata(false));
		static readonly DependencyProperty IsHiddenProperty = DependencyProperty.RegisterAttached(
			"IsHidden", typeof(bool), typeof(WindowStateHook), new PropertyMetadata(false));

		readonly Window window;
		bool inClose;

		public event Action Minimizing;
		public event Action Restoring;

		public WindowStateHook(Window window)
		{
			this.window = window;
			// До показа окна его HWND еще нет.
			if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
				Attach();
			else
				window.SourceInitialized += delegate { Attach(); };
		}

		void Attach()
		{
			HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
			if (source != null)
				source.AddHook(WndProc);
		}

		IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			switch (msg)
			{
				case WM_SYSCOMMAND:
					switch (wParam.ToInt32() & 0xFFF0)
					{
						case SC_MINIMIZE:
							if (Minimizing != null)
							{
								handled = true;
								Minimizing();
							}
							break;
						case SC_RESTORE:
							if (Restoring != null)
							{
								handled = true;
								Restoring();
							}
							break;
					}
					break;

				case WM_CLOSE:
					// Перехватчик вызывается раньше обработчика WPF, поэтому WM_CLOSE посылается
					// окну повторно: вложенный вызов обрабатывает WPF (с Closing и его
					// вопросами), а по возврату известно, закрылось ли окно.
					if (!inClose)
					{
						inClose = true;
						window.SetValue(IsClosingProperty, true);
						try
						{
							SendMessage(hwnd, WM_CLOSE, wParam, lParam);
						}
						finally
						{
							inClose = false;
							if (!(bool)window.GetValue(IsClosedProperty))
								window.SetValue(IsClosingProperty, false);
						}
						handled = true;
					}
					break;

				case WM_DESTROY:
					window.SetValue(IsClosedProperty, true);
					window.SetValue(IsClosingProperty, true);
					break;
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// Окно закрывается (идет WM_CLOSE) или уже закрыто; для окна без перехватчика - false.
		/// </summary>
		public static bool IsClosing(Window window)
		{
			return (bool)window.GetValue(IsClosingProperty);
		}

		/// <summary>
		/// Скрывает видимое окно и видимые окна, которыми оно владеет, без смены их состояния.
		/// </summary>
		public static void HideWindow(Window window)
		{
			if (IsClosing(window))
				return;
			foreach (Window owned in window.OwnedWindows)
				HideWindow(owned);
			if (window.IsVisible)
			{
				window.SetValue(IsHiddenProperty, true);
				window.Hide();
			}
		}

		/// <summary>
		/// Снова показывает окно и окна, которыми оно владеет, скрытые через HideWindow.
		/// </summary>
		public static void RestoreWindow(Window window)
		{
			if (IsClosing(window))
				return;
			if ((bool)window.GetValue(IsHiddenProperty))
			{
				window.SetValue(IsHiddenProperty, false);
				window.Show();
			}
			foreach (Window owned in window.OwnedWindows)
				RestoreWindow(owned);
		}

		[DllImport("user32")]
		static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
	}
}
