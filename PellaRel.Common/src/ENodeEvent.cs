/*
 * Kinds of access or change a node with children can report.
 */
namespace PellaRel.Common
{
    public enum ENodeEvent
    {
        ValueAccessed,
        ValueChanged,
        NodeChanged,
        ChildOrderChanged,
        ChildAdded,
        ChildRemoved,
        ChildsCleared
    }
}
