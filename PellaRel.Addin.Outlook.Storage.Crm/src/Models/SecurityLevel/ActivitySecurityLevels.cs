/*
 * Caches the list of activity security levels for each database, using the repository base class
 * and its per-database locks. Load fills the cache from the service only when nothing is stored
 * yet. ParseFromJson replaces the cached list from a dictionary of numeric ids to names, building
 * each level's link from its id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel
{
    public class ActivitySecurityLevels : DatabaseContextRepository<List<ActivitySecurityLevel>>
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal ActivitySecurityLevels()
        {
        }

        internal void Load(IDataServiceClient dataServiceClient, string databaseGuid)
        {
            lock (GetLockerForDatabase(databaseGuid))
            {
                var securityLevels = GetFromRepository(databaseGuid);

                if (securityLevels == null)
                {
                    securityLevels = new List<ActivitySecurityLevel>();
                    try
                    {
                        // Requests only the Name field, ordered by id, so the cached list keeps
                        // the service's id order.
                        var crmSecurityLevels = dataServiceClient.GetData<CrmEntity>(databaseGuid, null,
                            "SecurityLevel", "$select=Name&$orderby=id");

                        foreach (var dictSecurityLevel in crmSecurityLevels)
                        {
                            securityLevels.Add(new ActivitySecurityLevel(dictSecurityLevel.Id, dictSecurityLevel.Name));
                        }
                    }
                    finally
                    {
                        // Runs even if the fetch throws, so an empty or partly filled list is
                        // cached. The exception still propagates, and later calls find a non-null
                        // list and do not retry.
                        AddOrUpdateToRepository(databaseGuid, securityLevels);
                    }
                }
            }
        }

        public void ParseFromJson(IDataServiceClient dataServiceClient, string databaseGuid, IDictionary<string, object> securityLevelsJson)
        {
            try
            {
                // Keys are sorted as integers, so "10" comes after "2". A non-numeric key or a
                // null value throws, and ToList forces that inside the try.
                var crmSecurityLevels = securityLevelsJson.OrderBy(sl => int.Parse(sl.Key)).Select(sl =>
                    {
                        string id = sl.Key.ToString();
                        return new ActivitySecurityLevel(
                            dataServiceClient.CreateObjectLink("SecurityLevel", id).AbsoluteUri,
                            sl.Value.ToString());
                    }).ToList();

                AddOrUpdateToRepository(databaseGuid, crmSecurityLevels);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Any failure leaves an empty list cached, not the previous one.
                AddOrUpdateToRepository(databaseGuid, new List<ActivitySecurityLevel>());
            }
        }
    }
}
