/*
 * Collects the Outlook folders of one navigation module as pairs of an OutlookFolder description
 * and its live MAPIFolder. Contacts and calendar folders come from the explorer's navigation pane
 * groups and are kept only if CheckPrAccess accepts them. Mail folders instead come from a
 * depth-first walk of the default store, limited to mail-item folders whose paths pass the two
 * name lists. GetMAPIFolderList passes ownership of each returned MAPIFolder to its caller, while
 * GetFolderList releases them and keeps only the descriptions. Errors are logged, and the list
 * gathered so far is returned instead of an exception.
 */
using log4net;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context.Model;
using Exception = System.Exception;

namespace PellaRel.Addin.Outlook.Context
{
    static class OutlookFolderHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Case-sensitive suffix matches against the whole path: a path ending in "MySpam" is
        /// rejected because it ends with "Spam".
        /// </summary>
        private static string[] badMailFolderNamesEndWith = new[]
        {
            "Trash", "Sent", "Outbox", "Drafts", "Spam", "Junk", "RSS Feeds"
        };

        /// <summary>
        /// Matched anywhere in the path, so every folder below a matching folder is rejected too.
        /// </summary>
        private static string[] badMailFolderNamesContain = new[]
        {
            "Sync Issues", "Conversation Action Settings", "Quick Step Settings "
        };

        /// <summary>
        /// Each MAPIFolder is released as soon as its description is copied, so the returned
        /// OutlookFolder objects are left without their MAPIFolder.
        /// </summary>
        public static List<OutlookFolder> GetFolderList(Application app, Explorer explorer, OlNavigationModuleType moduleType)
        {
            var result = new List<OutlookFolder>();
            foreach(var outlookFolderAndMAPIFolder in GetMAPIFolderList(app, explorer, moduleType))
            {
                result.Add(outlookFolderAndMAPIFolder.Item1);
                Marshalling.ReleaseOutlookObject(outlookFolderAndMAPIFolder.Item2);
            }
            return result;
        }

        /// <summary>
        /// The caller owns every Item2 in the result and must release it. An unsupported module
        /// type makes GetNavigatorFolders throw, which the outer catch turns into an empty list.
        /// </summary>
        public static List<Tuple<OutlookFolder, MAPIFolder>> GetMAPIFolderList(Application app, Explorer explorer, OlNavigationModuleType moduleType)
        {
            List<Tuple<OutlookFolder, MAPIFolder>> outlookFolderAndMAPIFolders = new List<Tuple<OutlookFolder, MAPIFolder>>();

            try
            {
                if(moduleType != OlNavigationModuleType.olModuleMail)
                {
                    var res = GetNavigatorFolders(explorer, moduleType);
                    for(int i = 0; i < res.Count; i++)
                    {
                        var item = res[i];
                        var group = item.Item1;
                        var navFolder = item.Item2;
                    
                        // Navigation entries without a folder are skipped.
                        if(navFolder == null)
                        {
                            continue;
                        }

                        try
                        {
                            // navFolder is released in the finally block below, while mapiFolder
                            // lives on in the result list unless CheckPrAccess rejects it.
                            var mapiFolder = navFolder.Folder;
                            if(mapiFolder != null)
                            {
                                log.Debug($"MAPI. Group: '{item.Item1}', FullFolderPath: '{mapiFolder.FullFolderPath}'");
                                if(!CheckPrAccess(mapiFolder))
                                {
                                    // A rejected folder is not added to the list, so it is
                                    // released here.
                                    Marshalling.ReleaseOutlookObject(mapiFolder);
                                    continue;
                                }

                                var ofolder = new OutlookFolder(group, mapiFolder.Class, mapiFolder.FullFolderPath);
                                outlookFolderAndMAPIFolders.Add(new Tuple<OutlookFolder, MAPIFolder>(ofolder, mapiFolder));

                                log.Debug("");
                            }
                        }
                        catch(Exception ex)
                        {
                            // A failure on one folder is logged and the loop continues with the
                            // next entry.
                            log.Error("MAPI. Failed to load an outlook folder.", ex);
                        }
                        finally
                        {
                            Marshalling.ReleaseOutlookObject(navFolder);
                        }
                    }
                }
                else
                {
                    FillMAPIFoldersForEmailModule(outlookFolderAndMAPIFolders);
                }
            }
            catch(Exception ex)
            {
                log.Error(ex);
            }

            return outlookFolderAndMAPIFolders;
        }

