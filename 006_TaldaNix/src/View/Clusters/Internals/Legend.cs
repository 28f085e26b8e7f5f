/*
 * Draws the legend of one cluster as a WPF visual. A bottom strip shows the cluster's date and can
 * be tinted by the sign and size of its delta; a top strip lists the statistics turned on in the
 * settings. Setup redraws the fixed parts from a LegendBasis and stores the layout that Refresh
 * needs. Refresh redraws only the child visual that holds the statistics and updates the tint
 * brush. EnqueueRefresh merges repeated requests into one call on the fast refresher.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TaldaNix.Workspace.ClusterSet;

namespace TaldaNix.View.Clusters.Internals
{
    internal sealed class Legend : DrawingVisual
    {
        ClusterSetScheme scheme;
        ClusterSetSettings s;

        readonly ViewManager vmgr;
        readonly Cluster cluster;

        DrawingVisual topText;

        double topTextMaxWidth;

        GuidelineSet glSet;

        double textBaseY;

        Point textOrigin;

        Color buyBackColor;

        Color sellBackColor;

        SolidColorBrush deltaBrush;

        /// <summary>
        /// Sign of the delta that the tint brush is currently coloured for: -1 for sell, 1 for buy,
        /// 0 when not yet set.
        /// </summary>
        int lastDeltaSign;

        /// <summary>
        /// True while a Refresh is queued on the fast refresher; further requests are dropped until
        /// it runs.
        /// </summary>
        bool refreshEnqueued;

        public Legend(
            ViewManager vmgr,
            Cluster cluster,
            LegendBasis b,
            ClusterSetSettings s
            )
        {
            this.vmgr = vmgr;
            this.cluster = cluster;
            Setup(b, s);
        }

        public void Setup(LegendBasis b, ClusterSetSettings s)
        {
            scheme = b.Scheme;
            this.s = s;

            using (var dc = RenderOpen())
            {
                // A new tint brush may be created below, so the cached sign is reset; this makes
                // the next Refresh assign the brush its colour.
                deltaBrush = null;
                lastDeltaSign = 0;

                if (b.BottomTextMaxWidth > 0)
                {
                    var gr = scheme.LegendFont.CreateLeftGlyphRun(
                        cluster.DateTime.ToString(b.BottomTextFormat),
                        b.BottomTextOrigin,
                        b.BottomTextMaxWidth
                        );
                    // When no glyph run is produced for the date, nothing of the bottom strip is
                    // drawn and no tint brush is created.
                    if (gr != null)
                    {
                        dc.DrawRectangle(scheme.LegendBackBrush, b.BackPen, b.BottomBackRect);
                        if (s.Legend.BackOpacityDelta > 0)
                        {
                            buyBackColor = scheme.DeltaBuyBrush.Color;
                            sellBackColor = scheme.DeltaSellBrush.Color;
                            deltaBrush = new SolidColorBrush();
                            dc.DrawRectangle(deltaBrush, b.BackPen, b.BottomBackRect);
                        }

                        dc.PushGuidelineSet(b.BottomGlSet);
                        dc.DrawGlyphRun(scheme.LegendTextBrush, gr);
                        dc.Pop();
                    }
                }

                topTextMaxWidth = b.TopTextMaxWidth;
                if (topTextMaxWidth > 0)
                {
                    glSet = b.TopGlSet;
                    textOrigin = b.TopTextOrigin;
                    textBaseY = textOrigin.Y;

                    dc.DrawRectangle(scheme.LegendBackBrush, b.BackPen, b.TopBackRect);
                    if (b.TopInfoRuns != null)
                    {
                        dc.PushGuidelineSet(b.TopGlSet);
                        for (var i = 0; i < b.TopInfoRuns.Length; i++)
                            dc.DrawGlyphRun(scheme.LegendInfoBrush, b.TopInfoRuns[i]);
                    }

                    // The statistics live in a child visual, so Refresh can redraw them without
                    // reopening this visual's own drawing.
                    if (topText == null)
                    {
                        topText = new DrawingVisual();
                        Children.Add(topText);
                    }
                }
                else if (topText != null)
                {
                    // The child is removed when the top strip has no width; Refresh only touches
                    // topText while that width is positive.
                    Children.Clear();
                    topText = null;
                }

                if (s.ShowGrid) dc.DrawLine(scheme.GridPen, b.GridPoint1, b.GridPoint2);
            }

            // Skipped when a queued refresh will run anyway.
            if (!refreshEnqueued) Refresh();
        }

        public void EnqueueRefresh()
        {
            if (refreshEnqueued) return;
            refreshEnqueued = true;
            Refresher.Fast.Enqueue(Refresh);
        }

        /// <summary>
        /// Integer division formatted with the base format, returning 0 for a zero divisor. For
        /// example, bought 30 of volume 120 gives 3000 / 120 = 25. The fraction is dropped, so 31
        /// of 120 also gives 25.
        /// </summary>
        static string Div(int n, int d)
        {
            return d == 0 ? "0" : (n / d).ToString("N", Env.BaseFormat);
        }

        void Refresh()
        {
            refreshEnqueued = false;

            if (topTextMaxWidth > 0)
            {
                using (var dc = topText.RenderOpen())
                {
                    dc.PushGuidelineSet(glSet);
                    // Each refresh starts again at the top line, and PrintText moves the origin
                    // down one font height for each value printed.
                    textOrigin.Y = textBaseY;

                    if (s.Legend.Volume) PrintText(dc, cluster.Volume.ToString("N", Env.BaseFormat));
                    if (s.Legend.Ticks) PrintText(dc, cluster.Ticks.ToString("N", Env.BaseFormat));
                    if (s.Legend.Bought) PrintText(dc, cluster.Bought.ToString("N", Env.BaseFormat));
                    if (s.Legend.Sold) PrintText(dc, cluster.Sold.ToString("N", Env.BaseFormat));
                    if (s.Legend.BoughtPct) PrintText(dc, Div(cluster.Bought * 100, cluster.Volume));
                    if (s.Legend.SoldPct) PrintText(dc, Div(cluster.Sold * 100, cluster.Volume));
                    if (s.Legend.Delta) PrintText(dc, cluster.Delta.ToString("N", Env.BaseFormat));
                    if (s.Legend.DeltaPct) PrintText(dc, Div(cluster.Delta * 100, cluster.Volume));
                    if (s.Legend.AvgVolume) PrintText(dc, Div(cluster.Volume, cluster.Ticks));
                    if (s.Legend.Range) PrintText(dc, vmgr.Settings.Security.GetString(cluster.MaxPrice - cluster.MinPrice));
                    if (s.Legend.OIChange) PrintText(dc, cluster.OIChange.ToString("N", Env.BaseFormat));
                }
            }

            if (deltaBrush != null)
            {
                double a;
                // A zero delta takes the buy branch. The colour is reassigned only when the sign
                // changes. Opacity is |delta| / BackOpacityDelta, so a delta of -50 with
                // BackOpacityDelta 200 gives the sell colour at opacity 0.25.
                if (cluster.Delta < 0)
                {
                    if (lastDeltaSign != -1)
                    {
                        lastDeltaSign = -1;
                        deltaBrush.Color = sellBackColor;
                    }
                    a = -cluster.Delta;
                }
                else
                {
                    if (lastDeltaSign != 1)
                    {
                        lastDeltaSign = 1;
                        deltaBrush.Color = buyBackColor;
                    }
                    a = cluster.Delta;
                }
                deltaBrush.Opacity = a / s.Legend.BackOpacityDelta;
            }
        }

        void PrintText(DrawingContext dc, string text)
        {
            dc.DrawGlyphRun(scheme.LegendTextBrush, scheme.LegendFont.CreateRightGlyphRun(text, textOrigin, topTextMaxWidth));
            textOrigin.Y += scheme.LegendFont.FullHeight;
        }
    }
}
