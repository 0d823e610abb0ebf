/*
 * Popup menu command destinations, in which Default is 0 and Editor is 1.
 */
using System.Xml.Serialization;

namespace PellaRel.Studio.Meta
{
    public enum PopupMenuCommandDestination
    {
        Default,
        Editor,
    }
}
