/*
 * Filter group kinds, in which GroupAND is 0 and therefore the default.
 */
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum MetaFilterGroupType
    {
        GroupAND,
        GroupOR,
    }
}
