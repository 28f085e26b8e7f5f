using TaldaNix.Serialization;

namespace TaldaNix.Types.Serialization
{
	/// <summary>
	/// Хранит инструмент <see cref="Security"/> одной строкой, его записью Entry.
	/// </summary>
	internal sealed class SecurityNodeAttribute : SimpleNodeAttribute
	{
		public override string Serialize(object obj)
		{
			return ((Security)obj).Entry;
		}

		public override object Deserialize(string value)
		{
			return new Security(value);
		}
	}
}
