/*
 * Lets the user drag orders from one price level to another over the owner element. Hovering over
 * a price that has entries in the provider's order list shows a selector mark there. Pressing the
 * left button captures the mouse and adds a target mark that follows the cursor. Releasing the
 * button raises MoveOrdersHandler with the destination price and the source price's orders,
 * provided the two prices differ. Owner mouse events and the view manager's vertical scrolling all
 * go through UpdateOffset, which decides which marks are shown. View centering stays suspended for
 * as long as the selector exists.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TaldaNix.View.Info
{
	/// <summary>
	/// Компонент для переноса заявок детектором.
	/// </summary>
	internal sealed class OrderMover : ContainerVisual
	{
		private readonly ViewManager vmgr;
		private readonly FrameworkElement owner;

		/// <summary>
		/// Both prices are reset to 0 whenever their mark is hidden, so they are meaningful only
		/// while the matching mark is shown.
		/// </summary>
		private Int32 srcPrice;
		private Int32 dstPrice;

		/// <summary>
		/// A null mark means it is not shown; a non-null mark is always one of this visual's
		/// children.
		/// </summary>
		private InfoMark selector;
		private InfoMark target;

		public event OrderListHandler MoveOrdersHandler;

		public OrderMover(ViewManager vmgr, FrameworkElement owner)
		{
			Debug.Assert(vmgr != null && owner != null);

			this.vmgr = vmgr;
			this.owner = owner;

			// Scrolling changes the mapping from price to Y, so the marks are placed again.
			vmgr.VerticalScrolling += UpdateOffset;

			owner.MouseMove += MouseMove;
			owner.MouseLeave += MouseLeave;
			owner.MouseDown += MouseDown;
			owner.MouseUp += MouseUp;
			owner.LostMouseCapture += LostMouseCapture;
		}

		private void MouseMove(object sender, MouseEventArgs e)
		{
			UpdateOffset();
			e.Handled = true;
		}

		private void MouseLeave(object sender, MouseEventArgs e)
		{
			HideTarget();
			HideSelector();
			e.Handled = true;
		}

		private void MouseDown(object sender, MouseButtonEventArgs e)
		{
			// A drag can start only while a selector is shown, that is, while the cursor is over a
			// price that has orders.
			if (selector != null)
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					ShowTarget();
					Mouse.Capture(this.owner);
				}

				e.Handled = true;
			}
		}

		private void MouseUp(object sender, MouseButtonEventArgs e)
		{
			// The move is raised only if the target is visible (the cursor is inside the owner's
			// width) and the price has changed. Releasing capture raises LostMouseCapture, which
			// recomputes the marks in the uncaptured state.
			if (Mouse.Captured == owner)
			{
				if (e.ChangedButton == MouseButton.Left)
				{
					if (target != null &&
						dstPrice != srcPrice &&
						MoveOrdersHandler != null)
					{
						MoveOrdersHandler(dstPrice,
							vmgr.DataProvider.OrderList[srcPrice]);
					}

					Mouse.Capture(null);
				}

				e.Handled = true;
			}
		}

		private void LostMouseCapture(object sender, MouseEventArgs e)
		{
			UpdateOffset();
			e.Handled = true;
		}

		/// <summary>
		/// SuspendCentering is called once, when the selector is created, and HideSelector restores
		/// it once when the selector is removed, so the calls stay balanced.
		/// </summary>
		private void ShowSelector()
		{
			if (selector == null)
			{
				// Отрисовка метки
				Children.Add(selector = new InfoMark(vmgr, owner));
				selector.Draw(
					vmgr.Scheme.OrderMover.SelectorBrush,
					vmgr.Scheme.OrderMover.SelectorPen,
					null,
					null);

				// Здесь очень тонкое место
				vmgr.SuspendCentering();
			}

			// При прокручивании будет обновляться только метка target,
			// метка selector будет жестко сцеплена с выбранной ценой
			selector.Offset = new Vector(0.0, vmgr.PriceY(srcPrice));
		}

		private void HideSelector()
		{
			if (selector != null)
			{
				Children.Remove(selector);
				selector = null;
				srcPrice = 0;

				vmgr.RestoreCentering();
			}
		}

		private void ShowTarget()
		{
			if (target == null)
			{
				// Отрисовка метки
				Children.Add(target = new InfoMark(vmgr, owner));
				target.Draw(
					vmgr.Scheme.OrderMover.TargetBrush,
					vmgr.Scheme.OrderMover.TargetPen,
					null,
					null);
			}

			// The cursor Y is turned into a whole price and back, so the target sits on a price
			// level rather than at the raw cursor position.
			dstPrice = vmgr.PriceFromY(Mouse.GetPosition(owner).Y);
			target.Offset = new Vector(0.0, vmgr.PriceY(dstPrice));
		}

		private void HideTarget()
		{
			if (target != null)
			{
				Children.Remove(target);
				target = null;
				dstPrice = 0;
			}
		}

		private void UpdateOffset()
		{
			Point pos = Mouse.GetPosition(owner);

			// While captured, the target follows the cursor only within the owner's width; outside
			// it the target is hidden, so a release there moves nothing.
			if (Mouse.Captured == owner)
			{
				// Мышка захвачена, обновляем и selector, и target
				if (pos.X >= 0.0 && pos.X < owner.RenderSize.Width)
					ShowTarget();
				else
					HideTarget();

				// Рисуем selector всегда (случай долгой анимации)
				ShowSelector();
			}
			else
			{
				// Мышка не захвачена, в обновлении участвует толко selector
				if (pos.X >= 0.0 && pos.X < owner.RenderSize.Width)
				{
					Int32 price = vmgr.PriceFromY(pos.Y);

					if (vmgr.DataProvider.OrderList.Contains(price))
					{
						srcPrice = price;
						ShowSelector();
					}
					else
						HideSelector();

					HideTarget();
				}
			}
		}

		/// <summary>
		/// Перерисовывает все метки (изменилась цветовая схема).
		/// </summary>
		public void Rebuild()
		{
			// UpdateOffset runs first so that the marks match the current mouse state before they
			// are redrawn with the new scheme's brushes and pens.
			UpdateOffset();

			if (target != null)
			{
				target.Draw(
					vmgr.Scheme.OrderMover.TargetBrush,
					vmgr.Scheme.OrderMover.TargetPen,
					null,
					null);
			}

			if (selector != null)
			{
				selector.Draw(
					vmgr.Scheme.OrderMover.SelectorBrush,
					vmgr.Scheme.OrderMover.SelectorPen,
					null,
					null);
			}
		}
	}
}
