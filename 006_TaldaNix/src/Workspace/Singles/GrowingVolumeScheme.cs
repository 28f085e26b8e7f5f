using System.Windows.Media;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.Singles {
    [TaldaNix.Serialization.FinishInit]
    internal struct GrowingVolumeScheme {
        // Кисть нарастающего объема в аске
        [BrushNode]
        [BrushInitValue("#5FFFB6C1")]
        public SolidColorBrush AskBrush;
        // Кисть границы нарастающего объема в аске
        [PenNode]
        [PenInitValue("#9FDCDCDC", 2.0)]
        public Pen AskPen;
        // Кисть нарастающего объема в биде
        [BrushNode]
        [BrushInitValue("#5F90EE90")]
        public SolidColorBrush BidBrush;
        // Кисть границы нарастающего объема в биде
        [PenNode]
        [PenInitValue("#9FDCDCDC", 2.0)]
        public Pen BidPen;

        /// <summary>
        /// The argument is ignored. All four fields start null, and their colours appear only in
        /// the attributes above, written as #AARRGGBB.
        /// </summary>
        public GrowingVolumeScheme(object initialize) {
            AskBrush = null;
            AskPen = null;
            BidBrush = null;
            BidPen = null;
        }
    }
}
