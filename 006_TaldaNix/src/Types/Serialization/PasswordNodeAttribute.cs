using TaldaNix.Serialization;
using TaldaNix.Shared;

namespace TaldaNix.Types.Serialization
{
	/// <summary>
	/// Предоставляет сведения для сериализации и десериализации экземпляра класса
	/// <see cref="Password"/> в формате объекта.
	/// </summary>
	internal sealed class PasswordNodeAttribute : SimpleNodeAttribute
	{
		/// <summary>
		/// Обеспечивает сериализацию объекта в строковом представлении.
		/// </summary>
		/// <param name="obj">Сериализуемый объект <see cref="Password"/> или <c>null</c>.</param>
		/// <returns>Значение для сериализации.</returns>
		public override string Serialize(object obj)
		{
			return ((Password)obj).Value;
		}
		/// <summary>
		/// Обеспечивает десериализацию объекта <see cref="Password"/> из заданного
		/// строкового представления.
		/// </summary>
		/// <param name="value">Значение для десериализации.</param>
		/// <returns>Десериализованный объект <see cref="Password"/> или <c>null</c>.</returns>
		public override object Deserialize(string value)
		{
			// The string goes into Value without any conversion, and Serialize returns Value, so a
			// stored string is read back as the same text.
			return new Password() { Value = value };
		}
	}
}
