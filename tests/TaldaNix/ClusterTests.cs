/*
 * Checks that a CellTextItem built from a CellText keeps a separate ratio for each mark, drops a
 * mark the new type cannot show while reporting only MarkText, and writes the chosen mark and its
 * ratio back through GetData.
 */
using System.Collections.Generic;
using TaldaNix.View.Clusters;
using TaldaNix.Windows.Config.Clusters;
using Xunit;

namespace Tests.TaldaNix
{
    public class ClusterTests
    {
        [Fact]
        public void CellTextItemDropsAMarkTheNewTypeCannotShow()
        {
            var item = new CellTextItem(new CellText {
                Type = CellTextType.Sold, Mark = CellTextMark.BoughtAbove, MarkRatio = 2 });
            Assert.Equal(2, item.BoughtMarkRatio);
            // SoldMarkRatio is expected to be 1.5 and not the loaded 2, because the data sets the
            // ratio of the bought mark only.
            Assert.Equal(1.5, item.SoldMarkRatio);
            var changed = new List<string>();
            item.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            // Volume takes marks, but "above bought" only on Sold.
            item.Type = CellTextType.Volume;
            Assert.True(item.IsMarkNone);
            // Clearing the mark on a type change raises PropertyChanged for MarkText alone.
            Assert.Equal(new[] { "MarkText" }, changed);
            item.IsMarkMaximum = true;
            item.Type = CellTextType.Ticks;
            // Ticks can show the maximum mark, so the mark set under Volume is kept.
            Assert.True(item.IsMarkMaximum);
            // Delta takes no mark at all.
            item.Type = CellTextType.Delta;
            Assert.True(item.IsMarkNone);
            Assert.Equal("--", item.MarkText);

            item.Type = CellTextType.Bought;
            item.IsMarkSold = true;
            item.SoldMarkRatio = 3;
            CellText data = item.GetData();
            // The sold mark comes out as CellTextMark.SoldUnder, and SoldMarkRatio is stored as
            // MarkRatio.
            Assert.Equal(CellTextMark.SoldUnder, data.Mark);
            Assert.Equal(3, data.MarkRatio);
            item.IsMarkMaximum = true;
            // With the maximum mark chosen, GetData gives ratio 1 even though SoldMarkRatio is
            // still 3.
            Assert.Equal(1, item.GetData().MarkRatio);
        }
    }
}
