/*
 * Each Description holds the upper-case name, matching the SQL aggregate keywords SUM, COUNT, MIN,
 * MAX and AVG. None is 0, the default, with description NONE.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum MetaFilterAggregateFunction
    {
        [Description("NONE")]
        None,
        [Description("SUM")]
        Sum,
        [Description("COUNT")]
        Count,
        [Description("MIN")]
        Min,
        [Description("MAX")]
        Max,
        [Description("AVG")]
        Avg
    }
}
