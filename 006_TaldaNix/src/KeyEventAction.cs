/*
 * Holds what a key event triggers. Each constructor sets the key action and at most one payload,
 * either an OwnAction array or an id, and leaves the other null or zero.
 */
namespace TaldaNix
{
    internal sealed class KeyEventAction
    {
        public readonly KeyAction KeyAction;

        public readonly OwnAction[] OwnActions;

        public readonly int Id;

        public KeyEventAction(KeyAction keyAction)
        {
            KeyAction = keyAction;
        }

        public KeyEventAction(KeyAction keyAction, OwnAction[] ownActions)
        {
            KeyAction = keyAction;
            OwnActions = ownActions;
        }

        public KeyEventAction(KeyAction keyAction, int id)
        {
            KeyAction = keyAction;
            Id = id;
        }
    }
}
