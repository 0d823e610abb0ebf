/*
 * Resolves a country name to its "$uri" in a given database through the data service. The record
 * found is cached in a static dictionary shared by every instance, keyed by database and country
 * name. On a miss it queries the Country source, filtered by the escaped name with two aliases
 * mapped to "United States", and caches the record only when exactly one row comes back; any other
 * count throws. The URI is then read from the cached record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using Newtonsoft.Json;
using Ninject;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Crm.Cache
{
    /// <summary>
    /// Кэш стран.
    /// </summary>
    public class CountryCache
    {
        /// <summary>
        /// Кэш.
        /// </summary>
        private static readonly ConcurrentDictionary<string, dynamic> cache =
            new ConcurrentDictionary<string, dynamic>();

        /// <summary>
        /// Клиент к сервису данных.
        /// </summary>
        private readonly IDataServiceClient dataServiceClient;

        /// <summary>
        /// Конструктор для инстанцирования через IoC уровень.
        /// </summary>
        [Inject]
        public CountryCache(IDataServiceClient dataServiceClient)
        {
            this.dataServiceClient = dataServiceClient;
        }

        public string GetUri(string databaseGuid, string countryName)
        {
            // The key uses the raw name, not the alias replacement, so "USA" and "United States"
            // are cached under separate keys for the same record, for example "db1_USA" and
            // "db1_United States".
            var cacheKey = GetCacheKey(databaseGuid, countryName);
            if (!cache.TryGetValue(cacheKey, out var source))
            {
                var countryNamePrepared = countryName.EscapeNotSupportedChars();

                // Костыль для случая ресурсных стран
                if (Utils.SameText(countryNamePrepared, "USA") ||
                    Utils.SameText(countryNamePrepared, "_United States of America"))
                {
                    countryNamePrepared = "United States";
                }

                var queryCondition = $"$filter=CountryName eq '{countryNamePrepared}'&$select=CountryName,IsoCode";
                var resultList = JsonConvert.DeserializeObject<List<ExpandoObject>>(dataServiceClient.GetData(databaseGuid, null, "Country", queryCondition));
                // Zero or several matching rows throw instead of picking one, and nothing is
                // cached, so the next call queries again.
                if (resultList.Count == 1)
                {
                    source = resultList[0];
                    // TryAdd leaves in place an entry another thread added meanwhile; the read
                    // below then uses whichever entry is stored.
                    cache.TryAdd(cacheKey, source);
                }
                else
                {
                    throw new Exception($"Failed to load the country '{cacheKey}'");
                }
            }

            try
            {
                // The cached ExpandoObject is read as a dictionary because "$uri" is not a valid
                // C# member name.
                var value = cache[cacheKey] as IDictionary<string, object>;
                return value["$uri"].ToString();
            }
            catch (InvalidOperationException)
            {
                throw new Exception($"Failed to get the country '{countryName}'.");
            }
        }

        private string GetCacheKey(string databaseGuid, string countryName)
        {
            return $"{databaseGuid}_{countryName}";
        }
    }
}
