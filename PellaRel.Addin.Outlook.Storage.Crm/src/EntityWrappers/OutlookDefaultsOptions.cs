/*
 * Caches two per-database Outlook default flags read from a data service, refreshing each
 * database's values at most once per 60 seconds. Both public getters call ReLoadOptions first and
 * then read the cached value for that database's key. ReLoadOptions holds a single static lock
 * while it checks the last load time and, when that time is stale or missing, fetches both flags
 * in one call. The caches are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using Newtonsoft.Json;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers
{
    public class OutlookDefaultsOptions
    {
        /// <summary>
        /// Keyed by GetDatabaseKey's result, so a null or empty database guid shares one entry
        /// under the "EMPTY" key.
        /// </summary>
        private static readonly Dictionary<string, DateTime?> lastReLoadTimes = new Dictionary<string, DateTime?>();
        private static readonly object reloaderLocker = new object();

        private static readonly Dictionary<string, bool> dontAllowSyncToContactsThatDoesNotExistInCRM =
            new Dictionary<string, bool>();
        private static readonly Dictionary<string, bool> dontAllowLinkADomainNameToACompany =
            new Dictionary<string, bool>();

        private const string EMPTY_DATABASE_KEY = "EMPTY";

        private readonly IDataServiceClient dataServiceClient;

        internal OutlookDefaultsOptions(IDataServiceClient dataServiceClient)
        {
            this.dataServiceClient = dataServiceClient;
        }
        public bool GetDontAllowSyncToContactsThatDoesNotExistInCRM(string databaseGuid)
        {
            ReLoadOptions(databaseGuid);
            return dontAllowSyncToContactsThatDoesNotExistInCRM[GetDatabaseKey(databaseGuid)];
        }
        public bool GetDontAllowLinkADomainNameToACompany(string databaseGuid)
        {
            ReLoadOptions(databaseGuid);
            return dontAllowLinkADomainNameToACompany[GetDatabaseKey(databaseGuid)];
        }
        
        private void ReLoadOptions(string databaseGuid)
        {
            lock (reloaderLocker)
            {
                var checkKey = GetDatabaseKey(databaseGuid);
                // A missing key yields null, which forces a load on the first call for that
                // database.
                var lastReloadTime = lastReLoadTimes.ContainsKey(checkKey) ? lastReLoadTimes[checkKey] : null;
                // Example: loaded at 10:00:00, asked at 10:00:45 (45 seconds) returns cached
                // values; asked at 10:01:01 (61 seconds) reloads.
                if (lastReloadTime.HasValue && DateTime.Now.Subtract(lastReloadTime.Value).TotalSeconds <= 60)
                    return;
                // Only the first element of the returned array is used.
                var result = JsonConvert.DeserializeObject<dynamic[]>(
                    dataServiceClient.GetData(
                        databaseGuid, null, "StudioOptionOutlookDefaults",
                        "$select=OutlookDefaultsDontAllowSyncToContactsNotExistInCrm,OutlookDefaultsDontAllowLinkADomainNameToACompany"))[0];
                dontAllowSyncToContactsThatDoesNotExistInCRM[checkKey] =
                    Utils.ToBool(result.OutlookDefaultsDontAllowSyncToContactsNotExistInCrm, false);
                dontAllowLinkADomainNameToACompany[checkKey] =
                    Utils.ToBool(result.OutlookDefaultsDontAllowLinkADomainNameToACompany, false);
                // Set only after both flags are stored, so if the fetch or parse throws, no time
                // is recorded and the next call tries again.
                lastReLoadTimes[checkKey] = DateTime.Now;
            }
        }

        private static string GetDatabaseKey(string databaseGuid)
        {
            if (!string.IsNullOrEmpty(databaseGuid))
                return databaseGuid;
            return EMPTY_DATABASE_KEY;
        }
    }
}
