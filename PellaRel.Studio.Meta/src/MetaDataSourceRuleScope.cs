/*
 * Single is 0 and Multy is 1, set by declaration order.
 */
using System;
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum MetaDataSourceRuleScope
    {
        Single,
        Multy,
    }
}
