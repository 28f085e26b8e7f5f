using System.Windows;

namespace TaldaNix.Types
{
	/// <summary>
	/// Window location.
	/// </summary>
	internal struct WindowLocation
	{
		/// <summary>
		/// Left.
		/// </summary>
		public double Left;

		/// <summary>
		/// Top.
		/// </summary>
		public double Top;

		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="left">
		/// Left.
		/// </param>
		/// <param name="top">
		/// Top.
		/// </param>
		public WindowLocation(double left, double top)
		{
			Left = left;
			Top = top;
		}

		/// <summary>
		/// Applies instance to ordinary (not child) window.
		/// </summary>
		/// <param name="w">
		/// The window.
		/// </param>
		public void ApplyAndFix(Window w)
		{
			w.Left = Left;
			w.Top = Top;
			
			// Fix reads the Left and Top just assigned, so they must be set first.
			Fix(w);
		}

		/// <summary>
		/// Applies instance to ordinary (not child) window.
		/// Unlike <see cref="ApplyAndFix"/> method does not call <see cref="Fix"/>.
		/// </summary>
		/// <param name="w">
		/// The window.
		/// </param>
		public void Apply(Window w)
		{
			w.Left = Left;
			w.Top = Top;
		}

		/// <summary>
		/// Applies ordinary (not child) window to instance.
		/// </summary>
		/// <param name="w">
		/// The window.
		/// </param>
		public void Read(Window w)
		{
			Left = w.Left;
			Top = w.Top;
		}

		/// <summary>
		/// Normalizes window location using
		/// <see cref="SystemParameters.VirtualScreenWidth"/>
		/// and <see cref="SystemParameters.VirtualScreenHeight"/>.
		/// </summary>
		/// <param name="window">
		/// The window.
		/// </param>
		public static void Fix(Window window)
		{
			// Window at left border.
			if (window.Left + window.Width <= SystemParameters.VirtualScreenLeft)
				window.Left = SystemParameters.VirtualScreenLeft;
			// Window at top border.
			if (window.Top + window.Height <= SystemParameters.VirtualScreenTop)
				window.Top = SystemParameters.VirtualScreenTop;

			// All postions below use Left/Top, and change them to a conforms state.
			double right = SystemParameters.VirtualScreenLeft +
				SystemParameters.VirtualScreenWidth;
			// Windows that are only partly visible keep their position; only one lying completely
			// off screen is moved. A window past the right edge is pulled back until its right
			// side meets the edge. Example: screen 0..1920, width 800, Left 2000 gives Left 1120.
			// A window wider than the virtual screen is pinned to its left edge.
			if (window.Left >= right)
			{
				window.Left = right - window.Width;
				if (window.Left < SystemParameters.VirtualScreenLeft)
					window.Left = SystemParameters.VirtualScreenLeft;
			}
			double bottom = SystemParameters.VirtualScreenTop +
				SystemParameters.VirtualScreenHeight;
			// Same rule vertically. Example: screen 0..1080, height 600, Top 1100 gives Top 480.
			if (window.Top >= bottom)
			{
				window.Top = bottom - window.Height;
				if (window.Top < SystemParameters.VirtualScreenTop)
					window.Top = SystemParameters.VirtualScreenTop;
			}
		}

		/// <summary>
		/// Normalizes window location using
		/// <see cref="SystemParameters.VirtualScreenWidth"/>,
		/// <see cref="SystemParameters.VirtualScreenHeight"/>,
		/// and the render size of a window.
		/// Window may be of any visibility.
		/// </summary>
		/// <param name="window">
		/// The window.
		/// </param>
		public static void FixByActual(Window window)
		{
			// Uses the same rules as Fix, but takes the size from RenderSize rather than from
			// Width and Height.
			Size size = window.RenderSize;
			// Window at left border.
			if (window.Left + size.Width <= SystemParameters.VirtualScreenLeft)
				window.Left = SystemParameters.VirtualScreenLeft;
			// Window at top border.
			if (window.Top + size.Height <= SystemParameters.VirtualScreenTop)
				window.Top = SystemParameters.VirtualScreenTop;

			// All postions below use Left/Top, and change them to a conforms state.
			double right = SystemParameters.VirtualScreenLeft +
				SystemParameters.VirtualScreenWidth;
			if (window.Left >= right)
			{
				window.Left = right - size.Width;
				if (window.Left < SystemParameters.VirtualScreenLeft)
					window.Left = SystemParameters.VirtualScreenLeft;
			}
			double bottom = SystemParameters.VirtualScreenTop +
				SystemParameters.VirtualScreenHeight;
			if (window.Top >= bottom)
			{
				window.Top = bottom - size.Height;
				if (window.Top < SystemParameters.VirtualScreenTop)
					window.Top = SystemParameters.VirtualScreenTop;
			}
		}
	}
}
