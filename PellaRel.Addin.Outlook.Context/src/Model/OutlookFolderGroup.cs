using Microsoft.Office.Interop.Outlook;

namespace PellaRel.Addin.Outlook.Context.Model
{
    /// <summary>
    /// A navigation pane group; mail folders share one with no type and an empty name.
    /// </summary>
    public class OutlookFolderGroup
    {
        public string GroupName { get; private set; }

        public OutlookFolderGroup(OlGroupType? groupType, string name)
        {
            GroupName = name;
        }

        public override string ToString()
        {
            return GroupName;
        }
    }
}
