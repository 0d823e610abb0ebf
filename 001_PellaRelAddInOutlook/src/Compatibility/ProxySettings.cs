extern alias v1;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PellaRel.AddIn.Outlook.Compatibility
{
    using PellaRel.Addin.Outlook.Common;
    using PellaRel.Addin.Outlook.Common.Utils;

    /// <summary>
    /// Adapter that maps the newer Settings model onto the older add-in's stored settings. Every
    /// property reads and writes that store directly, with no local copy, so changes are visible on
    /// both sides at once.
    /// </summary>
    class ProxySettings:Settings
    {
        public override string CrmServerUrl
        {
            get { return v1.CRMOutlookAddIn.Settings.DataServiceUrl; }
            set { v1.CRMOutlookAddIn.Settings.DataServiceUrl = value; }
        }

        public override string CrmUser
        {
            get { return v1.CRMOutlookAddIn.Settings.UserName; }
            set { v1.CRMOutlookAddIn.Settings.UserName = value; }
        }

        public override string CrmPassword
        {
            get { return v1.CRMOutlookAddIn.Settings.UserPassword; }
            set { v1.CRMOutlookAddIn.Settings.UserPassword = value; }
        }

        public override bool AutoSynch
        {
            get { return v1.CRMOutlookAddIn.Settings.AutoSynch; }
            set { v1.CRMOutlookAddIn.Settings.AutoSynch = value; }
        }

        public override bool UseOneWayCalendarSync
        {
            get { return v1.CRMOutlookAddIn.Settings.UseOneWayCalendarSync; }
            set { v1.CRMOutlookAddIn.Settings.UseOneWayCalendarSync = value; }
        }

        public override bool UseOneWayContactSync
        {
            get { return v1.CRMOutlookAddIn.Settings.UseOneWayContactSync; }
            set { v1.CRMOutlookAddIn.Settings.UseOneWayContactSync = value; }
        }

        public override bool DontAllowSyncToContactsThatDoesNotExistInCRM
        {
            get { return v1.CRMOutlookAddIn.Settings.DontAllowSyncToContactsThatDoesNotExistInCRM; }
            set { v1.CRMOutlookAddIn.Settings.DontAllowSyncToContactsThatDoesNotExistInCRM = value; }
        }

        public override bool DontAllowLinkADomainNameToACompany
        {
            get { return v1.CRMOutlookAddIn.Settings.DontAllowLinkADomainNameToACompany; }
            set { v1.CRMOutlookAddIn.Settings.DontAllowLinkADomainNameToACompany = value; }
        }

        public override bool IsScanPerformed
        {
            get { return v1.CRMOutlookAddIn.Settings.IsScanPerformed; }
            set { v1.CRMOutlookAddIn.Settings.IsScanPerformed = value; }
        }

        public override bool ShowSideBarAtStartup
        {
            get { return v1.CRMOutlookAddIn.Settings.ShowSideBarAtStartup; }
            set { v1.CRMOutlookAddIn.Settings.ShowSideBarAtStartup = value; }
        }

        public override int CrmEventAge
        {
            get { return v1.CRMOutlookAddIn.Settings.CrmEventAge; }
            set { v1.CRMOutlookAddIn.Settings.CrmEventAge =value; }
        }

        public override int AutoSyncCalendarInterval
        {
            get { return v1.CRMOutlookAddIn.Settings.AutoSyncCalendarInterval; }
            set { v1.CRMOutlookAddIn.Settings.AutoSyncCalendarInterval = value; }
        }

        public override string CrmContactFolder
        {
            get { return v1.CRMOutlookAddIn.Settings.CrmContactFolder; }
            set { v1.CRMOutlookAddIn.Settings.CrmContactFolder = value; }
        }

        public override string CrmCalendarFolder
        {
            get { return v1.CRMOutlookAddIn.Settings.CrmCalendarFolder; }
            set { v1.CRMOutlookAddIn.Settings.CrmCalendarFolder = value; }
        }

        /// <summary>
        /// Returns the stored list instance itself, so mutating it changes the older add-in's
        /// setting without calling the setter.
        /// </summary>
        public override List<string> FoldersToSync
        {
            get { return v1.CRMOutlookAddIn.Settings.FoldersToSync; }
            set { v1.CRMOutlookAddIn.Settings.FoldersToSync = value;}
        }

        public override bool AutoSyncAllEmailsIfContactAppearsInCRM
        {
            get { return v1.CRMOutlookAddIn.Settings.AutoSyncAllEmailsIfContactAppearsInCRM; }
            set { v1.CRMOutlookAddIn.Settings.AutoSyncAllEmailsIfContactAppearsInCRM = value; }
        }

        public override bool AutoSyncEmailsWithTrackingID
        {
            get { return v1.CRMOutlookAddIn.Settings.AutoSyncEmailsWithTrackingID; }
            set { v1.CRMOutlookAddIn.Settings.AutoSyncEmailsWithTrackingID = value; }
        }

        public override bool AutoSyncCompleteEmailConversation
        {
            get { return v1.CRMOutlookAddIn.Settings.AutoSyncCompleteEmailConversation; }
            set { v1.CRMOutlookAddIn.Settings.AutoSyncCompleteEmailConversation = value; }
        }

        public override bool AutoSyncEmailFolders
        {
            get { return v1.CRMOutlookAddIn.Settings.AutoSyncEmailFolders; }
            set { v1.CRMOutlookAddIn.Settings.AutoSyncEmailFolders = value; }
        }

        /// <summary>
        /// Same as FoldersToSync: the list is shared with the stored setting, not a snapshot.
        /// </summary>
        public override List<string> EmailFoldersForAutoSync
        {
            get { return v1.CRMOutlookAddIn.Settings.EmailFoldersForAutoSync; }
            set { v1.CRMOutlookAddIn.Settings.EmailFoldersForAutoSync = value; }
        }

        /// <summary>
        /// Returns null when the stored text is null, empty, the literal "null" or anything that
        /// fails to parse or cast, because the catch swallows every error. A Key that cannot cast
        /// to Guid also yields null rather than a partial pair.
        /// </summary>
        protected override KeyValuePair<Guid, string>? GetDefaultDatabase()
        {
            KeyValuePair<Guid, string>? result = null;
            var settingElements = v1.CRMOutlookAddIn.Settings.DefaultDatabase;
            try
            {
                dynamic deserializeObject = JsonConvert.DeserializeObject(settingElements);
                if (deserializeObject != null)
                {
                    result = new KeyValuePair<Guid, string>(
                        (Guid)deserializeObject.Key,
                        deserializeObject.Value.ToString());
                }
            }
            catch{}

            return result;
        }

        protected override void SetDefaultDatabase(KeyValuePair<Guid, string>? value)
        {
            // Stores the pair as JSON with Key and Value fields, the shape GetDefaultDatabase
            // reads back. A null value serializes to "null", which reads back as null, so clearing
            // round-trips.
            v1.CRMOutlookAddIn.Settings.DefaultDatabase = JsonConvert.SerializeObject(value);
        }
    }
}
