/*
 * Tree node for serialization: an ObjectNode of type Composite whose children sit in a list that
 * starts empty, is pre-sized by a capacity, or is supplied by the caller.
 */
namespace TaldaNix.Serialization
{
    using System.Collections.Generic;
    using System.Diagnostics;

    [DebuggerDisplay("Name = {Name}, Subnodes {Subnodes.Count}")]
    internal sealed class CompositeNode : ObjectNode
    {
        public List<ObjectNode> Subnodes { get; private set; }

        public CompositeNode(string name)
            : base(name, ObjectNodeType.Composite)
        {
            Subnodes = new List<ObjectNode>();
        }

        public CompositeNode(string name, int capacity)
            : base(name, ObjectNodeType.Composite)
        {
            Subnodes = new List<ObjectNode>(capacity);
        }

        public CompositeNode(string name, List<ObjectNode> subnodes)
            : base(name, ObjectNodeType.Composite)
        {
            // The caller's list is stored by reference, so later changes to that list show up in
            // Subnodes.
            Subnodes = subnodes;
        }
    }
}
