using System;

namespace TaldaNix.Serialization
{
	/// <summary>
	/// Указывает на необходимость вызвать метод FinishInit после установки свойств объекта из XML-документа.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
	internal sealed class FinishInitAttribute : Attribute
	{
	}
}
