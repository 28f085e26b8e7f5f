using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TaldaNix.Data;
using TaldaNix.Types;

namespace TaldaNix.View
{
	/// <summary>
	/// Shows the window's messages in a box at the top of the view, one line each (time in the
	/// header colour, then the text in the colour of its type), newest last, at most MaxCount.
	/// A new message shows the box at full opacity for ShowTime ms; then it fades by FadeStep
	/// every FadeTick ms and, once invisible, is emptied. A left click locks the box (no fading,
	/// lock colours) or unlocks it; a right click closes it at once.
	/// </summary>
	internal sealed class Messenger : FrameworkElement
	{
		private readonly ViewManager vmgr;
		private readonly DrawingVisual panel;
		private readonly List<Message> messages = new List<Message>();
		private readonly DispatcherTimer showTimer, fadeTimer;
		private bool locked;
		private double width;

		protected override int VisualChildrenCount { get { return 1; } }
		protected override Visual GetVisualChild(int index) { return panel; }

		public Messenger(ViewManager vmgr)
		{
			this.vmgr = vmgr;
			panel = new DrawingVisual();
			AddVisualChild(panel);
			showTimer = new DispatcherTimer();
			showTimer.Tick += ShowTick;
			fadeTimer = new DispatcherTimer();
			fadeTimer.Tick += FadeTick;
			SetupTimers();

			vmgr.DataProvider.MessageHandler += MessageHandler;
			vmgr.ContextChanged += ContextChanged;
			vmgr.Disposing += Disposing;
		}

		private void Disposing()
		{
			showTimer.Stop();
			fadeTimer.Stop();
			vmgr.DataProvider.MessageHandler -= MessageHandler;
			vmgr.ContextChanged -= ContextChanged;
			vmgr.Disposing -= Disposing;
		}

		private void SetupTimers()
		{
			showTimer.Interval = TimeSpan.FromMilliseconds(vmgr.Scheme.Messenger.ShowTime);
			fadeTimer.Interval = TimeSpan.FromMilliseconds(vmgr.Scheme.Messenger.FadeTick);
		}

		private void ContextChanged(ViewManager vmgr, ViewContextEventArgs e)
		{
			if (e.SchemeChanged) {
				SetupTimers();
				Redraw();
			}
		}

		public void SetWidth(double width)
		{
			this.width = width;
			Redraw();
		}

		private void MessageHandler(StreamData data)
		{
			messages.Add((Message)data);
			int max = vmgr.Scheme.Messenger.MaxCount;
			if (messages.Count > max) messages.RemoveRange(0, messages.Count - max);
			Show();
		}

		/// <summary>
		/// Full opacity; unless locked, the show time starts again.
		/// </summary>
		private void Show()
		{
			fadeTimer.Stop();
			showTimer.Stop();
			panel.Opacity = 1;
			if (!locked) showTimer.Start();
			Redraw();
		}

		private void Hide()
		{
			showTimer.Stop();
			fadeTimer.Stop();
			locked = false;
			messages.Clear();
			panel.Opacity = 1;
			Redraw();
		}

		private void ShowTick(object sender, EventArgs e)
		{
			showTimer.Stop();
			fadeTimer.Start();
		}

		private void FadeTick(object sender, EventArgs e)
		{
			double opacity = panel.Opacity - vmgr.Scheme.Messenger.FadeStep;
			if (opacity <= 0) Hide();
			else panel.Opacity = opacity;
		}

		private void Redraw()
		{
			var s = vmgr.Scheme.Messenger;
			using (DrawingContext dc = panel.RenderOpen()) {
				double m = s.TextMargin;
				double boxWidth = width - m * 2;
				if (messages.Count == 0 || boxWidth <= 0) return;
				Font font = s.Font;
				var box = new Rect(m, m, boxWidth, messages.Count * font.FullHeight + m * 2);
				if (locked) dc.DrawRectangle(s.LockBrush, s.LockPen, box);
				else dc.DrawRectangle(s.BodyBrush, s.BodyPen, box);

				double x = m * 2, textWidth = boxWidth - m * 2;
				double y = m * 2 + font.Height + font.Margin;
				foreach (Message msg in messages) {
					string header = msg.DateTime.ToString("HH:mm:ss ");
					Brush brush;
					switch (msg.Type) {
						case MessageType.Error: brush = s.ErrorBrush; break;
						case MessageType.Warning: brush = s.WarningBrush; break;
						default: brush = s.InfoBrush; break;
					}
					dc.PushGuidelineSet(new GuidelineSet(null, new[] { y }));
					GlyphRun gr = font.CreateLeftGlyphRun(header, new Point(x, y), textWidth);
					if (gr != null) dc.DrawGlyphRun(s.HeaderBrush, gr);
					double hw = font.GetTextWidth(header);
					if (textWidth > hw) {
						gr = font.CreateLeftGlyphRun(msg.Text, new Point(x + hw, y), textWidth - hw);
						if (gr != null) dc.DrawGlyphRun(brush, gr);
					}
					dc.Pop();
					y += font.FullHeight;
				}
			}
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			switch (e.ChangedButton) {
				case MouseButton.Left:
					locked = !locked;
					Show();
					e.Handled = true;
					break;
				case MouseButton.Right:
					Hide();
					e.Handled = true;
					break;
			}
			base.OnMouseDown(e);
		}
	}
}
