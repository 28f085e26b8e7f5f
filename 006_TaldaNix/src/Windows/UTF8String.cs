using System;
using System.Windows.Markup;

namespace TaldaNix.Windows
{
	/// <summary>
	/// Markup extension for dialog texts written in place, as in
	/// {qscalpwindows:UTF8String Set name}: it gives the text back as a string.
	/// </summary>
	[MarkupExtensionReturnType(typeof(string))]
	sealed class UTF8String : MarkupExtension
	{
		readonly string text;

		public UTF8String(string text) { this.text = text; }

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return text;
		}
	}
}
