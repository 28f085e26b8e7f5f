/*
 * Shows one typeface as a list item: the text is the face's display name, drawn in that face and
 * marked with " *" when bold or oblique is simulated. The item also defines a sort order for a
 * typeface list. Real faces come before simulated ones. Then lighter weights come before heavier
 * ones, Normal style before Italic before Oblique, and Normal stretch before the other stretches
 * in ascending order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TaldaNix.Windows.Config.FontPicker
{
	/// <summary>Элемент комбо-бокса со шрифтом без привязок.</summary>
	internal sealed class TypefaceListItem : TextBlock, IComparable
	{
		/// <summary>Отображаемое имя шрифта.</summary>
		private string _displayName;

		/// <summary>Признак смоделированного начертания.</summary>
		private bool _simulated;

		/// <summary>Конструктор.</summary>
		/// <param name="typeface">Шрифт.</param>
		/// <param name="isSymbolFont">Устанавливаемый шрифт – символьный.</param>
		public TypefaceListItem(Typeface typeface, bool isSymbolFont)
		{
			#region Срочные свойства

			// This flag drives both the " *" suffix and the first sort key in CompareTo.
			_simulated = typeface.IsBoldSimulated || typeface.IsObliqueSimulated;
			_displayName = NameDictionaryHelper.GetDisplayName(typeface.FaceNames);

			#endregion

			#region Свойства шрифта

			this.FontFamily = typeface.FontFamily;
			this.FontWeight = typeface.Weight;
			this.FontStyle = typeface.Style;
			this.FontStretch = typeface.Stretch;
			this.Typeface = typeface;

			var displayName = _simulated ? (_displayName + " *") : _displayName;
			this.Text = displayName;
			this.ToolTip = displayName;

			#endregion

			#region Символьный шрифт

			// For a symbol font the name's text is redrawn in the system message font. The
			// element's FontFamily and the Typeface property still keep the symbol face.
			if (isSymbolFont)
				new TextRange(this.ContentStart, this.ContentEnd)
					.ApplyPropertyValue(FontFamilyProperty, SystemFonts.MessageFontFamily);

			#endregion
		}

		#region Общедоступные свойства

		public Typeface Typeface { get; private set; }

		#endregion

		#region Прочие общедоступные метод

		/// <summary>
		/// Returns the name without the " *" suffix.
		/// </summary>
		public override string ToString()
		{
			return _displayName;
		}

		#endregion

		#region Явная реализация IComparable

		int IComparable.CompareTo(object obj)
		{
			// Any object that is not an item gets -1, so items sort before it.
			var typeFaceItem = obj as TypefaceListItem;
			if (typeFaceItem == null)
				return -1;

			#region Нормальный и смоделированный

			if (_simulated != typeFaceItem._simulated)
				if (!_simulated)
					return -1;
				else
					return 1;

			#endregion

			#region  Толщина

			int result;
			// Weights are compared numerically, so 400 against 700 gives -300, which returns -1
			// and puts Normal before Bold.
			if (0 != (result = FontWeight.ToOpenTypeWeight() -
				typeFaceItem.FontWeight.ToOpenTypeWeight()))
				if (result > 0)
					return 1;
				else
					return -1;

			#endregion

			#region Наклон

			var styleA = this.FontStyle;
			var styleB = typeFaceItem.FontStyle;
			// When neither style is Normal, a B of Italic returns 1, so an Oblique A sorts after
			// an Italic B.
			if (styleA != styleB)
				if (styleA == FontStyles.Normal)
					return -1;
				else
					if (styleB == FontStyles.Normal)
						return 1;
					else
						if (styleB == FontStyles.Italic)
							return 1;
						else
							return -1;

			#endregion

			#region Растяжение

			var stretchA = this.FontStretch;
			var stretchB = typeFaceItem.FontStretch;
			// Normal stretch comes first; the others follow by OpenType stretch value, e.g.
			// Condensed before Expanded.
			if (stretchA != stretchB)
				if (stretchA == FontStretches.Normal)
					return -1;
				else
					if (stretchB == FontStretches.Normal)
						return 1;
					else
						if (stretchA.ToOpenTypeStretch() < stretchB.ToOpenTypeStretch())
							return -1;
						else
							return 1;

			#endregion

			#region Одинаковые

			return 0;

			#endregion
		}

		#endregion
	}
}
