/*
 * Kinds of Outlook explorer view; None is the default zero value.
 */
namespace PellaRel.AddIn.Outlook.Helpers
{
    public enum OutlookExplorerViewClass
    {
        None,
        Messages,
        Contacts,
        Meetings,
        View
    }
}
