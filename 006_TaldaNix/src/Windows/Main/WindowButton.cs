/*
 * A toggle button that stands for one other window and follows its focus: activating the window
 * checks the button, and deactivating it unchecks the button. The window is removed from the
 * taskbar. Minimizing goes through WindowStateHook, which hides the window instead, and the last
 * non-minimized state is kept so that checking the button can bring it back. qsWindow's Owner
 * moves to whichever tracked window is active, which keeps qsWindow above it. On minimize or
 * close, Owner goes back to the application's main window. The caption follows IPublicTitle when
 * the window implements it and falls back to Title otherwise.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace TaldaNix.Windows.Main
{
	/// <summary>
	/// Кнопка переключения окна, появившяяся на главном окне, взаимоисключающая с конкретным окном.
	/// </summary>
	internal sealed class WindowButton : ToggleButton
	{
		#region Поля

		private const string closeWindowText = "Закрыть окно";

		private TaldaNixWindow qsWindow;
		private WindowState lastState;

		#endregion

		#region Открытые члены

		public readonly Window Window;

		/// <summary>
		/// Конструктор.
		/// </summary>
		public WindowButton(TaldaNixWindow qsWindow, Window window)
		{
			this.qsWindow = qsWindow;
			this.Window = window;

			// Minimized is never stored, so lastState always holds a state that OnChecked can
			// restore. A window created minimized keeps the default value, Normal.
			if (this.Window.WindowState != WindowState.Minimized)
				this.lastState = this.Window.WindowState;

			var hook = new WindowStateHook(this.Window);
			hook.Minimizing += this.WindowMinimizing;

			this.Window.ShowInTaskbar = false;

			this.Window.Activated += this.WindowActivated;
			this.Window.Deactivated += this.WindowDeactivated;
			this.Window.StateChanged += this.WindowStateChanged;
			this.Window.Closing += this.WindowClosing;

			IPublicTitle ipt = this.Window as IPublicTitle;
			if (ipt != null)
			{
				this.Content = ipt.PublicTitle;
				ipt.PublicTitleUpdated += this.WindowPublicTitleUpdated;
			}
			else
				this.Content = this.Window.Title;

			MenuItem closeWindowMenuItem = new MenuItem() { Header = closeWindowText };
			closeWindowMenuItem.Click += delegate { this.Window.Close(); };
			this.ContextMenu = new ContextMenu();
			this.ContextMenu.Items.Add(closeWindowMenuItem);

			if (window.IsActive)
				this.IsChecked = true;
		}

		#endregion

		#region Закрытые члены

		private void WindowMinimizing()
		{
			// Owner is handed back to the main window first, so qsWindow is not left owned by a
			// window that is about to be hidden.
			qsWindow.Owner = Application.Current.MainWindow;
			WindowStateHook.HideWindow(this.Window);
		}

		/// <summary>
		/// Запоминает последнее состояние окна.
		/// </summary>
		private void WindowStateChanged(object sender, EventArgs e)
		{
			if (this.Window.WindowState != WindowState.Minimized)
				this.lastState = this.Window.WindowState;
		}

		private void WindowActivated(object sender, EventArgs e)
		{
			// Вывод окна поверх моего
			if (this.qsWindow.Owner != Window)
			{
				// Owning qsWindow from the active window keeps it above that window. SetWindowPos
				// only raises it in z-order: NOMOVE, NOSIZE and NOACTIVATE keep its position, size
				// and focus unchanged.
				qsWindow.Owner = Window;

				HwndSource source = PresentationSource.FromVisual(this.qsWindow) as HwndSource;
				if (source != null)
					SetWindowPos(source.Handle, HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
			}

			IsChecked = true;
		}

		private void WindowDeactivated(object sender, EventArgs e)
		{
			IsChecked = false;
		}

		/// <summary>
		/// При закрытии окна делает кнопку недоступной.
		/// </summary>
		private void WindowClosing(object sender, CancelEventArgs e)
		{
			// Nothing happens if an earlier Closing handler cancelled the close. Otherwise the
			// button stays in place but is disabled.
			if (!e.Cancel)
			{
				qsWindow.Owner = Application.Current.MainWindow;
				IsEnabled = false;
			}
		}

		private void WindowPublicTitleUpdated()
		{
			this.Content = ((IPublicTitle)this.Window).PublicTitle;
		}

		protected override void OnChecked(RoutedEventArgs e)
		{
			// Nothing happens for a window that is already active. If qsWindow is owned by another
			// window, the click takes ownership, restores lastState and activates the window. If
			// qsWindow already belongs to this window, the click hides it like a minimize and the
			// button is unchecked again.
			if (!this.Window.IsActive)
			{
				if (this.qsWindow.Owner != this.Window)
				{
					this.qsWindow.Owner = this.Window;
					this.Window.WindowState = this.lastState;
					WindowStateHook.RestoreWindow(this.Window);
					this.Window.Activate();
				}
				else
				{
					this.WindowMinimizing();
					this.IsChecked = false;
				}
			}

			base.OnChecked(e);
		}

		// Для SetWindowPos
		private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
		private static readonly IntPtr HWND_TOP = new IntPtr(0);
		private const uint SWP_NOSIZE = 0x0001;
		private const uint SWP_NOMOVE = 0x0002;
		private const uint SWP_NOACTIVATE = 0x0010;

		/// <summary>
		/// Функция вывода окна поверх моего.
		/// </summary>
		[DllImport("user32")]
		private static extern int SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int cx, int cy, uint wFlags);

		#endregion
	}
}
