/*
 * Base for serialization attributes that turn an object into a list of child nodes and back.
 */
using System.Collections.Generic;

namespace TaldaNix.Serialization
{
    abstract class CompositeNodeAttribute : ObjectNodeAttribute
    {
        public abstract List<ObjectNode> Serialize (object obj);
        public abstract object Deserialize (List<ObjectNode> nodes);
    }
}
