/*
 * A dialog for choosing a font from the system font families, their typefaces and a point size.
 * The constructor fills a sorted family list and a size list, preselects the given font's family,
 * typeface and size, and styles a sample text with the given brushes. Choosing a family rebuilds
 * the typeface list and keeps the previous weight, style and stretch when the new family has a
 * matching typeface. The typeface list keeps selectedTypeface current. OK is enabled only when all
 * three lists have a selection, and GetFont builds the result from the selected typeface and size.
 */
using TaldaNix.Types;
using TaldaNix.Windows.Config.FontPicker;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Uri = System.Uri;

namespace TaldaNix.Windows.Config
{
	/// <summary>
	/// Interaction logic for FontWindow.xaml
	/// </summary>
	internal sealed partial class FontWindow : Window
	{
		/// <summary>
		/// The size list covers 5 to 64 points inclusive, which gives 60 entries.
		/// </summary>
		const Int32 startFontSize = 5;
		const Int32 finalFontSize = 64;

		/// <summary>
		/// Starts as the given font's typeface and is used to find the matching typeface after the
		/// family changes; it is null while no typeface is selected.
		/// </summary>
		private Typeface selectedTypeface;

		public FontWindow(Types.Font font, Brush textBrush, Brush backBrush, Brush background)
		{
			InitializeComponent();

			sampleBack.Background = background;

			selectedTypeface = font.Typeface;

			// This is subscribed before the family is selected, so the typeface rebuild triggered
			// by that selection also updates selectedTypeface.
			typefaceList.SelectionChanged += typefaceList_SelectionChanged;

			var familyItems = new List<FontFamilyListItem>(
				Fonts.SystemFontFamilies.Count);

			foreach (FontFamily family in Fonts.SystemFontFamilies)
			{
				FontFamilyListItem item = FontFamilyListItem.Create(family);
				// Families for which Create returns null are left out of the list.
				if (item != null)
					familyItems.Add(item);
			}

			familyItems.Sort();
			familyList.ItemsSource = familyItems;
			familyList.SelectionChanged += familyList_SelectionChanged;

			String fontFamilyName = NameDictionaryHelper.GetDisplayName(
				font.Family.FamilyNames);

			// FindIndex returns -1 when no display name matches, which leaves no family selected
			// and OK disabled.
			familyList.SelectedIndex = familyItems.FindIndex(item =>
				item.ToString() == fontFamilyName);

			familyList.Focus();

			// Entry i - startFontSize holds size i, so index 0 is 5 pt and the last index is 64
			// pt; the descending loop does not change this placement.
			FontSizeListItem[] sizes = new FontSizeListItem[finalFontSize - startFontSize + 1];
			for (Int32 i = finalFontSize; i >= startFontSize; i--)
				sizes[i - startFontSize] = new FontSizeListItem(i);

			sizeList.ItemsSource = sizes;
			sizeList.SelectionChanged += sizeList_SelectionChanged;

			// Out-of-range sizes are clamped: 80 pt selects the last entry (64 pt), 3 pt selects 5
			// pt, and 12.4 pt gives Round(7.4) = 7, which is 12 pt.
			if (font.SizePt > finalFontSize)
				sizeList.SelectedIndex = sizes.Length - 1;
			else if (font.SizePt < startFontSize)
				sizeList.SelectedIndex = 0;
			else
				sizeList.SelectedIndex = (Int32)Math.Round(font.SizePt - startFontSize);

			sampleText.Foreground = textBrush;
			sampleText.Background = backBrush;
			sampleText.Text = 1234567.89.ToString("N4") +
				"\n- Σ ∙ B S \u0394 \u2261";

			// Scrolling is deferred to background priority so the lists have their selection in
			// place before being scrolled to it.
			Dispatcher.BeginInvoke(DispatcherPriority.Background,
				new Action(() =>
				{
					familyList.ScrollIntoView(familyList.SelectedItem);
					sizeList.ScrollIntoView(sizeList.SelectedItem);
				}));
		}

		private void familyList_SelectionChanged(
			object sender, SelectionChangedEventArgs e)
		{
			var item = familyList.SelectedItem as FontFamilyListItem;

			if (item == null)
				typefaceList.ItemsSource = null;
			else
			{
				var typefaceItems = new List<TypefaceListItem>();

				Int32 index = 0;
				Int32 selectedIndex = 0;

				foreach (Typeface tf in item.Typefaces)
				{
					typefaceItems.Add(new TypefaceListItem(tf, item.IsSymbolFont));

					// A typeface that matches selectedTypeface in weight, style and stretch
					// becomes the selection; with no match, index 0 is used.
					if (selectedIndex == 0 &&
						selectedTypeface != null &&
						selectedTypeface.Weight == tf.Weight &&
						selectedTypeface.Style == tf.Style &&
						selectedTypeface.Stretch == tf.Stretch)
					{
						selectedIndex = index;
					}

					index++;
				}

				// The index refers to the order before sorting, so the item is remembered by
				// reference and found again after the sort. Math.Max turns -1, which occurs for an
				// empty list, into 0.
				TypefaceListItem selectedItem = typefaceItems.Count > 0 ? typefaceItems[selectedIndex] : null;
				typefaceItems.Sort();
				selectedIndex = Math.Max(0, typefaceItems.FindIndex(x => ReferenceEquals(x, selectedItem)));

				// Setting the source and the index raises typefaceList_SelectionChanged, which
				// stores the chosen typeface in selectedTypeface.
				typefaceList.ItemsSource = typefaceItems;
				typefaceList.SelectedIndex = selectedIndex;

				Dispatcher.BeginInvoke(DispatcherPriority.Background,
					new Action<Object>(
						typefaceList.ScrollIntoView), typefaceList.SelectedItem);
			}

			UpdateOkButton();
		}

		private void typefaceList_SelectionChanged(
			Object sender, SelectionChangedEventArgs e)
		{
			var item = typefaceList.SelectedItem as TypefaceListItem;

			if (item != null)
				selectedTypeface = item.Typeface;
			else
				selectedTypeface = null;

			UpdateOkButton();
		}

		private void sizeList_SelectionChanged(
			object sender, SelectionChangedEventArgs e)
		{
			UpdateOkButton();
		}

		private void UpdateOkButton()
		{
			buttonOk.IsEnabled =
				familyList.SelectedIndex != -1 &&
				selectedTypeface != null &&
				sizeList.SelectedIndex != -1;
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		/// <summary>
		/// Возвращает выбранный шрифт.
		/// </summary>
		/// <returns>Выбранный шрифт, или шрифт по умолчанию, если
		/// шрифт не был выбран.</returns>
		public Types.Font GetFont()
		{
			var sizeItem = sizeList.SelectedItem as FontSizeListItem;

			// The family comes from the selected typeface itself, so a family with no typeface
			// selected falls back to the default font.
			if (selectedTypeface == null || sizeItem == null)
				return Types.Font.Default;
			else
			{
				return new Types.Font(
					selectedTypeface.FontFamily,
					selectedTypeface.Weight,
					selectedTypeface.Style,
					selectedTypeface.Stretch,
					sizeItem.SizePt);
			}
		}
	}
}
