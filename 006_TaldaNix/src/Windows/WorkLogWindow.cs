/*
 * Shows the program's work log in a text box and keeps it updated. A slow periodic refresher
 * reloads the text only while the window is inactive and the log has new events. The title marks
 * the window as frozen while it is active, so the user can scroll and select. Deactivation catches
 * up at once. F5 reloads on demand and keeps the caret and scroll position.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.CodeDom.Compiler;
namespace TaldaNix.Windows {
    internal sealed partial class WorkLogWindow : Window {
        /// <summary>
        /// Log event count at the last automatic reload. Refresh() reloads only when the log has
        /// grown past it.
        /// </summary>
        private int lastEventCount = 0;
        public WorkLogWindow() {
            this.InitializeComponent();
            UpdateTitle();
            // Paired with Unregister in OnClosed. Without that, the refresher would keep calling
            // into a closed window.
            Refresher.Slow.Register(Refresh);
            this.Loaded += OnLoaded;
        }
        void OnLoaded(object sender, RoutedEventArgs e) {
            this.ShowActivated = true;
            lastEventCount = Program.Log.EventCount;
            data.Text = Program.Log.GetText(Env.Workspace.WorkLogDTFormat);
            data.ScrollToEnd();
        }
        protected override void OnClosed(EventArgs e) {
            Refresher.Slow.Unregister(Refresh);
            base.OnClosed(e);
        }
        void UpdateTitle() {
            Title = "Протокол работы TaldaNix" + (IsActive ? " [заморожен]" : String.Empty);
        }
        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            UpdateTitle();
                // A result of -1 means no visible line is known yet, which the guard below skips.
                // Otherwise the caret moves to the end of the last visible line, keeping it on
                // screen.
                int caretIndex = data.GetLastVisibleLineIndex();
                if(caretIndex >= 0)
                    data.CaretIndex =
						data.GetCharacterIndexFromLineIndex(caretIndex) +
						data.GetLineLength(caretIndex);
        }
        protected override void OnDeactivated(EventArgs e) {
            base.OnDeactivated(e);
            UpdateTitle();
            Refresh();
        }
        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            if(e.Key == Key.F5) {
                // A manual refresh ignores IsActive and the event count and leaves lastEventCount
                // unchanged.
                Refresh(this, e);
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
        void Refresh(object sender, EventArgs e) {
            int caretIndex = data.CaretIndex;
            double hOffset = data.HorizontalOffset;
            double vOffset = data.VerticalOffset;
            data.Text = Program.Log.GetText(Env.Workspace.WorkLogDTFormat);
            data.CaretIndex = caretIndex;
            // The scroll restore is queued at Background priority, so it runs after the new text
            // has been laid out rather than against the old layout.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                data.ScrollToHorizontalOffset(hOffset);
                data.ScrollToVerticalOffset(vOffset);
            }));
        }
        void Refresh() {
            // For example, with lastEventCount 10 and 12 events logged, an inactive window reloads
            // and scrolls to the end. An active window waits until it is deactivated.
            if(lastEventCount < Program.Log.EventCount && !IsActive) {
                lastEventCount = Program.Log.EventCount;
                data.BeginChange();
                data.Text = Program.Log.GetText(Env.Workspace.WorkLogDTFormat);
                data.ScrollToEnd();
                data.EndChange();
            }
        }        
    }
}
