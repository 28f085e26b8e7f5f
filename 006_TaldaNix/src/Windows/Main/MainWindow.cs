using System;
using System.ComponentModel;
using System.Windows;
using TaldaNix.AppService;

namespace TaldaNix.Windows.Main
{
    // Стартовое окно. Ressource-less
    sealed class MainWindow : Window, IDisposable
    {
        #region Fields
        WindowStateHook hook;
        TaldaNixWindow qsWindow;
        bool isClosing;
        #endregion

        #region .ctor
        public MainWindow()
        {
            // Свойства {WindowStyle, SizeToContent, ResizeMode, AllowsTransparency}
            // должны быть заданы до отображения окна;
            // размеры окна неопределены до отображения окна.
            WindowStyle = WindowStyle.None;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.CanMinimize;
            AllowsTransparency = true;
            Background = null;
            Focusable = false;
            // Disabled and unfocusable so this start window never takes input or focus from the
            // trading window.
            IsEnabled = false;
            IsTabStop = false;

            hook = new WindowStateHook (this);
            hook.Minimizing += OnMinimizing;
            hook.Restoring += OnRestoring;

            qsWindow = new TaldaNixWindow();
            // Hidden from the taskbar so only this start window represents the application there.
            qsWindow.ShowInTaskbar = false;
            qsWindow.LocationChanged += TaldaNixWindowLocationChanged;
            qsWindow.Closing += TaldaNixWindowClosing;

            // Start at the trading window's position; the two LocationChanged handlers then keep
            // both windows at the same coordinates.
            Left = qsWindow.Left;
            Top = qsWindow.Top;
            Title = qsWindow.Title;
            Topmost = Env.Workspace.Settings.WindowTopmost;

            // TaldaNixWindow должно принадлежать MainWindow после его показа.
            Loaded += OnLoaded;
            LocationChanged += MainLocationChanged;
        }
        #endregion

        void OnLoaded (object sender, RoutedEventArgs e)
        {
            qsWindow.Owner = this;
            qsWindow.Show();
        }

        public void Dispose() { qsWindow.Dispose(); }

        /// <summary>
        /// Recursive: true if this window, or any window it owns at any depth, is closing.
        /// </summary>
        public static bool IsClosing (Window window)
        {
            if (WindowStateHook.IsClosing (window))
                return true;

            foreach (Window owned in window.OwnedWindows)
                if (IsClosing (owned))
                    return true;

            return false;
        }

        void OnMinimizing()
        {
            // Minimise and restore requests that arrive while a window is closing are ignored so
            // they do not interfere with shutdown.
            if (!IsClosing (this))
                WindowState = WindowState.Minimized;
        }

        void OnRestoring()
        {
            if (!IsClosing (this))
                WindowState = WindowState.Normal;
        }

        #region TaldaNixWindow stuff
        void TaldaNixWindowLocationChanged (object sender, EventArgs e)
        {
            Left = qsWindow.Left;
            Top = qsWindow.Top;
            // Если принадлежность привязана к позиции MainWindow,
            // минимизация этого окна не вызывает события LocationChanged у MainWindow.
            // Скорее всего, это связано с тем, что WPF создает невидимое окно-хозяина,
            // но не принадлежит уже видимое TaldaNixWindow.
        }

        void MainLocationChanged (object sender, EventArgs e)
        {
            qsWindow.Left = Left;
            qsWindow.Top = Top;
        }

        protected override void OnStateChanged (EventArgs e)
        {
            // isClosing is set only inside the closing handlers; hiding or restoring owned windows
            // is skipped while it is set.
            if (!isClosing)
            {
                if (WindowState == WindowState.Minimized)
                    foreach (Window window in OwnedWindows)
                        WindowStateHook.HideWindow (window);
                else
                {
                    foreach (Window window in OwnedWindows)
                        WindowStateHook.RestoreWindow (window);

                    // Из-за ошибок WPF может нарушиться порядок окон.
                    // Исправить ее методом перепривязывания владельца не удается.
                    // При этом имеет место задержка по времени в несколько сотен миллисекунд
                    // между моментами вызова именованных действием событий
                    //      OwnedWindow.LocationChanged
                    //      Owner.StateChanged
                    // Лучший способ вернуть порядок - сделать неактивное окно
                    // активным, так как это установит фокус на одном из его окон.
                    qsWindow.Owner = this;
                    qsWindow.Activate(); // Ставит TaldaNixWindow на передний план
                }
            }
            base.OnStateChanged (e);
        }

        // Вызывается после MainWindow.OnClosing
        void TaldaNixWindowClosing (object sender, CancelEventArgs e)
        {
            try
            {
                if (!isClosing)
                {
                    // Это происходит при завершении приложения.
                    // Нет делегата-обработчика у MainWindow.Closing,
                    // так как оно закрывается после TaldaNixWindow.
                    isClosing = true;
                    // isClosing is set around Close so OnClosing does not close the trading window
                    // a second time.
                    Close();
                    isClosing = false;
                }
            }
            catch (Exception ex)
            {
                // Errors are reported rather than rethrown, so an exception in this handler does
                // not escape from the closing sequence.
                AppServiceRequest.Send (RequestType.Error,
                    "#### " + GetType().Name + " OnClosing2 crash: " + ex, null);
            }
        }

        protected override void OnClosing (CancelEventArgs e)
        {
            try
            {
                if (!isClosing)
                {
                    isClosing = true;
                    qsWindow.Close();
                    // Keep this window open unless the trading window ended up disposed, so the
                    // two windows close together.
                    e.Cancel = !qsWindow.IsDisposed;
                    isClosing = false;
                }
            }
            catch (Exception ex)
            {
                AppServiceRequest.Send (RequestType.Error,
                    "#### " + GetType().Name + " OnClosing1 crash: " + ex, null);
            }
        }
        #endregion
    }
}
