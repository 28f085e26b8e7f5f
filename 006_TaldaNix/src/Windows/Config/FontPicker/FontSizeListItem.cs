using System.Windows;
using System.Windows.Controls;

namespace TaldaNix.Windows.Config.FontPicker
{
    /// <summary>
    /// Элемент типа размера шрифта.
    /// </summary>
    sealed class FontSizeListItem : TextBlock
    {
        /// <summary>
        /// Размер в типографских пунктах (point, pt, 1/72 дюйма).
        /// </summary>
        public double SizePt { get; private set; }
        /// <summary>
        /// Размер в пикселях для экрана.
        /// </summary>
        public double SizePx { get; private set; }

        /// <param name="sizePt">Размер в точках.</param>
        public FontSizeListItem(double sizePt)
        {
            SizePt = sizePt;
            // 96 screen pixels per inch against 72 points per inch; for example, 12 pt gives 16
            // px.
            SizePx = sizePt * 96.0 / 72.0;
            Text = sizePt.ToString();
        }

        public override string ToString()
        {
            return SizePt.ToString();
        }
    }
}
