/*
 * Calendar relation kinds carry explicit values 0 to 3, which stay fixed when members are
 * reordered.
 */
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum MetaSourceCalendarRelationType
    {
        Direct = 0,
        Back = 1,
        ByRelation = 2,
        DataSource = 3,
    }
}
