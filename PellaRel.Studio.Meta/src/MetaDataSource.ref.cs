/*
 * Condition reference kinds with fixed values zero, one and two.
 */
namespace PellaRel.Studio.Meta
{
    public enum ConditionReferenceType
    {
        None = 0,
        BackReference = 1,
        ObjectReference = 2
    }
}
