using System;
using System.Reflection;

namespace TaldaNix.Serialization
{
	/// <summary>
	/// Доводит объект, загруженный из файла, до рабочего состояния: открытое поле, которое файл
	/// оставил пустым (null), получает значение из своего InitValueAttribute. Так старый или
	/// неполный файл загружается с исходными значениями недостающих кистей, перьев, шрифтов и
	/// вложенных объектов.
	/// </summary>
	internal static class Finisher
	{
		private const BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public;

		/// <summary>
		/// Обходит поля obj заданного типа; в значения полей, чей тип помечен [FinishInit], а также
		/// в элементы массивов таких типов заходит рекурсивно. Поля-структуры записываются обратно,
		/// поэтому obj-структура должна быть упакована (boxed).
		/// </summary>
		public static void FinishInitialization(Type type, object obj)
		{
			if (obj == null)
				return;

			foreach (FieldInfo field in type.GetFields(bindingFlags))
			{
				if (field.IsInitOnly || field.IsLiteral)
					continue;

				object value = field.GetValue(obj);
				if (value == null)
				{
					var attr = (InitValueAttribute)Attribute.GetCustomAttribute(field,
						typeof(InitValueAttribute), false);
					if (attr == null)
						continue;
					value = attr.CreateInstance(field.FieldType);
					field.SetValue(obj, value);
				}

				Type fieldType = field.FieldType;
				if (fieldType.IsArray)
					FinishElements(fieldType.GetElementType(), (Array)value);
				else if (NeedsFinishing(fieldType))
				{
					FinishInitialization(fieldType, value);
					// A struct comes boxed: the finished copy is stored back.
					if (fieldType.IsValueType)
						field.SetValue(obj, value);
				}
			}
		}

		private static bool NeedsFinishing(Type type)
		{
			return type.IsDefined(typeof(FinishInitAttribute), false);
		}

		private static void FinishElements(Type elementType, Array array)
		{
			if (!NeedsFinishing(elementType))
				return;
			for (int i = 0; i < array.Length; i++)
			{
				object element = array.GetValue(i);
				if (element == null)
					continue;
				FinishInitialization(elementType, element);
				if (elementType.IsValueType)
					array.SetValue(element, i);
			}
		}
	}
}
