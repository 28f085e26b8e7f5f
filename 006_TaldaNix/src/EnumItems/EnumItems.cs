/*
 * Wraps enum values as combo box items whose text comes from TextAttribute labels on the enum
 * fields, falling back to the value's name. A XAML markup extension builds the item array for a
 * whole enum type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace TaldaNix.EnumItems
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	sealed class TextAttribute : Attribute
	{
		public readonly String Text;
		public readonly Int32 Id;
		public TextAttribute(String text, Int32 id = 0) { Text = text; Id = id; }
	}

	sealed class EnumItem : ComboBoxItem
	{
		public Enum Value { get; private set; }

		public EnumItem(Enum value)
		{
			Value = value;
			Content = GetText(value);
		}

		/// <summary>
		/// Returns the first TextAttribute with a matching Id. Null gives "{null}". A combined
		/// flags value has no field of that name, so its ToString text is returned.
		/// </summary>
		public static String GetText(Enum value, Int32 id = 0)
		{
			if (value == null) return "{null}";
			var name = value.ToString();
			var field = value.GetType().GetField(name);
			if (field != null)
			{
				var attrs = field.GetCustomAttributes(typeof(TextAttribute), false);
				foreach (TextAttribute attr in attrs)
					if (attr.Id == id) return attr.Text;
			}
			return name;
		}

		public static EnumItem[] GetItems(Type type, Int32 start = 0, Int32 skip = 0)
		{
			var values = Enum.GetValues(type);
			// With five values, Start=1 and Skip=1 give three items taken from indices 1 to 3, so
			// Skip drops values from the end. If Start plus Skip exceeds the count, the array
			// length is negative and construction throws.
			var items = new EnumItem[values.Length - start - skip];
			for (int i = 0; i < items.Length; i++)
				items[i] = new EnumItem((Enum)values.GetValue(i + start));
			return items;
		}
	}

	[MarkupExtensionReturnType(typeof(EnumItem[]))]
	sealed class EnumSourceExtension : MarkupExtension
	{
		private readonly Type source;
		public Int32 Start { get; set; }
		public Int32 Skip { get; set; }

		public EnumSourceExtension(Type source) { this.source = source; }

		public override Object ProvideValue(IServiceProvider serviceProvider)
		{
			return EnumItem.GetItems(source, Start, Skip);
		}
	}
}
