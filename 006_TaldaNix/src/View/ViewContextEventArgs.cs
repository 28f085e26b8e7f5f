using TaldaNix.Context;

namespace TaldaNix.View
{
	/// <summary>
	/// Аргументы события изменения контекста.
	/// </summary>
	internal sealed class ViewContextEventArgs : WindowContextEventArgs
	{
		/// <summary>
		/// Изменился ли шаг цены.
		/// </summary>
		public readonly bool GridStepChanged;

		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="ViewContextEventArgs"/>.
		/// </summary>
		/// <param name="oldScheme">
		/// Предыдущая схема окна или <c>null</c>, если схема не изменилась.
		/// </param>
		/// <param name="oldSettings">
		/// Предыдущие настройки окна или <c>null</c>, если настройки не изменились.
		/// </param>
		/// <param name="securityChanged">
		/// Изменилась ли инструментальная информация об инструменте.
		/// </param>
		/// <param name="saveLocalSettings">
		/// Требуется ли сохранить изменения.
		/// </param>
		/// <param name="gridStepChanged">
		/// Изменился ли шаг цены.
		/// </param>
		public ViewContextEventArgs(WindowScheme oldScheme,
			WindowSettings oldSettings, bool securityChanged,
			bool saveLocalSettings, bool gridStepChanged) :
			base(oldScheme, oldSettings, securityChanged, saveLocalSettings)
		{
			// GridStepChanged is set independently. The base class derives SchemeChanged and
			// SettingsChanged from whether the old values are null.
			this.GridStepChanged = gridStepChanged;
		}
	}
}
