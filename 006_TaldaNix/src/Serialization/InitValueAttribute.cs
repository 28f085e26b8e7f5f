/*
 * Base for attributes on fields or properties that produce a value through CreateInstance(Type).
 */
using System;

namespace TaldaNix.Serialization {
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        Inherited = false)]
    internal abstract class InitValueAttribute : Attribute {
        public abstract object CreateInstance(Type type);
    }
}
