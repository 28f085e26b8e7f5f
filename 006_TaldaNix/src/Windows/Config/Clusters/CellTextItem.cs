/*
 * Wraps a CellText record for editing in a configuration view, exposing its type, minimum value,
 * alignment and mark as properties with change notification. The record's single mark ratio is
 * split into two editable ratios, one for the bought-above mark and one for the sold-under mark.
 * The constructor seeds them from the record, and only GetData writes them back. Changing the type
 * clears the mark when the new type no longer allows it, and raises a change notice for MarkText.
 */
using System;
using System.ComponentModel;
using TaldaNix.View.Clusters;

namespace TaldaNix.Windows.Config.Clusters {
    internal sealed class CellTextItem : INotifyPropertyChanged {

        private CellText data;

        public event PropertyChangedEventHandler PropertyChanged;

        public CellTextItem(CellText source) {
            data = source;
            // The stored MarkRatio belongs only to the active mark, and the other ratio starts at
            // 1.5. For example, a SoldUnder record with ratio 2.0 gives SoldMarkRatio 2.0 and
            // BoughtMarkRatio 1.5.
            switch (data.Mark) {
                case CellTextMark.BoughtAbove:
                    this.BoughtMarkRatio = data.MarkRatio;
                    this.SoldMarkRatio = 1.5;
                    break;
                case CellTextMark.SoldUnder:
                    this.BoughtMarkRatio = 1.5;
                    this.SoldMarkRatio = data.MarkRatio;
                    break;
                default:
                    this.BoughtMarkRatio = 1.5;
                    this.SoldMarkRatio = 1.5;
                    break;
            }
        }

        /// <summary>
        /// Clears the mark and notifies listeners that MarkText changed. The event is raised only
        /// when there are subscribers, and it names only MarkText, not the IsMark properties.
        /// </summary>
        private void ResetMarkType() {
            data.Mark = CellTextMark.None;
            if (PropertyChanged != null) {
                PropertyChanged(this,
                    new PropertyChangedEventArgs("MarkText"));
            }
        }

        public CellTextType Type {
            get {
                return data.Type;
            }
            set {
                // Support is captured before the assignment so that a move between the supported
                // group and any other type is detected. For example, going from Volume to a type
                // not listed in MarkAnySupport clears any mark.
                bool markAny = this.MarkAnySupport;
                data.Type = value;
                if (markAny != this.MarkAnySupport) ResetMarkType();
                else switch (data.Mark) {
                    case CellTextMark.BoughtAbove:
                        if (value != CellTextType.Sold) ResetMarkType();
                        break;
                    case CellTextMark.SoldUnder:
                        if (value != CellTextType.Bought) ResetMarkType();
                        break;
                }
            }
        }

        public int MinValue {
            get {
                return data.MinValue;
            }
            set {
                data.MinValue = value;
            }
        }

        public CellTextAlign Align {
            get {
                return data.Align;
            }
            set {
                data.Align = value;
            }
        }

        public string MarkText {
            get {
                if (this.MarkAnySupport) {
                    switch (data.Mark) {
                        case CellTextMark.None:
                            return "нет";
                        case CellTextMark.Maximum:
                            return "максимум";
                        case CellTextMark.BoughtAbove:
                            // The ratio is formatted with two decimal places.
                            return "≥ " + this.BoughtMarkRatio.ToString("F2") + " * купл. ↑";
                        case CellTextMark.SoldUnder:
                            return "≥ " + this.SoldMarkRatio.ToString("F2") + " * прод. ↓";
                        default:
                            return data.Mark.ToString();
                    }
                }
                else {
                    // Types outside the supported group show a placeholder whatever mark is
                    // stored.
                    return "--";
                }
            }
        }

        /// <summary>
        /// True only for the six volume and tick types listed, which are the only types that accept
        /// any mark.
        /// </summary>
        public bool MarkAnySupport {
            get {
                switch (data.Type) {
                    case CellTextType.Volume:
                    case CellTextType.Bought:
                    case CellTextType.Sold:
                    case CellTextType.Ticks:
                    case CellTextType.BuyTicks:
                    case CellTextType.SellTicks:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// The BoughtAbove mark is offered only for Sold cells, matching the check in the Type
        /// setter.
        /// </summary>
        public bool MarkBoughtSupport {
            get {
                return (data.Type == CellTextType.Sold);
            }
        }

        public bool MarkSoldSupport {
            get {
                return (data.Type == CellTextType.Bought);
            }
        }

        public bool IsMarkNone {
            get {
                return (data.Mark == CellTextMark.None);
            }
            set {
                // Assigning false leaves the mark unchanged, so only a true assignment selects a
                // mark.
                if (value) data.Mark = CellTextMark.None;
            }
        }

        public bool IsMarkMaximum {
            get {
                return (data.Mark == CellTextMark.Maximum);
            }
            set {
                if (value) data.Mark = CellTextMark.Maximum;
            }
        }

        public bool IsMarkBought {
            get {
                return (data.Mark == CellTextMark.BoughtAbove);
            }
            set {
                if (value) data.Mark = CellTextMark.BoughtAbove;
            }
        }

        public bool IsMarkSold {
            get {
                return (data.Mark == CellTextMark.SoldUnder);
            }
            set {
                if (value) data.Mark = CellTextMark.SoldUnder;
            }
        }

        /// <summary>
        /// Edited independently of the current mark, and kept here until GetData copies it into the
        /// record.
        /// </summary>
        public double BoughtMarkRatio { get; set; }

        public double SoldMarkRatio { get; set; }

        /// <summary>
        /// Writes the ratio for the active mark into the wrapped record before cloning it, and uses
        /// 1.0 for marks without a ratio. For example, BoughtAbove with BoughtMarkRatio 2.25 stores
        /// 2.25, while Maximum stores 1.0.
        /// </summary>
        public CellText GetData() {
            switch (data.Mark) {
                case CellTextMark.BoughtAbove:
                    data.MarkRatio = this.BoughtMarkRatio;
                    break;
                case CellTextMark.SoldUnder:
                    data.MarkRatio = this.SoldMarkRatio;
                    break;
                default:
                    data.MarkRatio = 1.0;
                    break;
            }
            return data.Clone();
        }

    }

}
