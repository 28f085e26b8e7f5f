/*
 * Serializes an Account as one string node per data item, each named after the string type, and
 * rebuilds it from those node values in the same order.
 */
using System.Collections.Generic;
using TaldaNix.Serialization;

namespace TaldaNix.Types.Serialization
{
    sealed class AccountNodeAttribute : CompositeNodeAttribute
    {
        public override List<ObjectNode> Serialize (object obj)
        {
            Account account = (Account) obj;
            int c = account.DataCount;
            List<ObjectNode> nodes = new List<ObjectNode> (c);
            for (var i=0; i<c; i++)
                nodes.Add (new SimpleNode (typeof(string).Name, account[i]));
            return nodes;
        }

        public override object Deserialize (List<ObjectNode> nodes)
        {
            var array = new string[nodes.Count];
            for (var i=0; i<array.Length; i++)
                array[i] = ((SimpleNode)nodes[i]).Value;
            return new Account (array);
        }
    }
}
