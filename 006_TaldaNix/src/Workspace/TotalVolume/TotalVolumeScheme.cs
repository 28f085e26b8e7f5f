/*
 * Holds the font, background brush, border pen and the ask and bid meter and text brushes of a
 * total volume display. Each value is described by the attributes on its field.
 */
using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Shared;
using TaldaNix.Types;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.TotalVolume {
    [FinishInit]
    internal struct TotalVolumeScheme {
        [ObjectInitValue(700, 6)] public Font Font;

        [BrushNode, BrushInitValue("#B4F0F0F0")]
        public SolidColorBrush BackBrush;

        [PenNode, PenInitValue("Silver", 1d)] public Pen BorderPen;
        [BrushNode, BrushInitValue("LightPink")] public SolidColorBrush AskMeterBrush;
        [BrushNode, BrushInitValue("LightGreen")] public SolidColorBrush BidMeterBrush;
        [BrushNode, BrushInitValue("Black")] public SolidColorBrush AskTextBrush;
        [BrushNode, BrushInitValue("Black")] public SolidColorBrush BidTextBrush;
        
        /// <summary>
        /// A struct constructor must assign every field, so all are set to null here. Their
        /// described values exist only in the attributes.
        /// </summary>
        public TotalVolumeScheme(object initialize) {
            Font = null;
            BackBrush = null;
            BorderPen = null;
            AskMeterBrush = null;
            BidMeterBrush = null;
            AskTextBrush = null;
            BidTextBrush = null;
        }
    }
}
