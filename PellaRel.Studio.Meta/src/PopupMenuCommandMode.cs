/*
 * Popup menu command modes, in which pmcmAny is 0, the default, and pmcmRow is 1.
 */
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum PopupMenuCommandMode
    {
        pmcmAny,
        pmcmRow,
    }
}
