using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using log4net;
using PellaRel.Common;

namespace CRMOutlookAddIn
{
    public static class Settings
    {
        /// <summary>
        /// The registry key of the add-in settings.
        /// </summary>
        private const string PELLAREL_ADDIN_REGKEY = "Software\\PellaRel\\Outlook Add-in";
        /// <summary>
        /// The log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The key and iv.
        /// </summary>
        private static String key = "KEY_PLACEHOLDER_24_CHARS", iv = "IV_PLACE";
        /// <summary>
        /// The provider name.
        /// </summary>
        public static String ProviderName = String.Empty;
        /// <summary>
        /// The user name.
        /// </summary>
        public static String UserName = String.Empty;
        /// <summary>
        /// The user password.
        /// </summary>
        public static String UserPassword = String.Empty;
        /// <summary>
        /// The connection name.
        /// </summary>
        public static String ConnectionName = String.Empty;
        /// <summary>
        /// The address.
        /// </summary>
        private static String dataServiceUrl = String.Empty;
        /// <summary>
        /// The auto synch.
        /// </summary>
        public static Boolean AutoSynch = false;
        /// <summary>
        /// The ones way synch.
        /// </summary>
        public static Boolean UseOneWayCalendarSync = false, UseOneWayContactSync = false;
        /// <summary>
        /// The dont ask to link to existing records or create duplicates.
        /// </summary>
        public static Boolean DontAllowSyncToContactsThatDoesNotExistInCRM = false, DontAllowLinkADomainNameToACompany = false;
        /// <summary>
        /// The is scan performed.
        /// </summary>
        public static Boolean IsScanPerformed = false, ShowSideBarAtStartup = true;
        /// <summary>
        /// The age of events that should be synchronized to CRM
        /// </summary>
        public static Int32 CrmEventAge = 0;
        /// <summary>
        /// The interval of the automatic calendar synchronization.
        /// </summary>
        public static Int32 AutoSyncCalendarInterval = 0;
        /// <summary>
        /// The crm contact folder.
        /// </summary>
        /// <value>
        /// The crm contact folder.
        /// </value>
        public static String CrmContactFolder = String.Empty, CrmCalendarFolder = String.Empty;
        /// <summary>
        /// The folders to sync on scan.
        /// </summary>
        public static List<String> FoldersToSync = new List<String>();
        /// <summary>
        /// The auto synх emails settings.
        /// </summary>
        public static Boolean AutoSyncAllEmailsIfContactAppearsInCRM = false,
            AutoSyncEmailsWithTrackingID = true,
            AutoSyncCompleteEmailConversation = false,
            AutoSyncEmailFolders = false;
        /// <summary>
        /// The email folders names for auto synх.
        /// </summary>
        public static List<String> EmailFoldersForAutoSync = new List<String>();
        public static String DefaultDatabase = String.Empty;
        public const string DataServiceUrlWebLocal = "http://localhost:52265/";
        public const string DataServiceUrlWebDev = "https://dev-dataservice.example/";        
        public const string DataServiceUrlWebLive = "https://ds.pellarel.com/";

        public static string DataServiceUrl
        {
            // In the web version the registry value is ignored and the address comes from the
            // add-in's .config ("dataServiceUrl", else the local one), so a wrong value saved in the
            // registry cannot redirect it.
            get 
            {
                // Return the web data service URL without displaying it on the UI, 
                // this guarantees that the web version will always use the correct data service URL even if the 
                // user has the incorrect DatSeviceURL in the registry:
                if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
                {
                    return ConfigurationManager.AppSettings["dataServiceUrl"] ?? DataServiceUrlWebLocal;
                };
                return Settings.dataServiceUrl;
            }
            set
            {
                Settings.dataServiceUrl = value;
            }
        }
        /// <summary>
        /// Gets the synchronize calendar.
        /// </summary>
        /// <value>
        /// The synchronize calendar.
        /// </value>
        public static Boolean SyncCalendar { get { return CrmEventAge > 0; } }
        /// <summary>
        /// Gets the connection string.
        /// </summary>
        /// <value>
        /// The connection string.
        /// </value>
        public static String ConnectionString { get { return GetConnectionStringByName(Settings.ConnectionName); } }
        /// <summary>
        /// The maximum number of rows to display at a time in the Communication Log and the browser.
        /// </summary>
        public static int MaxRowNumberInBrowser
        {
            get
            {
                // The section is read afresh on every access, because ConfigFile opens the user
                // config file each time it is read.
                var metadataOverride = ConfigFile.GetSection("MetaData.Override") as AppSettingsSection;
                if (metadataOverride.IsNull())
                {
                    throw new Exception("Failed to get the metadata override config section.");
                }
                if (metadataOverride.Settings["BrowserOptions.RowsToRead"].IsNull())
                {
                    // 500 rows is used when the setting is missing, and also when its value is not
                    // a valid number.
                    return 500;
                }
                return metadataOverride.Settings["BrowserOptions.RowsToRead"].Value.ToInt(500);
            }
        }

