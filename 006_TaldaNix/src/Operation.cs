/*
 * Names a list of OwnAction steps under a Quid id. The two-argument constructor makes a new id
 * with Quid.Create, and the other keeps the id it is given.
 */
using TaldaNix.Shared;
using TaldaNix.Types;

namespace TaldaNix
{
    internal sealed class Operation
    {
        public readonly Quid Id;

		public readonly string Name;

        public readonly OwnAction[] Actions;

        public Operation(string name, OwnAction[] actions)
        {
            Id = Quid.Create();
            Name = name;
            Actions = actions;
        }

        public Operation(Quid id, string name, OwnAction[] actions)
		{
            Id = id;
            Name = name;
            Actions = actions;
        }
    }
}
