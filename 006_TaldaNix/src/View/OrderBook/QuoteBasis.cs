/*
 * Precomputes the fixed geometry for drawing one order-book quote row: a volume column and a price
 * column separated by the separator pen. The constructor reads the order-book settings and scheme
 * from the ViewManager once and derives from them the background rect, the text origins and
 * widths, the fill rects and a frozen guideline set. When spread prices are hidden, it also
 * prepares centered spread glyph runs in both fonts.
 */
using System.Windows;
using System.Windows.Media;

using TaldaNix.Windows;

namespace TaldaNix.View.OrderBook
{
/// <summary>
/// Immutable basis of quotes rendering.
/// </summary>
internal sealed class QuoteBasis
{
    // References:
    public readonly Workspace.OrderBook.OrderBookScheme Scheme;
    public readonly Workspace.OrderBook.OrderBookSettings Settings;

    // Back rect:
    public readonly Rect BackRect;

    // Text:
    public readonly Point VolumeOrigin;
    public readonly double VolumeTextWidth;
    public readonly Point PriceOrigin;
    public readonly double PriceTextWidth;

    // Fill rects:
    public readonly Rect VolumeFillRect;
    public readonly Rect PriceFillRect;

    // Guideline set:
    public readonly GuidelineSet GlSet;

    // Spread price run if spread prices are not shown:
    public readonly GlyphRun GrNormalSpread;
    public readonly GlyphRun GrBoldSpread;


    public QuoteBasis(ViewManager vmgr)
    {
        Settings = vmgr.Settings.OrderBook;
        Scheme = vmgr.Scheme.OrderBook;

        double hMargin = vmgr.Scheme.TextHMargin;

        // The row spans volume column, separator and price column; with VolumeWidth 60, separator
        // thickness 1 and PriceWidth 50 the width is 111.
        BackRect = new Rect(0, 0,
                            (Settings.VolumeWidth +
                             Scheme.SeparatorPen.Thickness + Settings.PriceWidth),
                            vmgr.QuoteHeight);

        // Y is (QuoteHeight + font height) / 2; with QuoteHeight 18 and Font1.Height 12 it is 15,
        // and the price text reuses the same Y.
        VolumeOrigin = new Point(hMargin, (vmgr.QuoteHeight + Scheme.Font1.Height) / 2);
        VolumeTextWidth = Settings.VolumeWidth - (hMargin * 2);
        PriceOrigin = new Point((Settings.VolumeWidth +
                                 Scheme.SeparatorPen.Thickness + hMargin),
                                VolumeOrigin.Y);
        PriceTextWidth = Settings.PriceWidth - (hMargin * 2);

        // Fills are inset vertically by FillMargin on both sides, so with QuoteHeight 18 and
        // FillMargin 2 they run from Y 2 with height 14.
        double fillY = Scheme.FillMargin, fillH = vmgr.QuoteHeight - Scheme.FillMargin * 2;
        // Only Y and height are fixed here; the width starts at zero.
        VolumeFillRect = new Rect(0, fillY, 0, fillH);
        PriceFillRect = new Rect(Settings.VolumeWidth + Scheme.SeparatorPen.Thickness,
                                 VolumeFillRect.Y, Settings.PriceWidth, VolumeFillRect.Height);

        // One guideline at the text Y; freezing makes the set read-only, so this single instance
        // can be reused for every row.
        GlSet = new GuidelineSet();
        GlSet.GuidelinesY.Add(VolumeOrigin.Y);
        GlSet.Freeze();

        // When SpreadPrices is true both spread runs stay null.
        if (!Settings.SpreadPrices) {
            GrNormalSpread = Scheme.Font1.CreateCenterGlyphRun(Scheme.SpreadString,
                                                               PriceOrigin, PriceTextWidth);

            GrBoldSpread = Scheme.Font2.CreateCenterGlyphRun(Scheme.SpreadString,
                                                             PriceOrigin, PriceTextWidth);
            }
        }

    } // sealed class

} // namespace