        /// <summary>
        /// Gets the config file.
        /// </summary>
        /// <value>
        /// The config file.
        /// </value>
        public static Configuration ConfigFile
        {
            get
            {
                var value = ConfigurationManager.OpenMappedExeConfiguration(
                    new ExeConfigurationFileMap
                    {
                        ExeConfigFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), GetFromRegistry("CompanyName") + "\\" + GetFromRegistry("ProductName") + "\\user.config")
                    },
                    ConfigurationUserLevel.None);
                if (value.IsNull()) { throw new Exception("Failed to load the user config file."); }
                return value;
            }
        }


        #region Internal methods
        /// <summary>
        /// Gets from registry.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Failed to read data from registry.</exception>
        private static String GetFromRegistry(String name)
        {
            try
            {
                RegistryKey key = Settings.GetRegkeyForCurrentUser(false),
                    machineKey = Settings.GetRegkeyForLocalMachine();
                // A per-user value wins whenever the name exists under the user key, even when it
                // is empty; the machine-wide value is read only when the name is absent, and a
                // missing machine key gives an empty string.
                if (key.GetValueNames().Where(s => s.Equals(name)).Count() > 0) { return Utils.ToString(key.GetValue(name)); }
                if (machineKey == null) { return String.Empty; }
                return Utils.ToString(machineKey.GetValue(name));
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // The original exception is only logged; callers get a generic message, so the log
                // holds the actual cause.
                throw new Exception("Failed to read data from registry.");
            }
        }
        /// <summary>
        /// Sets in registry.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="System.Exception">Failed to write data to registry.</exception>
        private static void SetInRegistry(String name, String value)
        {
            try { Settings.GetRegkeyForCurrentUser(true).SetValue(name, value); }
            catch (Exception ex)
            {
                log.Error(ex);
                throw new Exception("Failed to write data to registry.");
            }
        }
        /// <summary>
        /// Gets the regkey for current user.
        /// </summary>
        /// <param name="toWrite">if set to <c>true</c> [to write].</param>
        /// <returns></returns>
        private static RegistryKey GetRegkeyForCurrentUser(Boolean toWrite)
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(
                 PELLAREL_ADDIN_REGKEY,
                 toWrite);
            // The key is created when it cannot be opened, so callers never get null here and
            // GetValueNames can be called on the result without a check.
            if (regKey.IsNull() && regKey.IsNull()) { regKey = Registry.CurrentUser.CreateSubKey(PELLAREL_ADDIN_REGKEY); }
            return regKey;
        }
        /// <summary>
        /// Gets the regkey for local machine.
        /// </summary>
        /// <returns></returns>
        private static RegistryKey GetRegkeyForLocalMachine()
        {
            return Registry.LocalMachine.OpenSubKey(PELLAREL_ADDIN_REGKEY);
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Loads data from registry.
        /// </summary>
        public static void LoadDataFromRegistry()
        {
            // Nothing is loaded when neither a machine-wide key nor any per-user value exists, so
            // a first run keeps the field defaults, for example ShowSideBarAtStartup stays true
            // and AutoSyncEmailsWithTrackingID stays true.
            if (GetRegkeyForLocalMachine() == null && GetRegkeyForCurrentUser(false).GetValueNames().Length == 0) { return; }
            Settings.ConnectionName = Settings.GetFromRegistry("ConnectionName");
            // The registry name depends on IsWebVersion, so the web and desktop versions keep
            // separate values side by side under the same key.
            Settings.DataServiceUrl = Settings.GetFromRegistry(GetDataServiceUrlRegistryKey());
            Settings.ProviderName = Settings.GetFromRegistry("ProviderName");
            Settings.UserName = Settings.GetFromRegistry(GetUserNameRegistryKey());
            // The password is stored only in encrypted form; it is decrypted with the same key and
            // IV bytes that SaveDataToRegistry uses to encrypt it, so changing either value makes
            // every stored password unreadable.
            Settings.UserPassword = Utils.DecryptString(GetFromRegistry(GetUserPasswordRegistryKey()), Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes(iv));
            Settings.AutoSynch = Settings.GetFromRegistry(GetAutoSynchRegistryKey()).ToBool();
            Settings.UseOneWayCalendarSync = Settings.GetFromRegistry("UseOneWayCalendarSync").ToBool();
            Settings.UseOneWayContactSync = Settings.GetFromRegistry("UseOneWayContactSync").ToBool();
            Settings.DontAllowSyncToContactsThatDoesNotExistInCRM = Settings.GetFromRegistry("DontAllowSyncToContactsThatDoesNotExistInCRM").ToBool();
            Settings.DontAllowLinkADomainNameToACompany = Settings.GetFromRegistry("DontAllowLinkADomainNameToACompany").ToBool();
            Settings.IsScanPerformed = Settings.GetFromRegistry("IsScanPerformed").ToBool();
            // Defaults to true when the value is missing, matching the field default; the other
            // flags fall back to false unless a default is given.
            Settings.ShowSideBarAtStartup = Settings.GetFromRegistry("ShowSideBarAtStartup").ToBool(true);
            Settings.CrmEventAge = Settings.GetFromRegistry("CrmEventAge").ToInt();
            Settings.AutoSyncCalendarInterval = Settings.GetFromRegistry(GetAutoSyncCalendarIntervalRegistryKey()).ToInt();
            Settings.CrmContactFolder = Settings.GetFromRegistry("CrmContactFolder").ToString();
            Settings.CrmCalendarFolder = Settings.GetFromRegistry("CrmCalendarFolder").ToString();
            // An empty registry value splits into a list holding one empty string, not an empty
            // list, so callers may see a single blank folder name.
            Settings.FoldersToSync = Settings.GetFromRegistry("FoldersToSync").ToString().Split(';').ToList();
            Settings.AutoSyncAllEmailsIfContactAppearsInCRM = Settings.GetFromRegistry("AutoSyncAllEmailsIfContactAppearsInCRM").ToBool(false);
            Settings.AutoSyncEmailsWithTrackingID = Settings.GetFromRegistry("AutoSyncEmailsWithTrackingID").ToBool(true);
            Settings.AutoSyncCompleteEmailConversation = Settings.GetFromRegistry("AutoSyncCompleteEmailConversation").ToBool(false);
            Settings.AutoSyncEmailFolders = Settings.GetFromRegistry("AutoSyncEmailFolders").ToBool(false);
            Settings.EmailFoldersForAutoSync = Settings.GetFromRegistry("EmailFoldersForAutoSync").ToString().Split(';').ToList();
            Settings.DefaultDatabase = Settings.GetFromRegistry(GetDefaultDatabaseRegistryKey()).ToString();
        }
        /// <summary>
        /// Saves the data to registry.
        /// </summary>
        public static void SaveDataToRegistry()
        {
            log.Debug("Saving settings...");
            Settings.SetInRegistry("ConnectionName", Settings.ConnectionName);
            // In the web version this writes the live address returned by the getter, not the
            // value that was loaded from the registry.
            Settings.SetInRegistry(GetDataServiceUrlRegistryKey(), Settings.DataServiceUrl);
            Settings.SetInRegistry("ProviderName", Settings.ProviderName);
            Settings.SetInRegistry(GetUserNameRegistryKey(), Settings.UserName);
            // Encrypted with the key and IV that LoadDataFromRegistry uses to decrypt.
            Settings.SetInRegistry(GetUserPasswordRegistryKey(), Settings.UserPassword.EncryptString(Encoding.ASCII.GetBytes(key), Encoding.ASCII.GetBytes(iv)));
            Settings.SetInRegistry(GetAutoSynchRegistryKey(), Settings.AutoSynch.ToString());
            Settings.SetInRegistry("UseOneWayCalendarSync", Settings.UseOneWayCalendarSync.ToString());
            Settings.SetInRegistry("UseOneWayContactSync", Settings.UseOneWayContactSync.ToString());
            Settings.SetInRegistry("DontAllowSyncToContactsThatDoesNotExistInCRM", Settings.DontAllowSyncToContactsThatDoesNotExistInCRM.ToString());
            Settings.SetInRegistry("DontAllowLinkADomainNameToACompany", Settings.DontAllowLinkADomainNameToACompany.ToString());
            Settings.SetInRegistry("IsScanPerformed", Settings.IsScanPerformed.ToString());
            Settings.SetInRegistry("ShowSideBarAtStartup", Settings.ShowSideBarAtStartup.ToString());
            Settings.SetInRegistry("CrmEventAge", Settings.CrmEventAge.ToString());
            Settings.SetInRegistry(GetAutoSyncCalendarIntervalRegistryKey(), Settings.AutoSyncCalendarInterval.ToString());
            Settings.SetInRegistry("CrmContactFolder", Settings.CrmContactFolder);
            Settings.SetInRegistry("CrmCalendarFolder", Settings.CrmCalendarFolder);
            // The list is joined with ';' to match the Split in LoadDataFromRegistry; a folder
            // name containing ';' would come back as two entries. An empty list is written as an
            // empty string because Aggregate throws on an empty sequence.
            Settings.SetInRegistry("FoldersToSync", Settings.FoldersToSync.Count == 0 ? String.Empty : Settings.FoldersToSync.Aggregate((result, next) => result + ";" + next));
            Settings.SetInRegistry("AutoSyncAllEmailsIfContactAppearsInCRM", Settings.AutoSyncAllEmailsIfContactAppearsInCRM.ToString());
            Settings.SetInRegistry("AutoSyncEmailsWithTrackingID", Settings.AutoSyncEmailsWithTrackingID.ToString());
            Settings.SetInRegistry("AutoSyncCompleteEmailConversation", Settings.AutoSyncCompleteEmailConversation.ToString());
            Settings.SetInRegistry("AutoSyncEmailFolders", Settings.AutoSyncEmailFolders.ToString());
            // Uses the same ';' joining and empty-list rule as FoldersToSync above.
            Settings.SetInRegistry("EmailFoldersForAutoSync", Settings.EmailFoldersForAutoSync.Count == 0 ? String.Empty : Settings.EmailFoldersForAutoSync.Aggregate((result, next) => result + ";" + next));
            Settings.SetInRegistry(GetDefaultDatabaseRegistryKey(), Settings.DefaultDatabase.ToString());
            log.Debug("Settings are saved.");
        }
        /// <summary>
        /// Saves the message ids to registry.
        /// </summary>
        public static void SaveMessageIdsToRegisty(string messageIds)
        {
            Settings.SetInRegistry("MessageIdsToSync", messageIds);
        }
        /// <summary>
        /// Loads the message ids from registry.
        /// </summary>
        /// <returns></returns>
        public static string LoadMessageIdsFromRegistry()
        {
            // Any registry failure counts as "no stored ids", so callers always get a string and
            // never an exception.
            try { return Settings.GetFromRegistry("MessageIdsToSync"); }
            catch { return String.Empty; }
        }
        /// <summary>
        /// Gets the connection string by name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public static String GetConnectionStringByName(String name)
        {
            // Reads the named entry from the user config file and returns it decrypted. A name
            // that is not present in the file makes the indexer return null, and the call fails.
            return Utils.DecryptConnectionString(Settings.ConfigFile.ConnectionStrings.ConnectionStrings[name].ConnectionString);
        }                
        #endregion

        /// <summary>
        /// The web version stores this interval under its own name, so the two versions do not
        /// overwrite each other's setting.
        /// </summary>
        private static string GetAutoSyncCalendarIntervalRegistryKey()
        {
            if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
            {
                return "AutoSyncCalendarIntervalWeb";
            }
            return "AutoSyncCalendarInterval";
        }

        /// <summary>
        /// Uses a separate registry name for the web version, in the same way as the interval
        /// above.
        /// </summary>
        private static string GetAutoSynchRegistryKey()
        {
            if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
            {
                return "AutoSynchWeb";
            }
            return "AutoSynch";
        }

        private static string GetDataServiceUrlRegistryKey()
        {
            if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
            {
                return "DataServiceUrlWeb";
            }
            return "DataServiceUrl";
        }

        private static string GetDefaultDatabaseRegistryKey()
        {
            if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
            {
                return "DefaultDatabaseWeb";
            }
            return "DefaultDatabase";
        }

        private static string GetUserNameRegistryKey()
        {
            if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
            {
                return "UserNameWeb";
            }
            return "UserName";
        }

        /// <summary>
        /// The web and desktop versions keep their encrypted passwords under separate names.
        /// </summary>
        private static string GetUserPasswordRegistryKey()
        {
            if (PellaRel.Addin.Outlook.Common.Settings.IsWebVersion)
            {
                return "UserPasswordWeb";
            }
            return "UserPassword";
        }
    }
}
