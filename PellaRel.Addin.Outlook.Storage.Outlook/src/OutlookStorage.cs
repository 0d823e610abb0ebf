/*
 * Reads and writes Outlook items for the add-in's entities, and runs folder searches over them.
 * Each public operation except Delete goes through RunTask, which schedules the work through
 * GUIContext and logs any exception instead of throwing it. Items are opened through wrappers from
 * ItemWrapperFactory, and each wrapper is disposed as soon as it has filled or saved the entity.
 * Two pieces of state are shared: a lazily created search wrapper and a hidden Word instance held
 * in a static field, and Dispose releases both. Default folders, filters and target folders come
 * from the injected SettingsProvider, so Ninject must have set it before any of these run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ninject;
using log4net;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.Exceptions;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Storage.Outlook.Query;
using PellaRel.Addin.Outlook.Storage.Outlook.Utils;
using PellaRel.Addin.Outlook.Context;

namespace PellaRel.Addin.Outlook.Storage.Outlook
{
    internal class OutlookStorage : IOutlookStorage, IDisposable
    {
        /// <summary>
        /// Static so that the static RunTask helpers can log. It is named after the declaring type.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Backing field for AdvancedSearch. Dispose sets it back to null, so a later search builds
        /// a new wrapper.
        /// </summary>
        private AdvancedSearchWrapper advancedSearch;

        /// <summary>
        /// Shared by every OutlookStorage instance because the field is static. It stays null until
        /// WinWordApplication is first read.
        /// </summary>
        private static dynamic wordApplicationInstance = null;
        /// <summary>
        /// The first read creates Word through its ProgID and hides it. Later reads return that
        /// same object until Dispose quits Word and clears the field.
        /// </summary>
        internal static dynamic WinWordApplication
        {
            get
            {
                if (wordApplicationInstance == null)
                {
                    var type = Type.GetTypeFromProgID("Word.Application");
                    wordApplicationInstance = Activator.CreateInstance(type);
                    wordApplicationInstance.Visible = false;
                }
                return wordApplicationInstance;
            }
        }

        #region Injections

        /// <summary>
        /// Set by Ninject property injection after construction, so it is null inside the
        /// constructor.
        /// </summary>
        [Inject]
        public ISettingsProvider SettingsProvider { get; set; }

        #endregion

        #region Private properties

        private AdvancedSearchWrapper AdvancedSearch
        {
            get
            {
                if (advancedSearch == null)
                {
                    advancedSearch = new AdvancedSearchWrapper();
                }
                return advancedSearch;
            }
        }

        #endregion

        /// <summary>
        /// CreateOutlookItem clears this and sets it before throwing. RunTask swallows that
        /// exception, so this is how a caller of SaveEntity can see why a new item was not created.
        /// </summary>
        public string LastError { get; set; }

        public OutlookStorage() { }

        public Entity Ghost(string databaseGuid, Object outlookItem, GhostingOptions ghostingOptions)
        {
            // RunTask swallows failures, so this returns null when the item cannot be wrapped or
            // read. An entity stands for its Outlook item, which is reopened by its ids.
            object entityTemp = RunTask(() =>
            {
                // An Entity argument is reopened from its stored ids, and any other object is
                // wrapped directly as a COM item.
                using (OutlookItemWrapper outlookItemWrapper = outlookItem is Entity entity ? ItemWrapperFactory.CreateWrapperByEntity(entity) : ItemWrapperFactory.CreateWrapper(outlookItem))
                {
                    return (Entity)outlookItemWrapper.FillKeyDataInEntityFromCOMObject(databaseGuid, ghostingOptions);
                }
            });
            return (Entity)entityTemp;
        }

        public T Ghost<T>(string databaseGuid, string entryId, string storeId, GhostingOptions ghostingOptions) where T : Entity
        {
            // The item is reopened by its ids through a key-only entity of the requested type, so
            // a missing item or one of another type gives null.
            var key = Activator.CreateInstance<T>();
            key.EntryId = entryId;
            key.Store = new Store { EntryId = storeId };
            return Ghost(databaseGuid, key, ghostingOptions) as T;
        }

        /// <summary>
        /// Fills the ghost in place. A loadable entity gets all its data from Outlook, plus its
        /// sync data with overrides when loadDataToSync is true. An entity that cannot be loaded
        /// only builds its own sync data, and only when loadDataToSync is true.
        /// </summary>
        public void GetEntityData(Entity entityGhost, bool loadDataToSync, GhostingOptions ghostingOptions)
        {
            RunTask(() =>
            {
                // If this throws inside the task, RunTask logs it and the entity is left unfilled.
                AddinContext.ThrowExceptionIfFatalError();
                if (entityGhost.CanBeLoadedFromOutlook)
                {
                    using (OutlookItemWrapper outlookItemWrapper = ItemWrapperFactory.CreateWrapperByEntity(entityGhost))
                    {
                        outlookItemWrapper.FillAllDataInEntityFromCOMObject(entityGhost, ghostingOptions);
                        if (loadDataToSync)
                        {
                            outlookItemWrapper.FillDataForSaveToCrmWithOverrideFromCOMObject(entityGhost, ghostingOptions);
                        }
                    }
                }
                else if (loadDataToSync)
                {
                    entityGhost.FillDataForSaveToCrm();
                }
            });
        }

        public void GetEntityDataToSync(Entity entity, GhostingOptions ghostingOptions, ICacheStorage cacheStorage)
        {
            RunTask(() =>
            {
                if (entity.CanBeLoadedFromOutlook)
                {
                    try
                    {
                        using (OutlookItemWrapper outlookItemWrapper = ItemWrapperFactory.CreateWrapperByEntity(entity))
                        {
                            outlookItemWrapper.FillDataForSaveToCrmWithOverrideFromCOMObject(entity, ghostingOptions);
                        }
                    }
                    catch (OutlookItemNotFoundException)
                    {
                        // Item was deleted in Outlook -> delete one in Crm too
                        entity.Store = null;
                        // With both ids cleared, the entity no longer points at the vanished item.
                        // SaveEntity would then treat it as a new item.
                        entity.EntryId = null;
                        cacheStorage.InsertOrUpdateEntity(entity, true);
                    }
                }
                else
                {
                    entity.FillDataForSaveToCrm();
                }
            });
        }

        public void SaveEntity(Entity entity)
        {
            RunTask(() =>
            {
                // Deletion is read from the dynamic "IsDeleted" value as a long, and only 1 counts
                // as deleted. A non-CustomExpandoObject entity fails this cast, and RunTask logs
                // the failure.
                bool itemDeleted = ((CustomExpandoObject)entity).Get<long>("IsDeleted") == 1;

                // An entity counts as new only when it has both an empty EntryId and a null Store.
                // If only one of them is set, the existing-item branch runs.
                if (string.IsNullOrEmpty(entity.EntryId) && entity.Store == null)
                {
                    // A deleted entity that never existed in Outlook needs no action.
                    if (itemDeleted) return;

                    // CreateOutlookItem throws for types other than Contact and Meeting. The save
                    // is then skipped, and LastError holds the reason.
                    using (OutlookItemWrapper outlookItemWrapper = ItemWrapperFactory.CreateWrapper(CreateOutlookItem(entity.GetType())))
                    {
                        outlookItemWrapper.SaveData(entity);
                    }
                }
                else
                {
                    using (OutlookItemWrapper outlookItemWrapper = ItemWrapperFactory.CreateWrapperByEntity(entity))
                    {
                        if (itemDeleted)
                        {
                            outlookItemWrapper.Delete();
                        }
                        else
                        {
                            outlookItemWrapper.SaveData(entity);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// A null folders list falls back to the defaults for T, and a null or empty filter falls
        /// back to the sync filter. Results go to the callback together with ghostingOptions.
        /// </summary>
        public void Search<T>(Action<IList<SearchItem>, GhostingOptions> callback, IList<string> folders,
                              string filter, GhostingOptions ghostingOptions) where T : Entity
        {
            RunTask(() =>
            {
                if (folders == null)
                {
                    folders = GetDefaultSearchFolders<T>();
                }
                if (string.IsNullOrEmpty(filter))
                {
                    filter = GetSyncFilter<T>();
                }
                // Only meeting searches descend into subfolders.
                var searchSubFolders = (typeof(T) == typeof(Meeting));
                AdvancedSearch.Search <T>(folders, searchSubFolders, filter, callback, ghostingOptions);
            });
        }

        /// <summary>
        /// Not wrapped in RunTask, so it runs on the caller's thread and its exceptions reach the
        /// caller. Only Meeting entities are supported.
        /// </summary>
        public void Delete(Entity entity)
        {
            if (entity.GetType() == typeof(Meeting))
            {
                using (OutlookItemWrapper outlookItemWrapper = ItemWrapperFactory.CreateWrapperByEntity(entity))
                {
                    outlookItemWrapper.Delete();
                }
            }
            else
                throw new NotImplementedException();
        }

        /// <summary>
        /// Releases the search wrapper and the shared Word instance. Because that instance is
        /// static, disposing any one OutlookStorage quits Word for all of them.
        /// </summary>
        public void Dispose()
        {
            if (advancedSearch != null)
            {
                advancedSearch.Dispose();
                advancedSearch = null;
            }

            try
            {
                if (wordApplicationInstance != null)
                {
                    var word = wordApplicationInstance;
                    // The field is cleared before Quit, so a failing Quit cannot leave a stale
                    // reference. The next WinWordApplication read then starts a new Word.
                    wordApplicationInstance = null;
                    word.Quit();
                    Marshalling.ReleaseOutlookObject(word);
                }
            }
            catch { }
        }

        #region Private

        /// <summary>
        /// Email uses every email folder from the context. Contacts and meetings keep only the
        /// context folders of that type that also appear in FoldersToSync, with the CRM folder for
        /// the type added. Any other type gets an empty list.
        /// </summary>
        private IList<string> GetDefaultSearchFolders<T>() where T : Entity
        {
            if (typeof(T) == typeof(Email))
            {
                return AddinContext.GetEmailFolderList();
            }
            else
            {
                IList<string> syncFolders = new List<string>();
                List<string> foldersToSync =
                    SettingsProvider.GetSettings().FoldersToSync.ToList();

                if (typeof(T) == typeof(Contact))
                {
                    syncFolders = AddinContext.GetContactFolderList();
                    // The Contains check stops the CRM folder from being added twice.
                    if (!foldersToSync.Contains(SettingsProvider.GetSettings().CrmContactFolder))
                    {
                        foldersToSync.Add(SettingsProvider.GetSettings().CrmContactFolder);
                    }
                }
                else if (typeof(T) == typeof(Meeting))
                {
                    syncFolders = AddinContext.GetCalendarFolderList();
                    if (!foldersToSync.Contains(SettingsProvider.GetSettings().CrmCalendarFolder))
                    {
                        foldersToSync.Add(SettingsProvider.GetSettings().CrmCalendarFolder);
                    }
                }

                // The join is an ordinal, case-sensitive intersection in context-folder order. For
                // example, contact folders [A, B, C] with FoldersToSync [B] and CRM folder C give
                // [B, C].
                return syncFolders.Join(foldersToSync, f1 => f1, f2 => f2, (f1, f2) => f1).ToList();
            }
        }

        /// <summary>
        /// Returns null for types other than Contact and Meeting.
        /// </summary>
        private string GetSyncFilter<T>()
        {
            string filter = null;
            if (typeof(T) == typeof(Contact))
            {
                // Outlook sensitivity values below 2 are Normal and Personal, so Private and
                // Confidential contacts are excluded.
                filter = string.Format("(\"{0}\" < 2)", "http://schemas.microsoft.com/exchange/sensitivity");
            }
            else if (typeof(T) == typeof(Meeting))
            {
                // Keeps meetings that end on or after now minus CrmEventAge months. For example, a
                // setting of 3 keeps events that ended within the last three months.
                string startDate = PellaRel.Common.Utils.DateToStrForSql(DateTime.Now.AddMonths(-SettingsProvider.GetSettings().CrmEventAge));
                filter = string.Format("(\"{0}\" >= '{1}')", "urn:schemas:calendar:dtend", startDate, "urn:schemas-microsoft-com:office:office#Keywords");
            }
            return filter;
        }

        /// <summary>
        /// Contact folders that are also in FoldersToSync, in context order. Unlike
        /// GetDefaultSearchFolders, it does not add the CRM contact folder.
        /// </summary>
        private List<string> GetSyncFolders<T>()
        {
            return AddinContext.GetContactFolderList().Join(SettingsProvider.GetSettings().FoldersToSync,
                                                            f1 => f1, f2 => f2, (f1, f2) => f1).ToList();
        }

        private object CreateOutlookItem(Type type)
        {
            string folderName = string.Empty;

            LastError = string.Empty;
            if (type == typeof(Contact))
            {
                folderName = SettingsProvider.GetSettings().CrmContactFolder;
            }
            else if (type == typeof(Meeting))
            {
                folderName = SettingsProvider.GetSettings().CrmCalendarFolder;
            }

            // An empty or missing folder setting, or a type with no mapping, is reported through
            // LastError and an exception.
            if (string.IsNullOrEmpty(folderName))
            {
                string err = string.Format("Failed to get a sync folder name for the type '{0}'.", type.Name);
                LastError = err;
                throw new OutlookStorageException(err);
            }

            // GetFolder logs its own failures and returns null.
            var folder = Utils.FolderUtils.GetFolder(folderName);
            if (folder == null)
            {
                string err = string.Format("Failed to find the folder '{0}'.", folderName);
                LastError = err;
                throw new OutlookStorageException(err);
            }

            try
            {
                var items = folder.Items;
                try
                {
                    // The new item uses the folder's default item type. It is returned unreleased,
                    // and the caller's wrapper owns it.
                    return items.Add(folder.DefaultItemType);
                }
                finally
                {
                    Marshalling.ReleaseOutlookObject(items);
                }
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(folder);
            }
        }

        /// <summary>
        /// Runs func through GUIContext and returns its result. On any exception it logs and
        /// returns default(T), so reference results become null.
        /// </summary>
        private static T RunTask<T>(Func<T> func)
        {
            T result = default(T);

            try
            {
                result = GUIContext.ScheduleFunc(func);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Same as the generic overload with no result, so callers cannot tell that the action
        /// failed.
        /// </summary>
        private static void RunTask(Action action)
        {
            try
            {
                GUIContext.ScheduleAction(action);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        #endregion
    }
}
