/*
 * Nine broad format categories run from General at 0 to Structured at 8. MetaType tags each of its
 * members with one of them through DataFormat.
 */
using System;
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum MetaDataFormat
    {
        General,
        Reference,
        Composite,
        Textual,
        Numeric,
        DateTime,
        Logical,
        Blob,
        Structured,
    }
}
