/*
 * Holds the brushes and pens used to highlight the level under the mouse and fixed levels. The
 * attributes mark each field as a serialized node and give its initial colour, with a transparent
 * zero-width pen for both outlines.
 */
using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.Singles
{
    [FinishInit]
    internal struct HighlighterScheme
    {
        [BrushNode] [BrushInitValue("DimGray")] public SolidColorBrush
            MouseLevelBrush;
        [PenNode] [PenInitValue("Transparent", 0)] public Pen MouseLevelPen;
        [BrushNode] [BrushInitValue("#FF909090")] public SolidColorBrush
            FixedLevelBrush;
        [PenNode] [PenInitValue("Transparent", 0)] public Pen FixedLevelPen;

        /// <summary>
        /// A struct constructor must assign every field, so all four are nulled here; the parameter
        /// is not used.
        /// </summary>
        public HighlighterScheme(object initialize)
        {
            MouseLevelBrush = null;
            MouseLevelPen = null;
            FixedLevelBrush = null;
            FixedLevelPen = null;
        }
    }
}
