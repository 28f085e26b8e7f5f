/*
 * Maps keys to their KeyEventAction under one event name; the caller gives the dictionary's
 * starting capacity.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace TaldaNix
{
    internal sealed class KeyEventActions : Dictionary<Key, KeyEventAction>
    {
        public readonly string EventName;

		public KeyEventActions(string eventName, int capacity) : base(capacity)
        {
            EventName = eventName;
        }
    }
}
