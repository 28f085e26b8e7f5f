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
		public string Text { get; set; }

		public UTF8String() { }

		public UTF8String(string text) { Text = text; }

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return Text;
		}
	}
}
