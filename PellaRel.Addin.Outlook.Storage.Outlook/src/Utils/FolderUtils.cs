/*
 * Resolves a backslash-separated folder path to an Outlook folder. It walks from a top-level
 * session folder down through each named child, releasing every intermediate COM object along the
 * way. The caller owns the folder that is returned and must release it.
 */
using System;
using log4net;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Utils
{
    static class FolderUtils
    {
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns null if a child is missing or on any exception, including a null folderName.
        /// Errors are logged with the index and name of the segment being resolved.
        /// </summary>
        public static MAPIFolder GetFolder(string folderName)
        {
            MAPIFolder folder = null;
            int n = -1;
            string subFolderName = String.Empty;

            try
            {
                // A leading double backslash is dropped, so "\\Mailbox\Contacts" splits into
                // ["Mailbox", "Contacts"].
                if (folderName.StartsWith(@"\\")) folderName = folderName.Remove(0, 2);
                string[] subFolders = folderName.Split('\\');
                
                var session = AddinContext.App.Session;
                try
                {
                    string subFolder = subFolders[0];

                    var folders = session.Folders;
                    try
                    {
                        // The first segment selects a top-level folder in the session.
                        folder = folders[subFolder];
                        if (folder != null)
                        {
                            // GetUpperBound(0) is the last index, so segments 1 through Length-1
                            // are walked. A one-segment path returns the top-level folder itself.
                            for (int i = 1; i <= subFolders.GetUpperBound(0); i++)
                            {
                                var items = folder.Folders;
                                try
                                {
                                    n = i;
                                    subFolderName = subFolders[i];
                                    var folderTemp = items[subFolderName];

                                    // A missing child makes the whole lookup return null.
                                    if (folderTemp == null)
                                    {
                                        folder = null;
                                        break;
                                    }
                                    else
                                    {
                                        // The parent is released before being replaced, so only
                                        // the deepest folder stays referenced.
                                        if (folder != null) Marshalling.ReleaseOutlookObject(folder);
                                        folder = folderTemp;
                                    }
                                }
                                finally
                                {
                                    Marshalling.ReleaseOutlookObject(items);
                                }
                            }
                        }
                    }
                    finally
                    {
                        Marshalling.ReleaseOutlookObject(folders);
                    }
                }
                finally
                {
                    Marshalling.ReleaseOutlookObject(session);
                }
            }
            catch (System.Exception ex)
            {
                log.Error(string.Format("Failed to get the folder '{0}'. Last subfolder index is '{1}', last subfolder name is '{2}'", folderName, n, subFolderName), ex);
                folder = null;
            }

            return folder;
        }
    }
}
