using System;
using System.Collections.Generic;

namespace PellaRel.Common
{
    /// <summary>
    /// A node of an ordered tree holding a value. Changes are reported through Changed.
    /// </summary>
    public class DTreeNode<T>
    {
        private T _value;
        private readonly List<DTreeNode<T>> _nodes = new List<DTreeNode<T>>();

        public DTreeNode<T> Parent { get; private set; }
        public IList<DTreeNode<T>> Nodes { get { return _nodes.AsReadOnly(); } }
        public event EventHandler<DTreeEventArgs<T>> Changed;

        public DTreeNode(T value)
        {
            _value = value;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                OnChanged(this, ENodeEvent.ValueChanged, -1);
            }
        }

        public DTreeNode<T> Add(T value)
        {
            var node = new DTreeNode<T>(value) { Parent = this };
            _nodes.Add(node);
            OnChanged(node, ENodeEvent.ChildAdded, _nodes.Count - 1);
            return node;
        }

        public void Remove(DTreeNode<T> node)
        {
            int index = _nodes.IndexOf(node);
            if (index < 0)
                return;
            _nodes.RemoveAt(index);
            node.Parent = null;
            OnChanged(node, ENodeEvent.ChildRemoved, index);
        }

        public void Clear()
        {
            _nodes.ForEach(n => n.Parent = null);
            _nodes.Clear();
            OnChanged(this, ENodeEvent.ChildsCleared, -1);
        }

        //---------------------------------------
        // A change is reported by the node and by each of its parents.
        private void OnChanged(DTreeNode<T> node, ENodeEvent change, int index)
        {
            for (var n = this; n != null; n = n.Parent)
                n.Changed?.Invoke(n, new DTreeEventArgs<T>(node, change, index));
        }
    }
}
