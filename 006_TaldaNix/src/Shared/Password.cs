/*
 * Connector password held as a string, with implicit conversions both ways so it can be assigned
 * from and read as a string.
 */
using TaldaNix.Types.Serialization;

namespace TaldaNix.Shared
{
	/// <summary>
	/// Пароль в настройках коннектора; хранится узлом PasswordNode.
	/// </summary>
	[PasswordNode]
	public sealed class Password
	{
		public string Value { get; set; }

		public bool IsEmpty { get { return string.IsNullOrEmpty(Value); } }

		public static implicit operator string(Password password)
		{
			// A null Password converts to null, not to an empty string.
			return password == null ? null : password.Value;
		}

		public static implicit operator Password(string value)
		{
			return new Password() { Value = value };
		}
	}
}
