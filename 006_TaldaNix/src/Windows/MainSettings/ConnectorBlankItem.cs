using System;
using System.Windows.Controls;
using TaldaNix.Connector.Manager;

namespace TaldaNix.Windows.MainSettings
{
	/// <summary>
	/// Пункт списка добавления/удаления. Реализован на случай дополнительных 
	/// настроек элементов списка
	/// </summary>
	internal sealed class ConnectorBlankItem : ComboBoxItem
	{
		#region Поля

		/// <summary>
		/// Counts the current uses of this connector type in the list.
		/// </summary>
		private int occupyCount;

		#endregion

		#region Открытые члены

		public readonly ConnectorBlank Blank;

		/// <summary>
		/// Конструктор.
		/// </summary>
		public ConnectorBlankItem(ConnectorBlank blank)
		{
			this.Blank = blank;
			this.Content = blank.Attribute.Name;
		}

		/// <summary>
		/// Занимает элемент. Блокирует его, если данный тип не разрешает множественные экземпляры.
		/// </summary>
		public void Occupy()
		{
			// A type that allows multiple instances stays selectable no matter how many times it
			// is occupied.
			occupyCount++;
			if (!this.Blank.Attribute.AllowMultiple)
				this.IsEnabled = false;
		}

		/// <summary>
		/// Освобождает элемент. Разблокирует его, когда занятых экземпляров не осталось.
		/// </summary>
		public void Release()
		{
			occupyCount--;
			// The item is re-enabled only when the count comes back to exactly zero, so Occupy and
			// Release calls must be paired.
			if (occupyCount == 0)
				IsEnabled = true;
		}

		#endregion
	}
}
