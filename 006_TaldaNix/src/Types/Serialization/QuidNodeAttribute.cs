/*
 * Stores a Quid as its integer Value, written and parsed with the invariant culture. int.Parse
 * throws on text that is not a valid integer.
 */
using System.Globalization;
using TaldaNix.Serialization;

namespace TaldaNix.Types.Serialization
{
	internal sealed class QuidNodeAttribute : SimpleNodeAttribute
	{
		public override string Serialize(object obj)
		{
			return ((Quid)obj).Value.ToString(CultureInfo.InvariantCulture);
		}

		public override object Deserialize(string value)
		{
			return new Quid(int.Parse(value, CultureInfo.InvariantCulture));
		}
	}
}
