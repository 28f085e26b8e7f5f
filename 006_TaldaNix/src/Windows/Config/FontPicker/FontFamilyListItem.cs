/*
 * A font picker list entry that shows a font family's display name in that family's own font and
 * sorts without regard to case by that name. Create returns an entry only when one of the family's
 * typefaces yields a glyph typeface; otherwise it returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TaldaNix.Windows.Config.FontPicker
{
    internal sealed class FontFamilyListItem : TextBlock, IComparable
    {
        public static FontFamilyListItem Create(FontFamily fontFamily)
        {
            var typefaces = fontFamily.GetTypefaces();
            GlyphTypeface face;
            foreach (var type in typefaces)
            {
                // A typeface that throws is skipped and the next one is tried. The first one that
                // succeeds decides whether the family counts as a symbol font.
                try
                {
                    if (type.TryGetGlyphTypeface(out face)) return new FontFamilyListItem(fontFamily, typefaces, face.Symbol);
                }
                catch { }
            }
            return null;
        }

        public ICollection<Typeface> Typefaces { get; private set; }

        public bool IsSymbolFont { get; private set; }

        readonly string _displayName;

        FontFamilyListItem(FontFamily fontFamily, ICollection<Typeface> typefaces, bool isSymbolFont)
        {
            _displayName = NameDictionaryHelper.GetDisplayName(fontFamily.FamilyNames);
            FontFamily = fontFamily;
            Text = _displayName;
            ToolTip = _displayName;

            Typefaces = typefaces;
            IsSymbolFont = isSymbolFont;

            // For symbol fonts the name is switched to the system message font, so it shows as
            // ordinary text rather than in the family's symbols.
            if (isSymbolFont)
            {
                var tr = new TextRange(ContentStart, ContentEnd);
                tr.ApplyPropertyValue(FontFamilyProperty, SystemFonts.MessageFontFamily);
            }
        }

        public override string ToString()
        {
            return _displayName;
        }

        int IComparable.CompareTo(object obj)
        {
            // Compares against the other object's ToString and ignores case under the current
            // culture.
            return string.Compare(_displayName, obj.ToString(), true, CultureInfo.CurrentCulture);
        }
    }
}
