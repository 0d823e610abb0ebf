// Stand-in for the Outlook object model (Microsoft.Office.Interop.Outlook): the 1-based
// collections with this[object] indexers and enumerators that can be reset.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>Base of the collections: 1-based, indexed by position or, where the collection allows it, by name.</summary>
    public abstract class OlCollection<T> : IEnumerable where T : class
    {
        internal readonly List<T> List = new List<T>();

        internal OlCollection(object parent)
        {
            Parent = parent;
        }

        public object Parent { get; }
        public int Count => List.Count;

        public T this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    var found = FindByName((string)Index);
                    if (found == null)
                        throw new System.Runtime.InteropServices.COMException("The object '" + Index + "' could not be found.");
                    return found;
                }
                var i = Convert.ToInt32(Index);
                if (i < 1 || i > List.Count)
                    throw new IndexOutOfRangeException("Array index out of bounds.");
                return List[i - 1];
            }
        }

        internal virtual T FindByName(string name) => null;

        public IEnumerator GetEnumerator() => new OlEnumerator(new List<object>(List));
    }

    /// <summary>Walks a snapshot of a collection; Reset starts it over.</summary>
    internal class OlEnumerator : IEnumerator
    {
        private readonly List<object> items;
        private int position = -1;

        public OlEnumerator(List<object> items)
        {
            this.items = items;
        }

        public object Current => position >= 0 && position < items.Count ? items[position] : throw new InvalidOperationException();

        public bool MoveNext() => ++position < items.Count;

        public void Reset() => position = -1;
    }
}
