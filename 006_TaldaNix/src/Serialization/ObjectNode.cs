/*
 * Named, typed serialization nodes; NullNode marks a named value of the Null type.
 */
using System.Diagnostics;

namespace TaldaNix.Serialization
{
    [DebuggerDisplay("Name = {Name}, Type = {Type}")]
    abstract class ObjectNode
    {
        public string Name { get; private set; }

        /// <summary>
        /// Fixed at construction, and each subclass supplies its own value.
        /// </summary>
        public readonly ObjectNodeType Type;

        protected ObjectNode (string name, ObjectNodeType type)
            { Name = name; Type = type; }
    }

    [DebuggerDisplay("Name = {Name}, NullNode")]
    sealed class NullNode : ObjectNode
        { public NullNode (string name) : base (name, ObjectNodeType.Null) {} }
}
