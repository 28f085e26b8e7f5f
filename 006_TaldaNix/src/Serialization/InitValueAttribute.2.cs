using System;

namespace TaldaNix.Serialization
{
    /// <summary>
    /// Supplies a fixed initial value; the same object is returned every time, whatever the
    /// requested type.
    /// </summary>
    internal sealed class SimpleInitValueAttribute : InitValueAttribute
    {
        private readonly object parameter;

        public SimpleInitValueAttribute(object parameter) { this.parameter = parameter; }

        public override object CreateInstance(Type type)
        {
            return parameter;
        }
    }

    internal sealed class ObjectInitValueAttribute : InitValueAttribute
    {
        private readonly object[] parameters;

        /// <summary>
        /// The arguments are matched to a constructor of the requested type when each instance is
        /// created.
        /// </summary>
        public ObjectInitValueAttribute(params object[] parameters) { this.parameters = parameters; }

        public override object CreateInstance(Type type)
        {
            return Activator.CreateInstance(type, parameters);
        }
    }
}
