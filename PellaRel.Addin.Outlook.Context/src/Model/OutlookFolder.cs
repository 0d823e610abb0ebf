using Microsoft.Office.Interop.Outlook;

namespace PellaRel.Addin.Outlook.Context.Model
{
    /// <summary>
    /// A folder as the folder lists show it, by its path, without the folder object.
    /// </summary>
    public class OutlookFolder
    {
        public OutlookFolderGroup Group { get; private set; }

        public string Path { get; private set; }

        public OutlookFolder(OutlookFolderGroup group, OlObjectClass folderClass, string path)
        {
            Group = group;
            Path = path;
        }
    }
}
