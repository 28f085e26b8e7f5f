/*
 * Wraps an action definition as a bindable item and builds its display text for a list view.
 * `Type` and `Parameters` are recomputed from the wrapped action on every read. The setter for
 * `Source` and the `SecurityUpdated` method only raise change notifications, so bound views
 * re-read the text. Prices are formatted through the stored security. For operation actions, the
 * name is looked up in the shared operation list, and that operation's `Name` changes are relayed
 * as a `Parameters` change. The static `TypeText` and `QtyText` helpers format any action without
 * needing an instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using TaldaNix.EnumItems;
using TaldaNix.Windows.Config.Internals;

namespace TaldaNix.ObjItems {
    internal sealed class ActionItem: INotifyPropertyChanged {
        private OwnAction action;
        private Security s;
        /// <summary>
        /// Kept as the passed reference and enumerated again on every `Parameters` read for an
        /// operation action, so operations added to a live collection later can still be matched.
        /// </summary>
        private IEnumerable<OperationItem> opList;

        public event PropertyChangedEventHandler PropertyChanged;

        public ActionItem(OwnAction source, Security s, IEnumerable<OperationItem> opList) {
            action = source;
            this.s = s;
            this.opList = opList;
        }

        public OwnAction Source {
            get {
                return action;
            }
            // Raises `Type` and `Parameters` rather than `Source`, because those two derived
            // strings are what views display.
            set {
                action = value;
                if (PropertyChanged != null) {
                    PropertyChanged(this, new PropertyChangedEventArgs("Type"));
                    PropertyChanged(this, new PropertyChangedEventArgs("Parameters"));
                }
            }
        }

        public Security Security {
            get {
                return s;
            }
            // Raises no notification; after replacing the security, callers must call
            // `SecurityUpdated` so the price text is rebuilt with it.
            set {
                s = value;
            }
        }

        /// <summary>
        /// Only `Parameters` depends on the security's formatting, so `Type` is not raised.
        /// </summary>
        public void SecurityUpdated() {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs("Parameters"));
            }
        }

        /// <summary>
        /// Actions with any stop type get a leading `*` before the type label, for example a stop
        /// buy shows as `*` followed by the buy text.
        /// </summary>
        public static string TypeText(OwnAction action) {
            if (action.StopType != StopType.None) {
                return '*' + EnumItem.GetText(action.Type);
            }
            return EnumItem.GetText(action.Type);
        }

        /// <summary>
        /// Returns null for action types not listed, and for quantity kinds a type does not handle;
        /// a `WorkSize` action with `QtyType.Position` yields null.
        /// </summary>
        public static string QtyText(OwnAction action) {
            switch (action.Type) {
            case ActionType.Buy:
            case ActionType.Sell:
            case ActionType.Upsize:
            case ActionType.Close:
                switch (action.QtyType) {
                case QtyType.Absolute:
                    return action.Quantity.ToString("N", Env.BaseFormat);
                case QtyType.WorkSize:
                    return "Р. " + action.Quantity.ToString("N", Env.BaseFormat) + '%';
                case QtyType.Position:
                    return "П. " + action.Quantity.ToString("N", Env.BaseFormat) + '%';
                }
                break;
            case ActionType.Pause:
                return action.Quantity.ToString("N", Env.BaseFormat) + " мс";
            case ActionType.WorkSize:
                switch (action.QtyType) {
                case QtyType.Absolute:
                    return "= " + action.Quantity.ToString("N", Env.BaseFormat);
                case QtyType.WorkSize:
                    // A plus is added only for zero or positive values, so 5 shows as `+5` with
                    // the base format; for negative values the minus comes from `ToString`.
                    return (action.Quantity >= 0 ? "+" : "")
                        + action.Quantity.ToString("N", Env.BaseFormat);
                }
                break;
            }
            return null;
        }

        public string Type {
            get {
                return TypeText(action);
            }
        }

        public string Parameters {
            get {
                switch (action.Type) {
                case ActionType.Buy:
                case ActionType.Sell:
                case ActionType.Upsize:
                case ActionType.Close:
                    return actionValueQtyStopParameters();
                case ActionType.Pause:
                    return action.Quantity.ToString("N", Env.BaseFormat) + " мс";
                case ActionType.Wait:
                    return waitParameters();
                case ActionType.Kill:
                case ActionType.Cancel:
                    return cancelParameters();
                case ActionType.WorkSize:
                    return workSizeParameters();
                // `Value` holds the id of the referenced operation; the first operation with that
                // id supplies the name.
                case ActionType.Operation:
                    int opId = action.Value;
                    foreach (OperationItem op in opList) {
                        if (op.Id == opId) {
                            // Removing before adding keeps a single handler on the operation,
                            // however many times this getter runs.
                            op.PropertyChanged -= OperationPropertyChanged;
                            op.PropertyChanged += OperationPropertyChanged;
                            return op.Name;
                        }
                    }
                    // Shown when no operation in the list has the referenced id.
                    return "{?}";
                }
                return null;
            }
        }

        /// <summary>
        /// Builds up to three comma-separated parts: the price, the quantity, and the stop settings
        /// when the action has a stop.
        /// </summary>
        private string actionValueQtyStopParameters() {
            var r = new StringBuilder(128);
            switch (action.Quote) {
            case BaseQuote.None:
            case BaseQuote.Absolute:
                r.Append(s.GetString(action.Value));
                break;
            // Any other quote means the price is an offset from that quote in points; a plus is
            // inserted only for zero or positive offsets.
            default:
                r.Append(EnumItem.GetText(action.Quote, 1));
                r.Append(action.Value >= 0 ? " +" : " ");
                r.Append(s.GetString(action.Value));
                r.Append(" пт");
                break;
            }
            switch (action.QtyType) {
            case QtyType.Absolute:
                r.Append(", кол-во ");
                r.Append(action.Quantity.ToString("N", Env.BaseFormat));
                break;
            case QtyType.WorkSize:
                r.Append(", Р. ");
                r.Append(action.Quantity.ToString("N", Env.BaseFormat));
                r.Append('%');
                break;
            case QtyType.Position:
                r.Append(", П. ");
                r.Append(action.Quantity.ToString("N", Env.BaseFormat));
                r.Append('%');
                break;
            }
            if (action.StopType != StopType.None) {
                r.Append(", *");
                r.Append(s.GetString(action.Slippage));
                // The trailing start and offset are appended only when `TrailStart` is positive,
                // giving `*slippage/start/offset`.
                if (action.TrailStart > 0) {
                    r.Append('/');
                    r.Append(s.GetString(action.TrailStart));
                    r.Append('/');
                    r.Append(s.GetString(action.TrailOffset));
                }
            }
            return r.ToString();
        }

        private string waitParameters() {
            switch (action.Quote) {
            case BaseQuote.Similar:
                return "Сделок по исполненным заявкам";
            case BaseQuote.Position:
                // The sign of `Value` chooses the profit or loss wording; the loss case negates
                // it, so the amount always prints as positive.
                return action.Value >= 0
                    ? "Прибыли не менее " + s.GetString(action.Value) + " пт."
                    : "Убытка не менее " + s.GetString(-action.Value) + " пт.";
            default:
                // A `Value` of 0 means the action waits for every action; any other value is a
                // specific action id.
                return action.Value == 0
                    ? "Завершения всех действий"
                    : "Завершения действий с ID = " + action.Value;
            }
        }

        private string cancelParameters() {
            if (action.Quote == BaseQuote.Stated) {
                return "Заявок по указанной мышью цене";
            }
            // As with waiting, a `Value` of 0 targets all earlier actions and any other value
            // names one id.
            return action.Value == 0
                ? "Всех предыдущих действий"
                : "Предыдущих действий с ID = " + action.Value;
        }

        private string workSizeParameters() {
            switch (action.QtyType) {
            case QtyType.Absolute:
                return "Задать равным " + action.Quantity.ToString("N", Env.BaseFormat);
            case QtyType.WorkSize:
                return action.Quantity >= 0
                    ? "Увеличить на " + action.Quantity.ToString("N", Env.BaseFormat)
                    : "Уменьшить на " + (-action.Quantity).ToString("N", Env.BaseFormat);
            }
            // Reached for `QtyType.Position` or any other unhandled quantity kind.
            return null;
        }

        private void OperationPropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Only operation renames affect this item's text, so other property changes are
            // ignored.
            if (e.PropertyName == "Name" && PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs("Parameters"));
            }
        }
    }
}
