namespace TaldaNix.Serialization
{
	/// <summary>
	/// Вид узла: Null - член без значения, Simple - строковое значение, Composite - список
	/// вложенных узлов. Имя вида пишется в атрибут "Node" пустого элемента XML.
	/// </summary>
	internal enum ObjectNodeType
	{
		Null,
		Simple,
		Composite
	}
}
