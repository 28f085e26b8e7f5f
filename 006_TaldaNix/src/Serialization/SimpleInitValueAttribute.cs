/*
 * Fixed initial value for a null field: CreateInstance ignores the field type and returns the
 * stored parameter.
 */
using System;

namespace TaldaNix.Serialization
{
    internal sealed class SimpleInitValueAttribute : InitValueAttribute
    {
        private readonly object parameter;

        public SimpleInitValueAttribute(object parameter) { this.parameter = parameter; }

        public override object CreateInstance(Type type)
        {
            return parameter;
        }
    }
}