        /// <summary>
        /// Reads two integer properties through the folder's PropertyAccessor. Only the first, held
        /// in prAccess, decides the result: 0 or below rejects the folder, and the second value is
        /// only logged. If GetProperty throws, the accessor is still released and the exception
        /// reaches the caller.
        /// </summary>
        private static bool CheckPrAccess(MAPIFolder mFolder)
        {
            var isGoodFolder = true;

            long prAccess = 0;
            long prAccessLevel;
            PropertyAccessor propAccessor = mFolder.PropertyAccessor;
            try
            {
                prAccess = Convert.ToInt64(propAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FF40003"));
                prAccessLevel = Convert.ToInt64(propAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FF70003"));

                log.Debug($"Path: {mFolder.FullFolderPath}, prAccess = {prAccess}, prAccessLevel = {prAccessLevel}.");
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(propAccessor);
            }

            if(prAccess <= 0)
            {
                log.Debug("SKIP: FullFolderPath = " + mFolder.FullFolderPath);
                isGoodFolder = false;
            }

            return isGoodFolder;
        }

        /// <summary>
        /// All mail folders share one group with a null type and an empty name. The MAPIFolder
        /// references move into targetList, which now owns them, so the local list is cleared
        /// without releasing them.
        /// </summary>
        private static void FillMAPIFoldersForEmailModule(List<Tuple<OutlookFolder, MAPIFolder>> targetList)
        {
            var folders = GetPlainListOfFoldersFromDefaultStore();
            OutlookFolderGroup group = new OutlookFolderGroup(null, string.Empty);

            foreach(var folder in folders)
            {
                var ofolder = new OutlookFolder(group, folder.Class, folder.FolderPath);
                targetList.Add(new Tuple<OutlookFolder, MAPIFolder>(ofolder, folder));
            }

            folders.Clear();
        }

        /// <summary>
        /// Depth-first: each accepted child is added and then its own children are visited, so a
        /// parent precedes its descendants. A child that fails CheckPrAccess is released and its
        /// subtree is not visited.
        /// </summary>
        private static void ExtractNestedMAPIFolders(OutlookFolder parentFolder, MAPIFolder parentMapiFolder, List<Tuple<OutlookFolder, MAPIFolder>> resultFoldersList)
        {
            var folders = parentMapiFolder.Folders;
            try
            {
                for(int i = 1; i <= folders.Count; i++)
                {
                    MAPIFolder f = folders[i];
                    log.Debug($"MAPI. Nested. Group: '{parentFolder.Group?.GroupName}', FullFolderPath: '{f.FullFolderPath}' (parent: '{parentFolder.Path}')");
                    if(!CheckPrAccess(f))
                    {
                        Marshalling.ReleaseOutlookObject(f);
                        continue;
                    }

                    var ofolder = new OutlookFolder(parentFolder.Group, f.Class, f.FullFolderPath);
                    resultFoldersList.Add(new Tuple<OutlookFolder, MAPIFolder>(ofolder, f));
                    
                    ExtractNestedMAPIFolders(ofolder, f, resultFoldersList);
                }
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(folders);
            }
        }

        /// <summary>
        /// Returns every navigation folder of every group in the module, paired with a wrapper
        /// holding the group's type and name. The NavigationFolder objects are returned unreleased;
        /// GetMAPIFolderList releases each one.
        /// </summary>
        private static List<Tuple<OutlookFolderGroup, NavigationFolder>> GetNavigatorFolders(Explorer explorer, OlNavigationModuleType moduleType)
        {
            var result = new List<Tuple<OutlookFolderGroup, NavigationFolder>>();

            NavigationPane navPane = explorer.NavigationPane;
            NavigationModules navModules = navPane.Modules;
            NavigationGroups navGroups = null;
            try
            {
                NavigationModule navModule = null;
                try
                {
                    switch(moduleType)
                    {
                        case OlNavigationModuleType.olModuleCalendar:
                            navModule = navModules.GetNavigationModule(OlNavigationModuleType.olModuleCalendar);
                            navGroups = ((CalendarModule)navModule).NavigationGroups;
                            break;
                        case OlNavigationModuleType.olModuleContacts:
                            navModule = navModules.GetNavigationModule(OlNavigationModuleType.olModuleContacts);
                            navGroups = ((ContactsModule)navModule).NavigationGroups;
                            break;
                        case OlNavigationModuleType.olModuleMail:
                            navModule = navModules.GetNavigationModule(OlNavigationModuleType.olModuleMail);
                            navGroups = ((MailModule)navModule).NavigationGroups;
                            break;
                        default:
                            // Only these three modules are supported; any other module type throws
                            // here.
                            throw new NotImplementedException($"Loading folders for {moduleType} is not implemented.");
                    }
                }
                finally
                {
                    // The module can be released once its group collection has been read from it.
                    Marshalling.ReleaseOutlookObject(navModule);
                }

                // Groups and their folders are 1-based collections; all folders of one group share
                // the same wrapper instance.
                for(int i = 1; i <= navGroups.Count; i++)
                {
                    NavigationGroup navGroup = navGroups[i];
                    string.Format("GroupType: '{0}', Name: '{1}', Class: '{2}', Position: '{3}'.",
                        navGroup.GroupType, navGroup.Name, navGroup.Class, navGroup.Position);

                    var navGroupWrapper = new OutlookFolderGroup(navGroup.GroupType, navGroup.Name);

                    try
                    {
                        for(int j = 1; j <= navGroup.NavigationFolders.Count; j++)
                        {
                            NavigationFolder navFolder = navGroup.NavigationFolders[j];
                            result.Add(new Tuple<OutlookFolderGroup, NavigationFolder>(navGroupWrapper, navFolder));
                        }
                    }
                    finally
                    {
                        Marshalling.ReleaseOutlookObject(navGroup);
                    }
                }
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(navGroups);
                Marshalling.ReleaseOutlookObject(navModules);
                Marshalling.ReleaseOutlookObject(navPane);
            }

            return result;
        }

        /// <summary>
        /// Lists the descendants of the default store's root folder, not the root itself. If the
        /// walk fails, any folders already gathered are released and an empty list is returned.
        /// </summary>
        private static IList<MAPIFolder> GetPlainListOfFoldersFromDefaultStore()
        {
            var folders = new List<MAPIFolder>();

            NameSpace ns = null;
            Store defaultStore = null;
            try
            {
                ns = AddinContext.App.Session;
                defaultStore = ns.DefaultStore;
                try
                {
                    var root = defaultStore.GetRootFolder();
                    try
                    {
                        folders.AddRange(GetSubfolders(root));
                    }
                    finally
                    {
                        Marshalling.ReleaseOutlookObject(root);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);

                    foreach (var folder in folders)
                    {
                        Marshalling.ReleaseOutlookObject(folder);
                    }

                    folders.Clear();
                }
            }
            catch(Exception ex)
            {
                // A failure while reading the session or the default store is only logged, and the
                // list is returned empty.
                log.Error(ex);
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(defaultStore);
                Marshalling.ReleaseOutlookObject(ns);
            }

            return folders;
        }

        /// <summary>
        /// Recursive: a folder is kept only when its default item type is mail and its path passes
        /// IsGoodMailFolders. A rejected folder is released and its whole subtree is skipped, so
        /// mail folders nested under a non-mail or filtered folder are never listed.
        /// </summary>
        private static List<MAPIFolder> GetSubfolders(MAPIFolder folder)
        {
            List<MAPIFolder> resultFolders = new List<MAPIFolder>();
            var folders = folder.Folders;

            try
            {
                if(folders.Count > 0)
                {
                    for(int i = 1; i <= folders.Count; i++)
                    {
                        MAPIFolder f = null;
                        try
                        {
                            f = folders[i];
                            // Take only mail folders
                            // MAPI Folder Items - https://msdn.microsoft.com/en-us/library/office/ff867072.aspx
                            if(f.DefaultItemType != OlItemType.olMailItem || !IsGoodMailFolders(f.FolderPath))
                            {
                                Marshalling.ReleaseOutlookObject(f);
                                continue;
                            }

                            resultFolders.Add(f);
                            resultFolders.AddRange(GetSubfolders(f));
                        }
                        catch (Exception ex)
                        {
                            // On an error the walk of this level stops. The collection is released
                            // and nulled so the finally step does not release it a second time,
                            // and the folders already added, including deeper ones, are still
                            // returned.
                            log.Error(ex);
                            Marshalling.ReleaseOutlookObject(folders);
                            folders = null;
                            break;
                        }
                    }
                }
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(folders);
            }

            return resultFolders;
        }

        private static bool IsGoodMailFolders(string folderPath)
        {
            // A path is good only when it neither ends with any suffix nor contains any substring
            // from the two lists; for the path Box\Inbox\Junk, the suffix "Junk" rejects it.
            var res = !(badMailFolderNamesEndWith.Where(f => folderPath.EndsWith(f)).Any() ||
                badMailFolderNamesContain.Where(f => folderPath.Contains(f)).Any());

            return res;
        }
    }
}
