/*
 * Drawing settings for the guide graph. The constructor ignores its argument and fills the numeric
 * defaults, while Pen stays null here and gets its default (Black, 1.5) through the attributes.
 */
using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.GuideGraph
{
    [FinishInit]
    struct GuideGraphScheme
    {
        [PenNode, PenInitValue ("Black", 1.5)]
         public Pen Pen;
        public double HeadRadius, RightOffset, CenteringStart, CenteringMin,
            CenteringDiv, CenteringShift;

        public GuideGraphScheme (object initialize)
        {
            Pen = null;
            HeadRadius = 1.6;
            RightOffset = 14.0;
            CenteringStart = 0.05;
            CenteringMin = 2.0;
            CenteringDiv = 15.0;
            CenteringShift = 0.25;
        }
    }
}
