/*
 * Provides singly linked nodes whose link lives in the item type itself, with a plain list and a
 * locked list that both append at the tail and can hand over the whole chain from its first node.
 * Only the nested lists set Next, since its setter is private to the node class.
 */
namespace TaldaNix.Lists {
    public abstract class OneWayNode<T> where T : OneWayNode<T> {
        public T Next { get; private set; }

        public void DropNext() {
            Next = null;
        }

        public class List {
            public T First { get; private set; }
            public T Last { get; private set; }

            public void AddFirst(T node) {
                if (First == null) {
                    First = node;
                    Last = node;
                    return;
                }
                // Prepends by linking the node to the current head; Last is left unchanged.
                node.Next = First;
                First = node;
            }

            public void AddLast(T node) {
                if (Last == null) {
                    First = node;
                    Last = node;
                    return;
                }
                Last.Next = node;
                Last = node;
            }

            public void RemoveFirst() {
                T node = First;
                if (First == Last) {
                    First = null;
                    Last = null;
                } else {
                    First = First.Next;
                }
                // Clearing the link detaches the removed node from the rest of the chain.
                node.Next = null;
            }

            public T TakeRoot() {
                T result = First;
                First = null;
                Last = null;
                return result;
            }
        }

        public class SynchronizedList {
            private object sync = new object();
            private T first;
            private T last;

            public bool DataExist {
                get { return first != null; }
            }

            public void Add(T node) {
                lock (sync) {
                    if (last == null) {
                        first = node;
                        last = node;
                    } else {
                        last.Next = node;
                        last = node;
                    }
                }
            }

            /// <summary>
            /// Detaches the whole chain in one step under the lock and returns its head, to be
            /// walked through Next; nodes added afterwards start a new chain.
            /// </summary>
            public T TakeRoot() {
                lock (sync) {
                    T result = first;
                    first = null;
                    last = null;
                    return result;
                }
            }
        }
    }
}
