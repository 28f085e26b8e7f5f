namespace TaldaNix.Types
{
	/// <summary>
	/// Итог попытки занять единственный экземпляр приложения (SingleInstance.TryOccupy).
	/// </summary>
	internal enum OccupyResult
	{
		/// <summary>Экземпляр занят этим процессом.</summary>
		Success,
		/// <summary>Работает другой экземпляр; он выведен на передний план.</summary>
		AnotherRunning,
		/// <summary>Другой экземпляр завершает работу.</summary>
		AnotherExiting,
		/// <summary>Другой экземпляр в неизвестном состоянии.</summary>
		AnotherUnknown
	}
}
