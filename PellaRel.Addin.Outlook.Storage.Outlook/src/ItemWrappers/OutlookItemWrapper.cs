/*
 * Base class for wrappers around a late-bound Outlook COM item, used to move entity data between
 * Outlook and entities. Subclasses supply the item and the map of values to write. SaveData writes
 * that map through the reflection accessor, lets subclasses set related entities, saves the item,
 * releases the COM values it passed in, then copies the entry and store ids back onto the entity.
 * Properties are read through Outlook's PropertyAccessor for schema names, or through reflection
 * for plain names. A static registry counts live wrappers, which the constructor adds to and
 * Dispose removes from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Outlook.Exceptions;
using PellaRel.Addin.Outlook.Storage.Outlook.Utils;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal abstract class OutlookItemWrapper : IDisposable
    {
        #region Properties

        protected readonly IPropertyAccessor propertyAccessor = new ReflectionPropertyAccessor();
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Late-bound COM item the wrapper works on; Dispose releases it and sets it to null.
        /// </summary>
        protected virtual dynamic outlookItem { get; private set; }

        /// <summary>
        /// Uses the parent folder's StoreID when the parent is a Folder. Otherwise it releases
        /// whatever parent came back and reads the binary MAPI property named by the schema URL,
        /// turned into a string by BinaryToString.
        /// </summary>
        public string StoreId
        {
            get
            {
                var storeId = String.Empty;

                // A null item is only logged; the next line still dereferences it.
                if (outlookItem == null) log.Debug("WARNING: OutlookItem is null!");
                var parentFolder = outlookItem.Parent;
                var folder = parentFolder as Outlook.Folder;
                if (folder == null)
                {
                    if (parentFolder != null)
                        Common.Utils.Marshalling.ReleaseOutlookObject(parentFolder);
                    storeId = PellaRel.Common.Utils.ToString(GetProperty("http://schemas.microsoft.com/mapi/proptag/0x0FFB0102",
                        (accessor, value) => accessor.BinaryToString(value)));
                    log.DebugFormat("Folder Id - '{0}'.", storeId);
                }
                else
                {
                    try
                    {
                        log.DebugFormat("Folder - '{0}'.", folder.FolderPath);
                        storeId = folder.StoreID;
                    }
                    finally
                    {
                        // Released in finally, so the folder's COM reference is freed even when
                        // FolderPath or StoreID throws.
                        Common.Utils.Marshalling.ReleaseOutlookObject(folder);
                    }
                }

                return storeId;
            }
        }

        /// <summary>
        /// Count of live wrappers, together with a map from hash code to type name and creation
        /// stack trace; both are changed only under aliveWrappersLocker.
        /// </summary>
        private static volatile int aliveWrappersCounter = 0;
        private static Dictionary<int, string> aliveWrappers = new Dictionary<int, string>();
        private static object aliveWrappersLocker = new object();

        #endregion

        #region Methods

        public OutlookItemWrapper()
        {
            DateTimeMode = DateTimeMode.Unknown;

            lock (aliveWrappersLocker)
            {
                try
                {
                    aliveWrappersCounter++;
                    // Add throws if another live wrapper has the same hash code; the empty catch
                    // swallows that, after the counter has already been incremented.
                    aliveWrappers.Add(this.GetHashCode(), this.GetType().ToString() + "\r\n" + Environment.StackTrace);
                    log.DebugFormat("aliveWrappersCounter = '{0}', this.GetHashCode() = '{1}', this.GetType().ToString() = '{2}'", aliveWrappersCounter, this.GetHashCode(), this.GetType().ToString());
                }
                catch
                {
                }
            }
        }

        public DateTimeMode DateTimeMode
        {
            get;
            set;
        }

        public virtual Entity FillKeyDataInEntityFromCOMObject(string databaseGuid, GhostingOptions ghostingOptions)
        {
            // The base version only records the date mode from the ghosting options (Unknown when
            // they are null) and returns null.
            DateTimeMode = ghostingOptions == null ? DateTimeMode.Unknown : ghostingOptions.GetDateTimeMode();

            return null;
        }

        public abstract void FillAllDataInEntityFromCOMObject(Entity entityGhost,
            GhostingOptions ghostingOptions);

        public virtual void FillDataForSaveToCrmWithOverrideFromCOMObject(Entity entity,
            GhostingOptions ghostingOptions)
        {
            entity.FillDataForSaveToCrm();
        }

        public object GetProperty(string propertyName, dynamic outlookItem = null)
        {
            // Goes through the private overload with no value transform.
            return GetProperty(propertyName, null, outlookItem);
        }

        public void Delete()
        {
            outlookItem.Delete();
        }

        /// <summary>
        /// Order matters here: write every mapped value, call SetRelatedEntities, Save, release the
        /// COM values, then read EntryID and StoreId. A failing SetProperty is logged and skipped,
        /// so Save still runs with the remaining values.
        /// </summary>
        public void SaveData(Entity entity)
        {
            var dataDic = GetDataForSaveInOutlook(entity);
            var propertiesForCOMClean = new Dictionary<object, object>();
            foreach (var item in dataDic)
            {
                try
                {
                    propertyAccessor.SetProperty(outlookItem, item.Key, item.Value);
                }
                catch (Exception e)
                {
                    log.Error(e);
                }

                // Values that are Outlook COM objects are collected once each, with the dictionary
                // used as a set. They are collected even when setting them failed and are released
                // only after Save has run.
                if (Common.Utils.Marshalling.IsItOutlookObject(item.Value) &&
                    !propertiesForCOMClean.ContainsKey(item.Value))
                    propertiesForCOMClean.Add(item.Value, null);
            }
            SetRelatedEntities(entity);

            outlookItem.Save();
            foreach (var item in propertiesForCOMClean)
            {
                Common.Utils.Marshalling.ReleaseOutlookObject(item.Key);
            }

            entity.EntryId = outlookItem.EntryID;
            // StoreId is evaluated up to twice here, and each read walks the parent folder again.
            if (entity.Store == null || entity.Store.EntryId != StoreId)
            {
                entity.Store = new Store {EntryId = StoreId};
            }
        }

        protected abstract Dictionary<string, dynamic> GetDataForSaveInOutlook(Entity entity);

        /// <summary>
        /// A year above 3000 is treated as "no date" and yields null. When both a time zone and a
        /// target kind are given, the date is tagged with specifyingKind, converted to UTC, moved
        /// into the target zone and retagged. For example, 12:00 tagged Utc with "W. Europe
        /// Standard Time" gives 13:00 in winter. If only one of the two is given, no conversion is
        /// done.
        /// </summary>
        protected DateTime? TreatOutlookDateAsNullable(DateTime date,
            DateTimeKind specifyingKind = DateTimeKind.Local,
            string targetTimeZone = null,
            DateTimeKind? targetDateTimeKind = null)
        {
            if (date.Year > 3000)
            {
                return null;
            }

            var result = DateTime.SpecifyKind(date, specifyingKind);

            if (!string.IsNullOrEmpty(targetTimeZone) && targetDateTimeKind.HasValue)
            {
                var targetTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(targetTimeZone);

                if (targetTimeZoneInfo == null)
                {
                    throw new Exception(string.Format("Time zone '{0}' is not found", targetTimeZone));
                }

                result = TimeZoneInfo.ConvertTimeFromUtc(TimeZoneInfo.ConvertTimeToUtc(result), targetTimeZoneInfo);
                result = DateTime.SpecifyKind(result, targetDateTimeKind.Value);
            }

            return result;
        }

        /// <summary>
        /// Both ids are required. Any GetItemFromID failure becomes OutlookItemNotFoundException.
        /// An item of another type is released and reported as WrongOutlookItemTypeException, and a
        /// null result is also reported as not found.
        /// </summary>
        protected T GetItemByEntryId<T>(string entryId, string storeEntryId)
        {
            log.DebugFormat("{0}: Getting data from OUTLOOK's Session. EntryId = '{1}'.", GetType().Name, entryId);

            if (string.IsNullOrEmpty(entryId))
            {
                throw new ArgumentException("entryId");
            }
            if (string.IsNullOrEmpty(storeEntryId))
            {
                throw new ArgumentException("storeEntryId");
            }

            object item = null;

            var outlookSession = Context.AddinContext.App.Session;
            try
            {
                item = outlookSession.GetItemFromID(entryId, storeEntryId);
            }
            catch (Exception e)
            {
                log.Error("Failed to get an entry by id.", e);

                throw new OutlookItemNotFoundException(entryId, storeEntryId);
            }
            finally
            {
                // The session object is released whether the lookup succeeded or threw.
                Common.Utils.Marshalling.ReleaseOutlookObject(outlookSession);
            }

            var itemT = default(T);
            if (item != null)
            {
                if (item is T)
                {
                    itemT = (T) item;
                }
                else
                {
                    Common.Utils.Marshalling.ReleaseOutlookObject(item);
                    throw new WrongOutlookItemTypeException(typeof (T), item.GetType());
                }
            }

            // Covers a null item from GetItemFromID, which leaves itemT at its default.
            if (EqualityComparer<T>.Default.Equals(itemT, default(T)))
            {
                throw new OutlookItemNotFoundException(entryId, storeEntryId);
            }

            log.Debug("Done.");

            return itemT;
        }

        private object GetProperty(string propertyName,
            Func<Outlook.PropertyAccessor, dynamic, dynamic> propertyValueTransformFunc,
            dynamic outlookItem = null)
        {
            if (propertyName.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                propertyName.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                propertyName.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
            {
                Outlook.PropertyAccessor propertyAccessor = (Outlook.PropertyAccessor)(outlookItem ?? this.outlookItem).PropertyAccessor;
                try
                {
                    object value = propertyAccessor.GetProperty(propertyName);
                    if (propertyValueTransformFunc != null)
                        value = propertyValueTransformFunc(propertyAccessor, value);
                    return value;
                }
                catch
                {
                    log.Debug(String.Format("Failed to get the property '{0}' from PropertyAccessor.", propertyName));
                    return null;
                }
                finally
                {
                    Common.Utils.Marshalling.ReleaseOutlookObject(propertyAccessor);
                }
            }

            // The reflection path reads the given item, or this wrapper's own item when none is
            // given.
            var targetItem = outlookItem ?? this.outlookItem;
            // Unlike the PropertyAccessor path, failures from this reflective call are not caught
            // here.
            return targetItem.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null,
                targetItem, null);
        }

        /// <summary>
        /// Hook that SaveData calls after setting properties and before Save; the base version does
        /// nothing.
        /// </summary>
        protected virtual void SetRelatedEntities(Entity entity)
        {
        }

        public void Dispose()
        {
            // Repeated calls are no-ops, so the item is released and the registry entry removed
            // only once.
            if (isDisposed) return;
            isDisposed = true;
            Common.Utils.Marshalling.ReleaseOutlookObject(outlookItem);
            outlookItem = null;

            lock (aliveWrappersLocker)
            {
                try
                {
                    aliveWrappersCounter--;
                    aliveWrappers.Remove(this.GetHashCode());
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Set on the first Dispose call.
        /// </summary>
        private bool isDisposed = false;

        #endregion
    }
}
