/*
 * Holds the add-in's CRM connection and synchronisation options, plus a MultiDbSelector with the
 * databases available for the current connection. Changing the server URL or user discards the
 * known databases and the default database. Copy and Update move every writable public property by
 * reflection. They then rebuild the list properties as new lists and refill the target's database
 * collection. GetDefaultDatabase and SetDefaultDatabase are handed to the selector as callbacks
 * that derived classes override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PellaRel.Addin.Outlook.Common
{
    public class Settings
    {
        private string crmServerUrl;
        public virtual string CrmServerUrl 
        { 
            get {
                return crmServerUrl;
            }
            set {
                crmServerUrl = value;

                // The notification is raised only when entries were actually removed; the default
                // database is reset in every case.
                if (this.MultiDbSelector.Databases.Count > 0)
                {
                    this.MultiDbSelector.Databases.Clear();
                    this.MultiDbSelector.NotifyAboutChangesInDatabasesCollection();
                }

                this.MultiDbSelector.DefaultDatabase = null;
            }
        }

        private string crmUser = string.Empty;
        public virtual string CrmUser
        {
            get
            {
                return crmUser;
            }
            set
            {
                crmUser = value;

                if (this.MultiDbSelector.Databases.Count > 0)
                {
                    this.MultiDbSelector.Databases.Clear();
                    this.MultiDbSelector.NotifyAboutChangesInDatabasesCollection();
                }

                this.MultiDbSelector.DefaultDatabase = null;
            }
        }

        public virtual string CrmPassword { get; set; }
        public virtual bool AutoSynch { get; set; }
        public virtual bool UseOneWayCalendarSync { get; set; }
        public virtual bool UseOneWayContactSync { get; set; }
        public virtual bool DontAllowSyncToContactsThatDoesNotExistInCRM { get; set; }
        public virtual bool DontAllowLinkADomainNameToACompany { get; set; }
        public virtual int CrmEventAge { get; set; }
        public virtual int AutoSyncCalendarInterval { get; set; }
        public virtual string CrmContactFolder { get; set; }
        public virtual string CrmCalendarFolder { get; set; }
        public virtual List<string> FoldersToSync { get; set; }
        public virtual DateTime LastSyncDate { get; set; }
        public virtual bool IsScanPerformed { get; set; }

        public virtual bool ShowSideBarAtStartup { get; set; }

        public virtual bool AutoSyncAllEmailsIfContactAppearsInCRM { get; set; }
        public virtual bool AutoSyncEmailsWithTrackingID { get; set; }
        public virtual bool AutoSyncCompleteEmailConversation { get; set; }
        public virtual bool AutoSyncEmailFolders { get; set; }
        public virtual List<string> EmailFoldersForAutoSync { get; set; }

        public Settings()
        {
            // The delegates bind to a derived class's overrides even though they are created in
            // this base constructor.
            MultiDbSelector = new MultiDbSelector(GetDefaultDatabase, SetDefaultDatabase);
        }

        /// <summary>
        /// If GUI displays some settings then it cannot change the current settings which are used for synchronization (not from another thread).
        /// For doing that it must make a copy of the current settings first.
        /// </summary>
        public virtual Settings Copy()
        {
            Settings newSettings = new Settings();
            PropertyInfo[] properties = typeof(Settings).GetProperties();
            foreach (PropertyInfo propertyInfo in properties)
            {
                // Properties without a setter, such as CurrentDatabaseGuid, are skipped.
                if (propertyInfo.CanWrite)
                {
                    propertyInfo.SetValue(newSettings, propertyInfo.GetValue(this, null), null);
                }
            }

            // ToList gives the copy its own lists; both must be non-null in the source, or ToList
            // throws ArgumentNullException.
            newSettings.FoldersToSync = this.FoldersToSync.ToList();
            newSettings.EmailFoldersForAutoSync = this.EmailFoldersForAutoSync.ToList();

            // The databases are taken after the property loop because setting CrmServerUrl and
            // CrmUser on the target clears its databases. They are snapshotted first, then written
            // into the target.
            var databases = this.MultiDbSelector.Databases.ToDictionary(k => k.Key, v => v.Value);
            newSettings.MultiDbSelector.Databases.Clear();

            foreach (var database in databases)
            {
                newSettings.MultiDbSelector.Databases.Add(database.Key, database.Value);
            }

            return newSettings;
        }

        public virtual void Update(Settings settings)
        {
            PropertyInfo[] properties = typeof(Settings).GetProperties();
            foreach (PropertyInfo propertyInfo in properties)
            {
                if (propertyInfo.CanWrite)
                {
                    propertyInfo.SetValue(this, propertyInfo.GetValue(settings, null), null);
                }
            }

            this.FoldersToSync = settings.FoldersToSync.ToList();
            this.EmailFoldersForAutoSync = settings.EmailFoldersForAutoSync.ToList();

            // Same order as in Copy: the property loop has already cleared this object's databases
            // through the CrmServerUrl and CrmUser setters, so they are refilled here.
            var databases = settings.MultiDbSelector.Databases.ToList();
            this.MultiDbSelector.Databases.Clear();

            foreach (var database in databases)
            {
                this.MultiDbSelector.Databases.Add(database.Key, database.Value);
            }
        }

        public virtual MultiDbSelector MultiDbSelector { get; private set; }

        public string CurrentDatabaseGuid 
        {
            get 
            { 
                // Returns DefaultDatabaseGuid only when it names one of the known databases,
                // otherwise null. A non-empty DefaultDatabaseGuid must parse as a Guid, or new
                // Guid throws FormatException.
                return (string.IsNullOrEmpty(this.MultiDbSelector.DefaultDatabaseGuid) == false && this.MultiDbSelector.Databases.Count > 0 && 
                        this.MultiDbSelector.Databases.Any(p => p.Key ==  new Guid(this.MultiDbSelector.DefaultDatabaseGuid))) ? this.MultiDbSelector.DefaultDatabaseGuid : null; 
            }
        }

        public static bool IsWebVersion { get; set; }

        /// <summary>
        /// The base behaviour keeps no default database: the getter reports none and the setter
        /// ignores the value.
        /// </summary>
        protected virtual KeyValuePair<Guid, string>? GetDefaultDatabase()
        {
            return null;
        }

        protected virtual void SetDefaultDatabase(KeyValuePair<Guid, string>? value)
        {
        }
    }
}
