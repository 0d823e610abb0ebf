/*
 * Resolves dictionary values, and records of other sources, to their "$uri" through the data
 * service. Whole result sets are cached in a static dictionary shared by every instance, keyed by
 * database plus set or source name. One GetUri derives the dictionary set name from a system code
 * prefix, loads that set with its expanded Values once, and picks the value with the matching
 * SystemCode. The other loads the id and one key field of every record of a source once and picks
 * the record whose key field text equals the given value. Both return null when no entry matches,
 * and throw when the load returns no usable rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using Newtonsoft.Json;
using Ninject;

namespace PellaRel.Addin.Outlook.Storage.Crm.Cache
{
    /// <summary>
    /// Кэш справочников.
    /// </summary>
    class DictionaryCache : IDictionaryCache
    {
        /// <summary>
        /// Кэш.
        /// </summary>
        private static readonly ConcurrentDictionary<string, dynamic> cache = new ConcurrentDictionary<string, dynamic>();

        /// <summary>
        /// Регулярка для разбора кода записи справочника.
        /// </summary>
        private readonly Regex reDicrionarySet = new Regex("^([A-Z_]+)_");
        
        /// <summary>
        /// Клиент к сервису данных.
        /// </summary>
        private readonly IDataServiceClient dataServiceClient;

        /// <summary>
        /// Конструктор для инстанцирования через IoC уровень.
        /// </summary>
        [Inject]
        public DictionaryCache(IDataServiceClient dataServiceClient)
        {
            this.dataServiceClient = dataServiceClient;
        }

        public string GetUri(string databaseGuid, string systemCode)
        {
            // The greedy group keeps everything before the last underscore of the leading
            // upper-case run, so "ORDER_STATUS_NEW" gives the set "ORDER_STATUS".
            var dictionarySetName = reDicrionarySet.Match(systemCode).Groups[1].Value;
            var cacheKey = GetCacheKey(databaseGuid, dictionarySetName);
            // All codes of one set share a cache entry, so "ORDER_STATUS_NEW" and
            // "ORDER_STATUS_DONE" both resolve from a single request.
            if (!cache.TryGetValue(cacheKey, out var source))
            {
                var queryCondition = $"$filter=DictionarySetName eq '{dictionarySetName.EscapeNotSupportedChars()}'&$select=Values,Values/SystemCode&$expand=Values";

                var resultList = JsonConvert
                    .DeserializeObject<List<ExpandoObject>>(dataServiceClient.GetData(databaseGuid, null, "DictionarySet", queryCondition));

                // The filter must match exactly one set; otherwise nothing is cached and the call
                // throws.
                if (resultList.Count == 1)
                {
                    source = resultList[0];
                    cache.TryAdd(cacheKey, source);
                }
                else
                {
                    throw new Exception($"Failed to load the dictionary set '{cacheKey}'");
                }
            }

            // SystemCode is compared through dynamic, but "$uri" is read through the dictionary
            // interface because it is not a valid member name; an unknown code gives null.
            try
            {
                // Тут хак - пишем через dynamic, а читаем через интерфейсы.
                return (source.Values as IEnumerable<object>)
                    .Where(v => ((dynamic)v).SystemCode == systemCode)
                    .Select(v => (v as IDictionary<string, object>)["$uri"].ToString()).FirstOrDefault();
            }
            catch (System.InvalidOperationException)
            {
                throw new Exception($"Failed to get the dictionary value '{systemCode}'.");
            }
        }

        public string GetUri(string databaseGuid, string sourceName, string keyFieldName, string keyFieldValue)
        {
            // The key includes keyFieldName, so each key field of the same source is loaded and
            // cached separately.
            var cacheKey = GetCacheKey(databaseGuid, $"{sourceName}|{keyFieldName}");
            if (!cache.TryGetValue(cacheKey, out var source))
            {
                // No filter is sent: the whole source is fetched once and searched in memory, so
                // later lookups of other values of the same key field need no request.
                var queryCondition = $"$select=id,{keyFieldName}";

                var resultList = JsonConvert
                    .DeserializeObject<List<ExpandoObject>>(dataServiceClient.GetData(databaseGuid, null, sourceName, queryCondition));
                // An empty source throws instead of caching an empty list, so it is requested
                // again on the next call.
                if (resultList.Count > 0)
                {
                    // The list itself is cached, unlike the set method, which caches the single
                    // record.
                    cache.TryAdd(cacheKey, resultList);
                    source = resultList;
                }
                else
                {
                    throw new Exception($"Failed to load data from the source '{sourceName}'");
                }
            }

            try
            {
                // Values are compared as text by exact match, so a numeric field 42 matches "42"
                // but not "042".
                return (source as IEnumerable<object>)
                    .Where(v => (v as IDictionary<string, object>)[keyFieldName].ToString() == keyFieldValue)
                    .Select(v => (v as IDictionary<string, object>)["$uri"].ToString()).FirstOrDefault();
            }
            catch (System.InvalidOperationException)
            {
                throw new Exception($"Failed to get the value '{keyFieldValue}' from the source '{sourceName}'.");
            }
        }

        /// <summary>
        /// Сформировать ключ из кода БД и кода справочного набора.
        /// </summary>
        private string GetCacheKey(string databaseGuid, string setName)
        {
            // The set name can itself be composite: the source lookup passes "Contact|Email" for
            // database "db1", giving the key "db1_Contact|Email".
            return $"{databaseGuid}_{setName}";
        }
    }
}
