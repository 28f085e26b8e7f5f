/*
 * Turns a SimpleNode into a TextBox for editing; any other value gives UnsetValue, so the binding
 * falls back to its defaults. ConvertBack always returns null.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using TaldaNix.Serialization;

namespace TaldaNix.Windows.SchemeEditor
{
    sealed class SimpleNodeConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            SimpleNode node = value as SimpleNode;
            return node != null ? BoundTextBox(node) :
                DependencyProperty.UnsetValue;
        }

        public object ConvertBack (object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
            { return null; }

        private static TextBox BoundTextBox (SimpleNode node)
        {
            TextBox box = new TextBox();
            // The two-way binding with a PropertyChanged trigger writes each edit straight into
            // the node's Value, so edits bypass ConvertBack.
            box.SetBinding(TextBox.TextProperty, new Binding("Value") {Source = node,
                Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged});
            return box;
        }
    }
}
