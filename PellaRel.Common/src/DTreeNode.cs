namespace PellaRel.Common
{
    /// <summary>
    /// A node of an ordered tree. DTreeEventArgs and NodeToString name the type; nothing in the
    /// project builds or walks such a tree, so it holds no members.
    /// </summary>
    public class DTreeNode<T>
    {
    }
}
