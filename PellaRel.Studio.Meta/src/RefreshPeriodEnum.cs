/*
 * None is 2, not 0, so an unset field of this type reads as Layout.
 */
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum RefreshPeriodEnum
    {
        Layout,
        Browser,
        None,
    }
}
