/*
 * Settings implementation that stores nothing itself: each overridden property reads and writes a
 * member of CRMOutlookAddIn.Settings. A value set here is therefore seen by every other reader of
 * that store, and the reverse holds too. The default database is the one value that is translated;
 * it is kept in the store as a JSON string and turned back into a nullable Guid and name pair on
 * read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PellaRel.AddIn.Outlook.Compatibility
{
    using PellaRel.Addin.Outlook.Common;
    using PellaRel.Addin.Outlook.Common.Utils;

    class ProxySettings:Settings
    {
        /// <summary>
        /// The three connection properties map to differently named store members: CrmServerUrl to
        /// DataServiceUrl, CrmUser to UserName and CrmPassword to UserPassword. The rest keep their
        /// names.
        /// </summary>
        public override string CrmServerUrl
        {
            get { return CRMOutlookAddIn.Settings.DataServiceUrl; }
            set { CRMOutlookAddIn.Settings.DataServiceUrl = value; }
        }

        public override string CrmUser
        {
            get { return CRMOutlookAddIn.Settings.UserName; }
            set { CRMOutlookAddIn.Settings.UserName = value; }
        }

        public override string CrmPassword
        {
            get { return CRMOutlookAddIn.Settings.UserPassword; }
            set { CRMOutlookAddIn.Settings.UserPassword = value; }
        }

        public override bool AutoSynch
        {
            get { return CRMOutlookAddIn.Settings.AutoSynch; }
            set { CRMOutlookAddIn.Settings.AutoSynch = value; }
        }

        public override bool UseOneWayCalendarSync
        {
            get { return CRMOutlookAddIn.Settings.UseOneWayCalendarSync; }
            set { CRMOutlookAddIn.Settings.UseOneWayCalendarSync = value; }
        }

        public override bool UseOneWayContactSync
        {
            get { return CRMOutlookAddIn.Settings.UseOneWayContactSync; }
            set { CRMOutlookAddIn.Settings.UseOneWayContactSync = value; }
        }

        public override bool DontAllowSyncToContactsThatDoesNotExistInCRM
        {
            get { return CRMOutlookAddIn.Settings.DontAllowSyncToContactsThatDoesNotExistInCRM; }
            set { CRMOutlookAddIn.Settings.DontAllowSyncToContactsThatDoesNotExistInCRM = value; }
        }

        public override bool DontAllowLinkADomainNameToACompany
        {
            get { return CRMOutlookAddIn.Settings.DontAllowLinkADomainNameToACompany; }
            set { CRMOutlookAddIn.Settings.DontAllowLinkADomainNameToACompany = value; }
        }

        public override bool IsScanPerformed
        {
            get { return CRMOutlookAddIn.Settings.IsScanPerformed; }
            set { CRMOutlookAddIn.Settings.IsScanPerformed = value; }
        }

        public override bool ShowSideBarAtStartup
        {
            get { return CRMOutlookAddIn.Settings.ShowSideBarAtStartup; }
            set { CRMOutlookAddIn.Settings.ShowSideBarAtStartup = value; }
        }

        /// <summary>
        /// No range check is made here; whatever int is set is stored as given.
        /// </summary>
        public override int CrmEventAge
        {
            get { return CRMOutlookAddIn.Settings.CrmEventAge; }
            set { CRMOutlookAddIn.Settings.CrmEventAge =value; }
        }

        public override int AutoSyncCalendarInterval
        {
            get { return CRMOutlookAddIn.Settings.AutoSyncCalendarInterval; }
            set { CRMOutlookAddIn.Settings.AutoSyncCalendarInterval = value; }
        }

        public override string CrmContactFolder
        {
            get { return CRMOutlookAddIn.Settings.CrmContactFolder; }
            set { CRMOutlookAddIn.Settings.CrmContactFolder = value; }
        }

        public override string CrmCalendarFolder
        {
            get { return CRMOutlookAddIn.Settings.CrmCalendarFolder; }
            set { CRMOutlookAddIn.Settings.CrmCalendarFolder = value; }
        }

        public override List<string> FoldersToSync
        {
            get { return CRMOutlookAddIn.Settings.FoldersToSync; }
            set { CRMOutlookAddIn.Settings.FoldersToSync = value;}
        }

        public override bool AutoSyncAllEmailsIfContactAppearsInCRM
        {
            get { return CRMOutlookAddIn.Settings.AutoSyncAllEmailsIfContactAppearsInCRM; }
            set { CRMOutlookAddIn.Settings.AutoSyncAllEmailsIfContactAppearsInCRM = value; }
        }

        public override bool AutoSyncEmailsWithTrackingID
        {
            get { return CRMOutlookAddIn.Settings.AutoSyncEmailsWithTrackingID; }
            set { CRMOutlookAddIn.Settings.AutoSyncEmailsWithTrackingID = value; }
        }

        public override bool AutoSyncCompleteEmailConversation
        {
            get { return CRMOutlookAddIn.Settings.AutoSyncCompleteEmailConversation; }
            set { CRMOutlookAddIn.Settings.AutoSyncCompleteEmailConversation = value; }
        }

        public override bool AutoSyncEmailFolders
        {
            get { return CRMOutlookAddIn.Settings.AutoSyncEmailFolders; }
            set { CRMOutlookAddIn.Settings.AutoSyncEmailFolders = value; }
        }

        public override List<string> EmailFoldersForAutoSync
        {
            get { return CRMOutlookAddIn.Settings.EmailFoldersForAutoSync; }
            set { CRMOutlookAddIn.Settings.EmailFoldersForAutoSync = value; }
        }

        /// <summary>
        /// Parses the stored JSON dynamically, reading a Key member as a Guid and a Value member as
        /// its string form. For example, text that SetDefaultDatabase wrote for a pair named
        /// "Sales" comes back as that Guid and "Sales".
        /// </summary>
        protected override KeyValuePair<Guid, string>? GetDefaultDatabase()
        {
            KeyValuePair<Guid, string>? result = null;
            var settingElements = CRMOutlookAddIn.Settings.DefaultDatabase;
            try
            {
                // The JSON text null deserializes to null, which is how a cleared default, written
                // as null by SetDefaultDatabase, reads back as no default.
                dynamic deserializeObject = JsonConvert.DeserializeObject(settingElements);
                if (deserializeObject != null)
                {
                    result = new KeyValuePair<Guid, string>(
                        (Guid)deserializeObject.Key,
                        deserializeObject.Value.ToString());
                }
            }
            catch{}

            // A parse failure, missing member or non-Guid key is swallowed by the empty catch and
            // leaves result null, so callers cannot tell bad data from no default.
            return result;
        }

        protected override void SetDefaultDatabase(KeyValuePair<Guid, string>? value)
        {
            // A null value serializes to the JSON literal null; a pair serializes as an object
            // with Key and Value, the shape GetDefaultDatabase reads.
            CRMOutlookAddIn.Settings.DefaultDatabase = JsonConvert.SerializeObject(value);
        }
    }
}
