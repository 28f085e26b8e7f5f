namespace TaldaNix.Workspace.HLevels
{
	/// <summary>
	/// Задает пользовательские параметры панели уровней.
	/// </summary>
	internal struct HLevelsSettings
	{
		/// <summary>
		/// Следует ли отображать последние цены и объемы.
		/// </summary>
		public bool Price;
		/// <summary>
		/// Следует ли отображать спрэды.
		/// </summary>
		public bool Spread;
		/// <summary>
		/// Следует ли отображать пользовательские заявки.
		/// </summary>
		public bool Orders;
		/// <summary>
		/// Следует ли отображать позицию.
		/// </summary>
		public bool Position;
		/// <summary>
		/// Следует ли отображать лимитные заявки.
		/// </summary>
		public bool Limits;

		/// <summary>
		/// Создает настройки, используемые по умолчанию.
		/// </summary>
		/// <param name="initialize">
		/// Фиктивное значение, обозначающее создание экземпляра класса
		/// для определения настроек, используемых по умолчанию.
		/// </param>
		public HLevelsSettings(object initialize)
		{
			// The argument is ignored and only marks this constructor as distinct from
			// default(HLevelsSettings), which would turn every flag off. By default orders,
			// position and limits are shown, and prices and spreads are hidden.
			this.Price = false;
			this.Spread = false;
			this.Orders = true;
			this.Position = true;
			this.Limits = true;
		}
	}
}
