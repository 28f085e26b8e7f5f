/*
 * Provides a doubly linked list whose links and owner are stored in the item type, so each item
 * can sit in at most one list at a time. Owner marks membership: every add requires it to be null
 * and sets it to this list, and every removal clears it together with both links, so a removed
 * node can be added again. Count is kept in step with each add and removal.
 */
using System;
using System.Diagnostics;

namespace TaldaNix.Lists {
    public abstract class TwoWayNode<T> where T : TwoWayNode<T> {
        public List Owner { get; private set; }
        public T Next { get; private set; }
        public T Previous { get; private set; }

        [DebuggerDisplay("Count = {Count}")]
        public class List {
            public T First { get; private set; }
            public T Last { get; private set; }
            public int Count { get; private set; }

            private const string alienError = "Node belongs to another list.";
            private const string ownerError = "Node isn't in the current list.";

            public void AddFirst(T node) {
                if (node.Owner != null)
                    throw new InvalidOperationException(alienError);
                if (First == null) {
                    First = node;
                    Last = node;
                } else {
                    First.Previous = node;
                    node.Next = First;
                    First = node;
                }
                node.Owner = this;
                Count++;
            }

            public void AddLast(T node) {
                if (node.Owner != null)
                    throw new InvalidOperationException(alienError);
                if (Last == null) {
                    First = node;
                    Last = node;
                } else {
                    Last.Next = node;
                    node.Previous = Last;
                    Last = node;
                }
                node.Owner = this;
                Count++;
            }

            public void AddAfter(T baseNode, T node) {
                // The base node must be in this list and the new node in none; the new node is
                // spliced between the base and its old successor, and Last moves only when the
                // base was the tail.
                if (baseNode.Owner != this)
                    throw new InvalidOperationException(ownerError);
                if (node.Owner != null)
                    throw new InvalidOperationException(alienError);
                if (baseNode.Next != null) {
                    node.Next = baseNode.Next;
                    node.Next.Previous = node;
                }
                node.Previous = baseNode;
                baseNode.Next = node;
                if (Last == baseNode)
                    Last = node;
                node.Owner = this;
                Count++;
            }

            public void Remove(T node) {
                if (node.Owner != this)
                    throw new InvalidOperationException(ownerError);
                // Each end is either moved past the node or the neighbour's link is rewired; e.g.
                // removing B from A, B, C sets A.Next to C and C.Previous to A, leaving Count at
                // 2.
                if (First == node)
                    First = node.Next;
                else
                    node.Previous.Next = node.Next;
                if (Last == node)
                    Last = node.Previous;
                else
                    node.Next.Previous = node.Previous;
                node.Owner = null;
                node.Next = null;
                node.Previous = null;
                Count--;
            }

            /// <summary>
            /// Expects a non-empty list; the new head's Previous is cleared so it no longer points
            /// at the taken node.
            /// </summary>
            public T TakeFirst() {
                T node = First;
                if (node == Last) {
                    First = null;
                    Last = null;
                } else {
                    First = node.Next;
                    First.Previous = null;
                    node.Next = null;
                }
                node.Owner = null;
                Count--;
                return node;
            }

            public void Clear() {
                // The successor is read before the current node's links are cleared, since
                // clearing them would lose it.
                for (T node = First; node != null; ) {
                    T current = node;
                    node = current.Next;
                    current.Owner = null;
                    current.Next = null;
                    current.Previous = null;
                }
                First = null;
                Last = null;
                Count = 0;
            }
        }
    }
}
