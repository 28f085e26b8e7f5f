/*
 * Draws one tape print as a WPF visual: a filled circle for a single deal, redrawn as a rounded
 * rectangle spanning a price range once more deals are merged in. The constructor and Setup pick
 * buy, sell or other brushes from the basis scheme by deal type, and the shape is rendered with
 * optional centred volume text. LoPrice equal to Int32.MaxValue means no merge has happened, and
 * Setup uses that to choose which shape to redraw after the basis changes. Width is set as a side
 * effect of drawing.
 */
using System;
using System.Windows.Media;

using TaldaNix.Data;

namespace TaldaNix.View.Graphics {
    internal sealed class TapePrint : DrawingVisual {
        private PrintBasis b;
        private Brush backBrush;
        private Brush textBrush;

        public readonly DateTime DateTime;
        public readonly DealType DealType;
        public long LastId { get; private set; }
        public int Price { get; private set; }
        public int LoPrice { get; private set; }
        public int Volume { get; private set; }
        public double Width { get; private set; }

        public TapePrint(PrintBasis b, Deal deal) {
            this.b = b;
            DateTime = deal.DateTime;
            DealType = deal.Type;
            LastId = deal.Id;
            Price = deal.Price;
            LoPrice = Int32.MaxValue;
            Volume = deal.Volume;

            switch (DealType) {
                case DealType.Buy:
                    backBrush = b.Scheme.BuyBackBrush;
                    textBrush = b.Scheme.BuyTextBrush;
                    break;
                case DealType.Sell:
                    backBrush = b.Scheme.SellBackBrush;
                    textBrush = b.Scheme.SellTextBrush;
                    break;
                default:
                    backBrush = b.Scheme.UnknownBackBrush;
                    textBrush = b.Scheme.UnknownTextBrush;
                    break;
            }

            DrawBall();
        }

        /// <summary>
        /// Lays out the scaled volume text and sets Width to the diagonal of the text box, its
        /// width plus both margins against the height whose square is SquaredHeight, so a circle of
        /// that diameter encloses the text; e.g. 30 wide and SquaredHeight 1600 give 50.
        /// PrintWidth3 is the lower bound.
        /// </summary>
        private GlyphRun CreateGlyphRunAndSetWidth(double textY) {
            ushort[] ciStorage;
            double[] advStorage;
            double totalWidth;

            b.Scheme.Font.InitGlyphs(
                Math.Round(Volume * b.VolumeMultiplier).ToString(),
                Double.MaxValue, out ciStorage, out advStorage, out totalWidth);
            // Полученое значение может быть дробным, например 71.999999999999986
            double diameter = Math.Round(Math.Sqrt(Math.Pow(
                    totalWidth + b.DoubleTextHMargin, 2) + b.SquaredHeight));
            if (diameter < b.Scheme.PrintWidth3) {
                Width = b.Scheme.PrintWidth3;
            } else {
                Width = diameter;
            }
            // Width is already set when no glyphs come back, and the caller then draws no text.
            if (ciStorage == null) {
                return null;
            } else {
                // The run starts at (Width - totalWidth) / 2, which centres it horizontally.
                return b.Scheme.Font.CreateGlyphRun(ciStorage, advStorage,
                    new System.Windows.Point((Width - totalWidth) / 2, textY));
            }
        }

        private void DrawBall() {
            GlyphRun glyphRun = null;

            // Предвычислены интервалы отсутствия цифр в текстовом представлении
            if (Volume < b.Settings.Volume2) {
                // The two lower volume bands get fixed widths and no text; text is laid out only
                // from Volume3 up.
                Width = b.Scheme.PrintWidth1;
            } else if (Volume < b.Settings.Volume3) {
                Width = b.Scheme.PrintWidth2;
            } else {
                glyphRun = CreateGlyphRunAndSetWidth(b.BallTextY);
            }

            using (DrawingContext g = RenderOpen()) {
                System.Windows.Point point = new System.Windows.Point(
                    Width / 2,
                    b.BallY);
                // The ellipse is centred at half the width with both radii equal to Width / 2, so
                // its diameter equals Width.
                g.DrawEllipse(backBrush, b.Scheme.BallPen,
                    point, point.X, point.X);
                if (glyphRun != null) {
                    g.PushGuidelineSet(b.BallGlSet);
                    g.DrawGlyphRun(textBrush, glyphRun);
                }
            }
        }

        private void DrawRect() {
            GlyphRun glyphRun = null;
            double textY = 0.0;
            // Height counts each price level inclusively: Price 102 and LoPrice 100 give three
            // quote heights.
            double height = b.QuoteHeight * (Price - LoPrice + 1);
            double textRectHeight;

            // Предвычислены интервалы отсутствия цифр в текстовом представлении
            if (Volume < b.Settings.Volume2) {
                Width = b.Scheme.PrintWidth1;
                textRectHeight = Width;
            } else if (Volume < b.Settings.Volume3) {
                Width = b.Scheme.PrintWidth2;
                textRectHeight = Width;
            } else {
                textY = (height + b.Scheme.Font.Height) / 2;
                glyphRun = CreateGlyphRunAndSetWidth(textY);
                textRectHeight = b.TextRectSingleHeight;
            }

            using (DrawingContext g = RenderOpen()) {
                // Одинаковый отступ сверху и снизу
                double halfDiff = Math.Ceiling((textRectHeight - b.QuoteHeight) / 2);
                // halfDiff grows the rectangle equally above and below to fit the text area; e.g.
                // textRectHeight 20 and QuoteHeight 14 give 3. The half pen offset keeps the
                // stroke inside Width.
                System.Windows.Rect rect = new System.Windows.Rect(
                    b.HalfRectPenThikness,
                    b.HalfRectPenThikness - halfDiff,
                    Width - b.RectPenThikness,
                    height + halfDiff * 2 - b.RectPenThikness
                    );
                g.DrawRoundedRectangle(backBrush, b.Scheme.RectPen,
                    rect, b.Scheme.RectRadius, b.Scheme.RectRadius);
                if (glyphRun != null) {
                    // A frozen guideline at textY snaps the text baseline to the pixel grid.
                    GuidelineSet glSet = new GuidelineSet(null, new double[] { textY });
                    glSet.Freeze();
                    g.PushGuidelineSet(glSet);
                    g.DrawGlyphRun(textBrush, glyphRun);
                }
            }
        }

        public void AddDeal(Deal deal) {
            Volume += deal.Volume;
            LastId = deal.Id;
            // A higher price makes the old Price the low end if none was set; otherwise a price
            // below LoPrice lowers it, which on the first merge is any price not above Price. So
            // after AddDeal the print draws as a rectangle, e.g. 100 then 100 gives LoPrice 100.
            if (Price < deal.Price) {
                if (LoPrice == Int32.MaxValue) {
                    LoPrice = Price;
                }
                Price = deal.Price;
            } else if (LoPrice > deal.Price) {
                LoPrice = deal.Price;
            }
            DrawRect();
        }

        public void Setup(PrintBasis b) {
            this.b = b;
            switch (DealType) {
                case DealType.Buy:
                    backBrush = b.Scheme.BuyBackBrush;
                    textBrush = b.Scheme.BuyTextBrush;
                    break;
                case DealType.Sell:
                    backBrush = b.Scheme.SellBackBrush;
                    textBrush = b.Scheme.SellTextBrush;
                    break;
                default:
                    backBrush = b.Scheme.UnknownBackBrush;
                    textBrush = b.Scheme.UnknownTextBrush;
                    break;
            }
            if (LoPrice == Int32.MaxValue) {
                DrawBall();
            } else {
                DrawRect();
            }
        }
    }
}
