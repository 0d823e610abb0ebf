/*
 * Value is 0, and therefore the default; Exists is 1.
 */
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum MetaDataSourceRuleType
    {
        Value,
        Exists,
    }
}
