using System;

using TaldaNix.Workspace;

namespace TaldaNix.Context
{
	/// <summary>
	/// Аргументы события изменения контекста.
	/// </summary>
	internal class WindowContextEventArgs : EventArgs
	{
		/// <summary>
		/// Предыдущая схема окна или <c>null</c>, если схема не изменилась.
		/// </summary>
		public readonly WindowScheme OldScheme;
		/// <summary>
		/// Предыдущие настройки окна или <c>null</c>, если настройки не изменились.
		/// </summary>
		public readonly WindowSettings OldSettings;
		/// <summary>
		/// Изменилась ли инструментальная информация об инструменте.
		/// </summary>
		public readonly bool SecurityChanged;
		/// <summary>
		/// Требуется ли сохранить изменения.
		/// </summary>
		public readonly bool SaveLocalSettings;

		/// <summary>
		/// Изменилась ли схема окна.
		/// </summary>
		public bool SchemeChanged
		{
			// Null stands for "unchanged", so OldScheme must be checked through this property
			// before any of its members are read.
			get { return this.OldScheme != null; }
		}

		/// <summary>
		/// Изменились ли настройки окна.
		/// </summary>
		public bool SettingsChanged
		{
			// Same rule as SchemeChanged: OldSettings is null whenever the settings did not
			// change.
			get { return this.OldSettings != null; }
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса
		/// <see cref="WindowContextEventArgs"/>.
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
		public WindowContextEventArgs(WindowScheme oldScheme,
			WindowSettings oldSettings, bool securityChanged, bool saveLocalSettings)
		{
			// With both old values null, only SecurityChanged and SaveLocalSettings carry
			// information.
			this.OldScheme = oldScheme;
			this.OldSettings = oldSettings;
			this.SecurityChanged = securityChanged;
			this.SaveLocalSettings = saveLocalSettings;
		}
	}
}
