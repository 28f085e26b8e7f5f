/*
 * An attribute whose CreateInstance builds a new object of the requested type through the
 * constructor that matches the attribute's arguments.
 */
using System;

namespace TaldaNix.Serialization
{
    internal sealed class ObjectInitValueAttribute : InitValueAttribute
    {
        private readonly object[] parameters;

        public ObjectInitValueAttribute(params object[] parameters) { this.parameters = parameters; }

        public override object CreateInstance(Type type)
        {
            return Activator.CreateInstance(type, parameters);
        }
    }
}
