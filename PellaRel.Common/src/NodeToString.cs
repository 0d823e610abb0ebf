/*
 * Delegate type that turns a tree node into its text form.
 */
namespace PellaRel.Common
{
    public delegate string NodeToString<T>(DTreeNode<T> node);
}
