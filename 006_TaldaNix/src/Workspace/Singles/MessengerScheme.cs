/*
 * Groups a messenger display's brushes, pens, font and numeric settings into one struct. The
 * brush, pen and font fields carry attributes naming colors and numbers, while the plain numeric
 * fields get their values in the constructor.
 */
using System.Windows.Media;
using TaldaNix.Serialization;
using TaldaNix.Types;
using TaldaNix.Types.Serialization;

namespace TaldaNix.Workspace.Singles {
    [FinishInit]
    internal struct MessengerScheme {
        [BrushNode, BrushInitValue("Black")] public SolidColorBrush BodyBrush;
        [PenNode, PenInitValue("Transparent", 0d)] public Pen BodyPen;
        [BrushNode, BrushInitValue("Black")] public SolidColorBrush LockBrush;
        [PenNode, PenInitValue("Orange", 4d)] public Pen LockPen;
        [BrushNode, BrushInitValue("White")] public SolidColorBrush HeaderBrush;
        [BrushNode, BrushInitValue("Red")] public SolidColorBrush ErrorBrush;
        [BrushNode, BrushInitValue("Orange")] public SolidColorBrush WarningBrush;
        [BrushNode, BrushInitValue("Gainsboro")] public SolidColorBrush InfoBrush;
        [ObjectInitValue(400, 12)] public Font Font;
        public double TextMargin;
        public int FadeTick;
        public double FadeStep;
        public int ShowTime;
        public int MaxCount;
        
        /// <summary>
        /// C# requires a struct constructor to assign every field, so the attributed reference
        /// fields are set to null here and only the numeric fields get values.
        /// </summary>
        public MessengerScheme(object initialize) {
            BodyBrush = null;
            BodyPen = null;
            LockBrush = null;
            LockPen = null;
            HeaderBrush = null;
            ErrorBrush = null;
            WarningBrush = null;
            InfoBrush = null;
            Font = null;
            TextMargin = 10;
            FadeTick = 50;
            FadeStep = 0.1;
            ShowTime = 7500;
            MaxCount = 30;
        }
    }
}
