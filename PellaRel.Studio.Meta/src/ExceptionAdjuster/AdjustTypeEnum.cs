/*
 * Names the kinds of adjustment. None comes first, so it is 0 and the default.
 */
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta.ExceptionAdjuster
{
    public enum AdjustTypeEnum
    {
        None,
        RemoveEditElement,
        RemoveAnyElement,
        ModifyHiddenFields,
        RemoveAttribute,
    }
}
