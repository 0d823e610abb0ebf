/*
 * Filter condition operand kinds run from Field at 0 to SubQuery at 3, in declaration order.
 */
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum MetaFilterConditionOperandType
    {
        Field,
        Value,
        Rule,
        SubQuery
    }
}
