using System;
using System.Windows;
using System.Windows.Controls;

namespace TaldaNix.Windows.Controls
{
    /// <summary>
    /// Содержит информацию о событии изменения значения элемента управления ввода
    /// и увеличения/уменьшения числового значения.
    /// </summary>
    public sealed class ValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Старое значение.
        /// </summary>
        public readonly double OldValue;
        /// <summary>
        /// Новое значение.
        /// </summary>
        public readonly double NewValue;

        /// <summary>
        /// Carries both the previous and the new value, so handlers can tell the direction and size
        /// of a change.
        /// </summary>
        public ValueChangedEventArgs(double oldValue, double newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
