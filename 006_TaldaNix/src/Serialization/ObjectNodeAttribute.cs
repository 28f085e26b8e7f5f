using System;

namespace TaldaNix.Serialization
{
	/// <summary>
	/// Предоставляет сведения для сериализации и десериализации класса,
	/// структуры или их свойств или полей в формате объекта.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct |
		AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
	internal abstract class ObjectNodeAttribute : Attribute
	{
		/// <summary>
		/// Инициализирует экземпляр класса <see cref="ObjectNodeAttribute"/>.
		/// </summary>
		protected ObjectNodeAttribute()
		{
		}
	}

	/// <summary>
	/// Предоставляет сведения для простой сериализации и десериализации
	/// класса, структуры или их свойств или полей.
	/// </summary>
	internal abstract class SimpleNodeAttribute : ObjectNodeAttribute
	{
		/// <summary>
		/// Обеспечивает сериализацию объекта в строковом представлении.
		/// </summary>
		/// <param name="obj">Сериализуемый объект или <c>null</c>.</param>
		/// <returns>Значение для сериализации.</returns>
		public abstract string Serialize(object obj);
		/// <summary>
		/// Обеспечивает десериализацию объекта из заданного строкового представления.
		/// </summary>
		/// <param name="value">Значение для десериализации.</param>
		/// <returns>Десериализованный объект или <c>null</c>.</returns>
		public abstract object Deserialize(string value);

		/// <summary>
		/// Инициализирует экземпляр класса <see cref="SimpleNodeAttribute"/>.
		/// </summary>
		protected SimpleNodeAttribute()
		{
		}
	}
}
