/*
 * Holds a tree of ITreeItem<T> nodes and keeps a side index from each node's ToString() text to a
 * weak reference of the node, so Find can look a node up by its text without walking the tree.
 * AddRoot and Add put nodes into both the tree and the index. Remove detaches a node, clears its
 * descendants' Parent links and drops them from the index. ToString renders the tree as indented
 * tag-like text through DrawTree and GetTag, and Clone rebuilds a copy by cloning each node
 * through ICloneable and re-adding it with AddRoot and Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;

namespace PellaRel.Common.Collections
{
	/// <summary>
	/// Represents tree structure collection.
	/// </summary>
	public class TreeCollection<T> : ICloneable
	{
		#region " Members"

		private ITreeItem<T> root;
		/// <summary>
		/// Keyed by each added node's ToString(). The weak references let Find return null for
		/// nodes no longer referenced elsewhere. When two nodes share the same text, only the first
		/// one added is indexed.
		/// </summary>
		Dictionary<string, WeakReference> linearTreePresentation = new Dictionary<string, WeakReference>();

		#endregion

		#region " Properties"

		public ITreeItem<T> Root
		{
			get { return root; }
		}

		#endregion

		#region " Methods Public"

		public ITreeItem<T> AddRoot(ITreeItem<T> item)
		{
			if (item == null) { throw new Exception("An attempt to add an empty element."); }
			// Replaces any previous root without removing the old nodes from the index.
			root = item;
			AddToLinearTreePresentation(item);
			return root;
		}

		public ITreeItem<T> Add(ITreeItem<T> parent, ITreeItem<T> item)
		{
			if (item == null) { throw new Exception("An attempt to add an empty element."); }

			// Parent and Children are typed T, so nodes pass through object casts. T must be the
			// node type itself, or these casts throw InvalidCastException. parent must not be
			// null.
			item.Parent = (T)(object)parent;

			if ((parent as ITreeItem<T>).Children.Contains((T)(object)item))
				throw new Exception("This item is already contained in the node in the childs.");

			(parent as ITreeItem<T>).Children.Add((T)(object)item);
			AddToLinearTreePresentation(item);
			return item;
		}

		/// <summary>
		/// Detaches the item and clears Parent throughout its subtree, dropping the subtree from
		/// the lookup index. Removing the root clears the lookup index.
		/// </summary>
		public void Remove(ITreeItem<T> item)
		{
			if (item == null) { throw new Exception("An attempt to remove an empty element."); }

			if (item.Parent != null)
			{
				(item.Parent as ITreeItem<T>).Children.Remove((T)(object)item);
				item.Parent = default(T);
				RemoveParentChilds(item);
				RemoveFromLinearTreePresentation(item);
			}
			if (item == root)
			{
				root = null;
				this.linearTreePresentation.Clear();
			}
		}

		public void Clear()
		{
			if (root != null) { this.Remove(root); }
		}


		/// <summary>
		/// Returns null when no node was indexed under this text or the indexed node has been
		/// collected.
		/// </summary>
		public ITreeItem<T> Find(string itemToString)
		{
			ITreeItem<T> result = null;
			if (linearTreePresentation.ContainsKey(itemToString))
			{
				var obj = linearTreePresentation[itemToString];
				if (obj.IsAlive)
				{
					result = obj.Target as ITreeItem<T>;
				}
			}

			return result;
		}

		public override string ToString()
		{
			StringBuilder sResult = new StringBuilder();
			DrawTree(sResult, Root, 0);

			return sResult.ToString();
		}
		#endregion

		#region ICloneable Members

		public object Clone()
		{
			TreeCollection<T> newTree;
			object rootObj = Root;
			// A null root also fails this test, so an empty tree clones to null rather than to an
			// empty tree.
			if (rootObj is ICloneable)
			{
				newTree = new TreeCollection<T>();
				CloneNextItem(newTree, null, null);
				return newTree;
			}

			return null;
		}

		#endregion

		#region " Methods Private"

		protected string GetTag(ITreeItem<T> item, int indentNum, bool IsEnd)
		{
			// Example: with indentNum 2, a leaf named X gives six spaces then " - 2 - <X />". A
			// node with children gets "<X>" on the opening pass and "</X>" on the closing pass,
			// while a leaf's closing pass yields an empty string.
			string sSpaces = new string(' ', indentNum * 3);
			string topPart = sSpaces + " - " + indentNum.ToString() + " - ";
			string tag = "";
			if (!IsEnd)
			{
				if (item.Children.Count == 0)
				{
					tag = topPart + "<" + item.ToString() + " />" + Environment.NewLine;
				}
				else
				{
					tag = topPart + "<" + item.ToString() + ">" + Environment.NewLine;
				}
			}
			else
			{
				if (item.Children.Count == 0)
				{
					tag = string.Empty;
				}
				else
				{
					tag = topPart + "</" + item.ToString() + ">" + Environment.NewLine;
				}
			}

			return tag;
		}
		/// <summary>
		/// Depth first: writes the opening tag, recurses into each child one level deeper, then
		/// writes the closing tag.
		/// </summary>
		protected void DrawTree(StringBuilder Result, ITreeItem<T> item, int indentNum)
		{
			if (item == null)
				return;

			Result.Append(GetTag(item, indentNum, false));
			for (int i = 0; i < item.Children.Count; i++)
			{
				DrawTree(Result, (ITreeItem<T>)item.Children[i], indentNum + 1);
			}
			Result.Append(GetTag(item, indentNum, true));
		}

		private void RemoveParentChilds(ITreeItem<T> item)
		{
			// Clears Parent and the index entry for every descendant, depth first. The Children
			// lists themselves are left as they are.
			for (int i = 0; i < item.Children.Count; i++)
			{
				ITreeItem<T> childItem = (ITreeItem<T>)item.Children[i];

				childItem.Parent = default(T);
				this.RemoveParentChilds(childItem);
				this.RemoveFromLinearTreePresentation(childItem);
			}
		}

		private void AddToLinearTreePresentation(ITreeItem<T> item)
		{
			var itemKey = item.ToString();
			if (!this.linearTreePresentation.ContainsKey(itemKey))
			{
				this.linearTreePresentation.Add(itemKey, new WeakReference(item));
			}
		}

		private void RemoveFromLinearTreePresentation(ITreeItem<T> item)
		{
			try
			{
				WeakReference entry;
				// Removes the entry only if it points at this very node, so a different node that
				// renders to the same text keeps its entry.
				if (this.linearTreePresentation.TryGetValue(item.ToString(), out entry) && entry.Target == (object)item)
					this.linearTreePresentation.Remove(item.ToString());
			}
			catch (Exception e)
			{
				Log.LogException(e);
			}
		}

		/// <summary>
		/// Clone next tree item from the collection.
		/// </summary>
		/// <param name="parentTreeItemSource">Parent object in source.</param>
		/// <param name="parentTreeItemTarget">Parent object in target.</param>
		/// <param name="result">Resulting tree collection.</param>
		private void CloneNextItem(TreeCollection<T> result, ITreeItem<T> parentTreeItemSource, ITreeItem<T> parentTreeItemTarget)
		{
			// A null source parent marks the top call: the root is cloned and installed first, and
			// each later call passes a source node and its clone as the pair to descend from.
			// Every node, not just the root, must implement ICloneable.
			if (parentTreeItemSource == null)
			{
				parentTreeItemSource = this.Root;
				parentTreeItemTarget = (ITreeItem<T>)(this.Root as ICloneable).Clone();
				result.AddRoot(parentTreeItemTarget);
			}
			for (int i = 0; i < parentTreeItemSource.Children.Count; i++)
			{
				ITreeItem<T> childItemTarget = (ITreeItem<T>)(parentTreeItemSource.Children[i] as ICloneable).Clone();
				result.Add(parentTreeItemTarget, childItemTarget);
				CloneNextItem(result, (ITreeItem<T>)parentTreeItemSource.Children[i], childItemTarget);
			}
		}

		#endregion
	}
}
