/*
 * Holds the settings for a vertical splitter. The attributes give each pen a colour name and
 * width, and the constructor sets the drag sensitivity to 3.
 */
using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.Singles
{
    [FinishInit]
    struct VSplitterScheme
    {
        [PenNode, PenInitValue("Black", 1)] public Pen Pen1;
        [PenNode, PenInitValue("Silver", 1)] public Pen Pen2;
        [PenNode, PenInitValue("Gray", 2)] public Pen DragLinePen;
        public double Sensitivity;

        public VSplitterScheme(object initialize) {
            Pen1 = null;
            Pen2 = null;
            DragLinePen = null;
            Sensitivity = 3;
        }
    }
}
