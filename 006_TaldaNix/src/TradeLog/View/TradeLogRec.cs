/*
 * Represents one row of a trade log view, holding the opening side and the closing side of a trade
 * bundle. `SetOpen` and `SetClose` start each side, and `AddOpen` and `AddClose` accumulate
 * further fills into the same row. Every close quantity and result is also forwarded to the
 * bundle, so the bundle's totals grow alongside the rows. `SetIsTotal` marks the row that shows
 * the bundle's overall total, per-lot total and duration. Each displayed string stays null until
 * its side has been set, which leaves those cells blank.
 */
using System;
using System.ComponentModel;

namespace TaldaNix.TradeLog.View {
    internal sealed class TradeLogRec: INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        private TradeBundle b;

        private DateTime openTime;
        private int openQty;
        /// <summary>
        /// Accumulated price sum of the opening fills; the average open price is this sum divided
        /// by `openQty`, for example 200 + 330 over 2 + 3 lots gives 106.
        /// </summary>
        private int openSum;
        private DateTime closeTime;
        private int closeQty;
        private int closeSum;
        private double result;
        /// <summary>
        /// The flags `isOpen`, `isClose` and `isTotal` gate which string properties return values
        /// instead of null.
        /// </summary>
        private bool isOpen;
        private bool isClose;
        private bool isTotal;

        public int BundleId {
            get {
                return b.Id;
            }
        }

        public bool IsClose {
            get {
                return isClose;
            }
        }

        public TradeLogRec(TradeBundle b) {
            this.b = b;
        }

        /// <summary>
        /// Overwrites any earlier open totals instead of adding to them, then raises `OpenTime`
        /// along with quantity and price.
        /// </summary>
        public void SetOpen(DateTime dateTime, int qty, int psum) {
            openTime = dateTime;
            openQty = qty;
            openSum = psum;
            isOpen = true;
            if (PropertyChanged != null) {
                PropertyChanged(this, pceOpenTime);
            }
            NotifyOpenChanged();
        }

        /// <summary>
        /// Leaves the time and `isOpen` unchanged; if this is called before `SetOpen`, the sums
        /// still grow but stay hidden.
        /// </summary>
        public void AddOpen(int qty, int psum) {
            openQty += qty;
            openSum += psum;
            NotifyOpenChanged();
        }

        private void NotifyOpenChanged() {
            if (PropertyChanged != null) {
                PropertyChanged(this, pceOpenQty);
                PropertyChanged(this, pceOpenPrice);
            }
        }

        public void SetClose(DateTime dateTime, int qty, int psum, double result) {
            closeTime = dateTime;
            closeQty = qty;
            closeSum = psum;
            this.result = result;
            // Forwards the close to the bundle, so calling both `SetClose` and `AddClose` for one
            // fill would count it twice in the bundle totals.
            b.AddClose(qty, result);
            isClose = true;
            if (PropertyChanged != null) {
                PropertyChanged(this, pceCloseTime);
            }
            NotifyCloseChanged();
        }

        public void AddClose(int qty, int psum, double result) {
            closeQty += qty;
            closeSum += psum;
            this.result += result;
            b.AddClose(qty, result);
            NotifyCloseChanged();
        }

        private void NotifyCloseChanged() {
            if (PropertyChanged != null) {
                PropertyChanged(this, pceCloseQty);
                PropertyChanged(this, pceClosePrice);
                PropertyChanged(this, pceResult);
                PropertyChanged(this, pceResultPerLot);
            }
        }

        /// <summary>
        /// The duration is stored on the bundle, and the total values are read from the bundle, not
        /// from this row.
        /// </summary>
        public void SetIsTotal(TimeSpan duration) {
            b.Duration = duration;
            isTotal = true;
            if (PropertyChanged != null) {
                PropertyChanged(this, pceTotal);
                PropertyChanged(this, pceTotalPerLot);
                PropertyChanged(this, pceDuration);
            }
        }

        public string OpenTime {
            get {
                return isOpen
                       ? b.DataConverter.OpenTime(openTime)
                       : null;
            }
        }

        public string OpenQty {
            get {
                return isOpen
                       ? openQty.ToString("N", Env.BaseFormat)
                       : null;
            }
        }

        public string OpenPrice {
            get {
                // The zero-quantity check avoids dividing by zero, and null is returned instead.
                return isOpen && openQty != 0
                       ? b.DataConverter.ToString(b.Security, (double)openSum / openQty)
                       : null;
            }
        }

        public string CloseTime {
            get {
                return isClose
                       ? b.DataConverter.CloseTime(closeTime)
                       : null;
            }
        }

        public string CloseQty {
            get {
                return isClose
                       ? closeQty.ToString("N", Env.BaseFormat)
                       : null;
            }
        }

        public string ClosePrice {
            get {
                return isClose && closeQty != 0
                       ? b.DataConverter.ToString(b.Security, (double)closeSum / closeQty)
                       : null;
            }
        }

        public string Result {
            get {
                return isClose
                       ? b.DataConverter.ToString(b.Security, result)
                       : null;
            }
        }

        public string ResultPerLot {
            get {
                // Divides by the absolute closed quantity, so the result keeps its own sign; a
                // result of -30 over a closed quantity of -3 gives -10.
                return isClose && closeQty > 0
                       ? b.DataConverter.ToString(b.Security, result / closeQty)
                       : isClose && closeQty < 0
                       ? b.DataConverter.ToString(b.Security, result / -closeQty)
                       : null;
            }
        }

        public string Total {
            get {
                return isTotal
                       ? b.DataConverter.ToString(b.Security, b.Total)
                       : null;
            }
        }

        public string TotalPerLot {
            get {
                // Uses the bundle's quantity with the same sign handling as `ResultPerLot`; a
                // quantity of zero yields null.
                return isTotal && b.Quantity > 0
                       ? b.DataConverter.ToString(b.Security, b.Total / b.Quantity)
                       : isTotal && b.Quantity < 0
                       ? b.DataConverter.ToString(b.Security, b.Total / -b.Quantity)
                       : null;
            }
        }

        public string Duration {
            get {
                return isTotal
                       ? b.DataConverter.TimeSpanSoft(b.Duration)
                       : null;
            }
        }

        /// <summary>
        /// Shared argument instances are reused for every notification; each name must match its
        /// property exactly, or bindings will not refresh.
        /// </summary>
        private static readonly PropertyChangedEventArgs
            pceOpenTime = new PropertyChangedEventArgs("OpenTime"),
            pceOpenQty = new PropertyChangedEventArgs("OpenQty"),
            pceOpenPrice = new PropertyChangedEventArgs("OpenPrice"),
            pceCloseTime = new PropertyChangedEventArgs("CloseTime"),
            pceCloseQty = new PropertyChangedEventArgs("CloseQty"),
            pceClosePrice = new PropertyChangedEventArgs("ClosePrice"),
            pceResult = new PropertyChangedEventArgs("Result"),
            pceResultPerLot = new PropertyChangedEventArgs("ResultPerLot"),
            pceTotal = new PropertyChangedEventArgs("Total"),
            pceTotalPerLot = new PropertyChangedEventArgs("TotalPerLot"),
            pceDuration = new PropertyChangedEventArgs("Duration");
    }
}
