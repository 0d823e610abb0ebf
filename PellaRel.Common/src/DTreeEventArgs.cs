/*
 * Carries a tree node, the kind of change and an integer index to event handlers as public fields.
 */
using System;

namespace PellaRel.Common
{
	public class DTreeEventArgs<T>:EventArgs
	{
		public DTreeNode<T> Node;
		public ENodeEvent Change;
		public int Index;

		public DTreeEventArgs(DTreeNode<T> node, ENodeEvent change, int index)
		{
			Node=node;
			Change=change;
			Index=index;
		}
	}
}
