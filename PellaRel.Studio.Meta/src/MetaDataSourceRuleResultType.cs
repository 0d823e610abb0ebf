/*
 * Rule result kinds carry explicit numbers, so reordering members keeps each value unchanged.
 */
using System;
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum MetaDataSourceRuleResultType
    {
        Number = 0,
        String = 1,
        Date = 2,
        MarketingInterest = 3,
        DateTime = 4,
    }
}
