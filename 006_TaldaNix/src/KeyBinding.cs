/*
 * Binds a keyboard key to a key action and an integer id; the two-argument constructor uses
 * KeyAction.Operation as the action.
 */
using System.Windows.Input;

namespace TaldaNix
{
    internal struct KeyBinding
    {
        public Key Key;

        public KeyAction Action;

        public int Id;

        public KeyBinding(Key key, int id)
        {
            Key = key;
            Action = KeyAction.Operation;
            Id = id;
        }

        public KeyBinding(Key key, KeyAction action, int id)
        {
            Key = key;
            Action = action;
            Id = id;
        }
    }
}
