/*
 * Kinds of folder a chooser entry represents; Contact is the default zero value.
 */
namespace PellaRel.AddIn.Outlook.ViewModels.Options
{
    public enum FolderChooserItemType
    {
        Contact,
        Calendar,
        Email
    }
}
