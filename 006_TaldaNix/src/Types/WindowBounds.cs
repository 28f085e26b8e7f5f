using System.Windows;

namespace TaldaNix.Types
{
	/// <summary>
	/// Положение и размер окна.
	/// </summary>
	internal struct WindowBounds
	{
		#region Открытые члены

		public double Left, Top, Width, Height;

		/// <summary>
		/// Конструктор.
		/// </summary>
		public WindowBounds(double left, double top, double width, double height)
		{
			this.Left = left;
			this.Top = top;
			this.Width = width;
			this.Height = height;
		}

		/// <summary>
		/// Явно задает координаты и регион окна.
		/// </summary>
		/// <param name="w">Окно.</param>
		public void Apply(Window w)
		{
			w.Left = this.Left;
			w.Top = this.Top;
			w.Width = this.Width;
			w.Height = this.Height;

			// Position and size are set first, and WindowLocation.Fix is then applied to the
			// result.
			WindowLocation.Fix(w);
		}

		/// <summary>
		/// Читает из окна координаты и регион окна.
		/// </summary>
		/// <param name="w">Окно.</param>
		public void Read(Window w)
		{
			this.Left = w.Left;
			this.Top = w.Top;
			this.Width = w.Width;
			this.Height = w.Height;
		}

		#endregion
	}
}
