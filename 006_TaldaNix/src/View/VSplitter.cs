/*
 * A vertical bar whose width is the pen thickness. A single press of a button that has a drag-done
 * subscriber captures the mouse and adds a drag-line visual that follows the pointer. When capture
 * is lost for any reason, the line is removed and the handler receives the rounded horizontal
 * distance from the press point, optionally passed through coerceDelta first. Double clicks raise
 * their own events and start no drag.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TaldaNix.View
{
	internal sealed class VSplitter: FrameworkElement
	{
		private readonly ViewManager vmgr;
		private Pen pen;
		private DrawingVisual line;
		private MouseButton dragButton;
		private double mouseBaseX, lineOffset;
		private readonly Func<double, double> coerceDelta;

		/// <summary>
		/// line is the only visual child, and it exists only while a drag is in progress.
		/// </summary>
		protected override int VisualChildrenCount { get { return line != null? 1: 0; } }
		protected override Visual GetVisualChild(int index) { return line; }

		public event Action<double> LeftButtonDragDone;
		public event Action<double> RightButtonDragDone;
		public event Action LeftButtonDoubleClick;
		public event Action RightButtonDoubleClick;

		public VSplitter(ViewManager vmgr, Pen pen, Func<double, double> coerceDelta = null)
		{
			this.vmgr = vmgr;
			this.pen = pen;
			this.coerceDelta = coerceDelta;
			Cursor = Cursors.SizeWE;
			Width = pen.Thickness;
			Height = double.NaN;
		}

		public void Rerender(Pen pen)
		{ this.pen = pen; InvalidateVisual(); }

		protected override void OnRender(DrawingContext drawingContext)
		{
			var r = RenderSize;
			// The Transparent rectangle widens the hit area when Sensitivity exceeds the bar
			// width. For example, a width of 1 and a Sensitivity of 5 give a band from −2 to 3.
			var b = new Rect((r.Width - vmgr.Scheme.VSplitter.Sensitivity) / 2, 0,
				vmgr.Scheme.VSplitter.Sensitivity, r.Height);
			if (b.X < 0)
				drawingContext.DrawRectangle(Brushes.Transparent, null, b);

			b.X = 0;
			b.Width = r.Width;
			drawingContext.DrawRectangle(pen.Brush, null, b);

			base.OnRender(drawingContext);
		}

		private void StartDrag(MouseButtonEventArgs e)
		{
			var r = RenderSize;
			dragButton = e.ChangedButton;
			mouseBaseX = e.GetPosition(this).X;
			Mouse.Capture(this);

			line = new DrawingVisual();
			// The line is centred and rounded to a whole pixel. lineOffset keeps its distance from
			// the pointer, so the line does not jump on the first move.
			line.Offset = new Vector(
				Math.Round((r.Width - vmgr.Scheme.VSplitter.DragLinePen.Thickness) / 2), 0);
			lineOffset = line.Offset.X - mouseBaseX;

			using (var dc = line.RenderOpen())
				dc.DrawRectangle(vmgr.Scheme.VSplitter.DragLinePen.Brush, null,
					new Rect(0, 0, vmgr.Scheme.VSplitter.DragLinePen.Thickness, r.Height));
			AddVisualChild(line);

			e.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (line != null)
				line.Offset = new Vector(e.GetPosition(this).X + lineOffset, 0);
			base.OnMouseMove(e);
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			// Presses are ignored while any element holds capture, so a second button cannot start
			// another drag.
			if (Mouse.Captured == null) {
				if (e.ClickCount > 1) {
					switch (e.ChangedButton) {
						case MouseButton.Left: LeftButtonDoubleClick?.Invoke(); break;
						case MouseButton.Right: RightButtonDoubleClick?.Invoke(); break;
					}
				}
				else {
					switch (e.ChangedButton) {
						case MouseButton.Left:
							if (LeftButtonDragDone != null) StartDrag(e);
							break;
						case MouseButton.Right:
							if (RightButtonDragDone != null) StartDrag(e);
							break;
					}
				}
			}
			e.Handled = true;
			base.OnMouseDown(e);
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			// Releasing any button ends the drag; the resulting capture loss does the reporting.
			if (Mouse.Captured == this) {
				Mouse.Capture(null);
				e.Handled = true;
			}
			base.OnMouseUp(e);
		}

		private void SendDoneEvent(Action<double> handler, MouseEventArgs e)
		{
			if (handler != null) {
				// Example: pressed at 2.3 and released at 17.8 gives 15.5, which Math.Round turns
				// into 16.
				double delta = Math.Round(e.GetPosition(this).X - mouseBaseX);
				handler(coerceDelta != null? coerceDelta(delta): delta);
			}
		}

		protected override void OnLostMouseCapture(MouseEventArgs e)
		{
			// This also runs when capture is lost without a mouse-up, and the delta is still
			// reported then.
			RemoveVisualChild(line);
			line = null;

			switch (dragButton) {
				case MouseButton.Left: SendDoneEvent(LeftButtonDragDone, e); break;
				case MouseButton.Right: SendDoneEvent(RightButtonDragDone, e); break;
			}

			base.OnLostMouseCapture(e);
		}
	}
}
