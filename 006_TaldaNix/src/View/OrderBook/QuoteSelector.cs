/*
 * Draws a highlight rectangle over the order-book row under the mouse, as a visual that is moved
 * vertically instead of redrawn. Initialize builds the rectangle from the quote basis and the row
 * height. Show paints it and suspends view centering on first activation, and Hide clears it and
 * restores centering. The constructor subscribes UpdateOffset to vertical scrolling, so while
 * active the cursor follows the price under the mouse. Setup swaps in a new basis and repaints at
 * the current mouse price if the cursor is shown.
 */
using System.Windows;
using System.Windows.Media;

namespace TaldaNix.View.OrderBook
{
    /// <summary>
    /// Рисует курсор-выделитель на основе визуального объекта.
    /// </summary>
    sealed class QuoteSelector : DrawingVisual
    {
        ViewManager vmgr;
        QuoteBasis b;
        Rect rect;
        bool isActive = false;

        /// <summary>
        /// Цена заявки под курсором.
        /// </summary>
        public int Price { get; private set; }

        /// <param name="vmgr">Менеджер отображения стакана.</param>
        /// <param name="b">Базис заявки.</param>
        public QuoteSelector(ViewManager vmgr, QuoteBasis b)
        {
            this.vmgr = vmgr;
            Initialize(b);
            vmgr.VerticalScrolling += UpdateOffset;
        }

        void Initialize(QuoteBasis b)
        {
            this.b = b;

            // The pen stroke is centred on the rectangle edge, so the rectangle is inset by half
            // the pen thickness on each side; with thickness 2 and row width 100, left is 1 and
            // width 98, and the stroke covers 0..100.
            double left = b.Scheme.SelectorPen.Thickness / 2;
            double top = left;
            double width = b.BackRect.Width - b.Scheme.SelectorPen.Thickness;
            double height = vmgr.QuoteHeight - b.Scheme.SelectorPen.Thickness;

            // A pen thicker than the row gives a negative width, so the inset is dropped and the
            // full row width is used instead.
            if (width < 0)
            {
                left = 0;
                width = b.BackRect.Width;
            }

            if (height < 0)
            {
                top = 0;
                height = vmgr.QuoteHeight;
            }

            rect = new Rect(left, top, width, height);
        }

        /// <summary>
        /// Отображает курсор.
        /// </summary>
        public void Show()
        {
            using (DrawingContext dc = RenderOpen())
                dc.DrawRectangle(b.Scheme.SelectorBrush, b.Scheme.SelectorPen, rect);

            // Centering is suspended only on the hidden-to-shown transition, so repeated Show
            // calls stay paired with the single RestoreCentering in Hide.
            if (!isActive)
            {
                vmgr.SuspendCentering();
                isActive = true;
            }
        }
        /// <summary>
        /// Скрывает курсор.
        /// </summary>
        public void Hide()
        {
            if (isActive)
            {
                // Opening and closing an empty render context clears the drawn rectangle.
                using (RenderOpen()) { }
                vmgr.RestoreCentering();
                Price = 0;
                isActive = false;
            }
        }

        /// <summary>
        /// Обновляет смещение курсора.
        /// </summary>
        public void UpdateOffset()
        {
            if (isActive)
            {
                Price = vmgr.MousePrice();
                // The rectangle stays in row-local coordinates; only the visual's Offset moves it
                // to the row of the current price.
                Offset = new Vector(0, vmgr.PriceY(Price));
            }
        }

        /// <summary>
        /// Устанавливает новые параметры рисования и заново отображает курсор,
        /// если он был активен.
        /// </summary>
        /// <param name="b">Базис заявки.</param>
        public void Setup(QuoteBasis b)
        {
            Initialize(b);
            if (isActive)
            {
                // Show does not reposition, so the price and offset are refreshed first.
                Price = vmgr.MousePrice();
                Offset = new Vector(0, vmgr.PriceY(Price));
                Show();
            }
        }
    }
}
