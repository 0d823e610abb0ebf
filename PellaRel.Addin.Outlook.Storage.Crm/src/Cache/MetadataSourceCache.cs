/*
 * Holds mapped metadata sources per database, fetched by URI through a data service client and
 * kept in memory, and persists the whole map as JSON in a file inside the given directory. Load
 * replaces the map from that file, first writing the file from an embedded resource when it is
 * absent; Save writes the map back. Init resets a database's entries and records its source URI
 * list and change date, which GetMetadataSourceList and GetLastChangedOn return. GetMetadataByUri
 * delegates to the per-database MetadataSourceCacheDatabase, which calls the client on a miss,
 * after seeding an empty database from another cached one when one is large enough.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PellaRel.Addin.Outlook.Storage.Crm.Cache
{
    internal class MetadataSourceCache
    {
        private const string storageFileName = "metadataSourceCache.dat";

        private string storageFile;

        /// <summary>
        /// Held through a WeakReference so this cache does not keep the client alive; once the
        /// client is collected the getter returns null.
        /// </summary>
        private WeakReference crmClient;
        internal DataServiceClient CrmClient
        {
            get
            {
                if (!crmClient.IsAlive)
                {
                    return null;
                }

                return crmClient.Target as DataServiceClient;
            }
            set
            {
                crmClient = new WeakReference(value);
            }
        }

        /// <summary>
        /// Keyed by database id; Load replaces this whole dictionary with the deserialized one.
        /// </summary>
        private ConcurrentDictionary<string, MetadataSourceCacheDatabase> cacheDatabaseGuidAndSources =
            new ConcurrentDictionary<string, MetadataSourceCacheDatabase>();

        public MetadataSourceCache(string storageDirectory)
        {
            storageFile = Path.Combine(storageDirectory, storageFileName);
        }

        public void Load()
        {
            // Clearing first means that a missing or unreadable file leaves an empty map, not the
            // previous contents.
            cacheDatabaseGuidAndSources.Clear();

            //Если файла нет - нужно его создать, достав из ресурсов
            if (!File.Exists(storageFile))
            {
                // The embedded resource is looked up under the namespace prefix plus the storage
                // file name.
                var resourceName = "PellaRel.Addin.Outlook.Storage.Crm." + storageFileName;

                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var result = reader.ReadToEnd();

                        // A failed write is only logged; the existence check below then decides
                        // whether anything is read.
                        try
                        {
                            var dir = Path.GetDirectoryName(storageFile);
                            if (!Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }

                            File.WriteAllText(storageFile, result);
                        }
                        catch (Exception e)
                        {
                            log.Error(e);
                        }
                    }
                }
            }

            //Если после распаковки ресурса файл все равно не появился, то ничего делать не нужно
            if (File.Exists(storageFile))
            {
                try
                {
                    var text = File.ReadAllText(storageFile);
                    cacheDatabaseGuidAndSources =
                        JsonConvert.DeserializeObject<ConcurrentDictionary<string, MetadataSourceCacheDatabase>>(text);
                }
                catch (Exception e)
                {
                    // A read or parse failure is logged, and the map stays empty from the Clear
                    // above.
                    log.Error(e);
                }
            }
        }

        public void Save()
        {
            try
            {
                // Sources, LastChangedOn and every cached metadata object go into the file;
                // failures are logged, not thrown.
                File.WriteAllText(storageFile, JsonConvert.SerializeObject(cacheDatabaseGuidAndSources));
            }
            catch (Exception e)
            {
                log.Error(e);
            }
        }

        public PellaRel.DataService.Meta.Model.Elements.MappedMetadataSource GetMetadataByUri(string databaseGuid, string uri)
        {
            MetadataSourceCacheDatabase mSCDatabase = null;

            // An unknown database gets an empty entry that stays in the map and is saved with it.
            if (!cacheDatabaseGuidAndSources.TryGetValue(databaseGuid, out mSCDatabase))
            {
                mSCDatabase = new MetadataSourceCacheDatabase(databaseGuid);

                cacheDatabaseGuidAndSources.TryAdd(databaseGuid, mSCDatabase);
            }

            // A new or empty database is seeded from the first database that has more than 300
            // cached entries. Entries are matched by path and query, ignoring host, so metadata
            // cached for one server is reused for another. Without such a database nothing is seeded.
            if (mSCDatabase.CacheNameAndSource.Count == 0 && cacheDatabaseGuidAndSources.Any(cd => cd.Value.CacheNameAndSource.Count > 300))
            {
                //Ищем список ID в запросы у которых адреса не равны и добавляем ссылки на закэшированные объекты в новом кэше
                var dictionaryConfiguration = cacheDatabaseGuidAndSources.Where(cd => cd.Value.CacheNameAndSource.Count > 300).First();
                foreach (var keyItemMS in dictionaryConfiguration.Value.CacheNameAndSource)
                {
                    var uriFromCache = new Uri(keyItemMS.Key);

                    var pathAndQueryFromCache = uriFromCache.PathAndQuery; // Разбор адреса

                    var uriUndefined = mSCDatabase.Sources.Where(s => s.EndsWith(pathAndQueryFromCache)).FirstOrDefault();

                    if (uriUndefined != null)
                    {
                        mSCDatabase.CacheNameAndSource.TryAdd(uriUndefined, keyItemMS.Value);
                    }
                }

                // The change date is set after seeding whether or not any entry matched.
                mSCDatabase.LastChangedOn = new DateTime(2031, 1, 1); //Подставляем максимальную дату
            }

            // The client is read at call time, so it is null if it was never set or has been
            // collected.
            return mSCDatabase.GetMetadataByUri(CrmClient, databaseGuid, uri);
        }

        /// <summary>
        /// An existing entry is cleared in place rather than replaced, so the same instance keeps
        /// serving; the caller's list becomes Sources itself.
        /// </summary>
        public void Init(string databaseGuid, List<string> sources, DateTime lastChangedOn)
        {
            MetadataSourceCacheDatabase mSCDatabase = null;

            if (cacheDatabaseGuidAndSources.ContainsKey(databaseGuid))
            {
                mSCDatabase = cacheDatabaseGuidAndSources[databaseGuid];

                mSCDatabase.Clear();
            }
            else
            {
                mSCDatabase = new MetadataSourceCacheDatabase(databaseGuid);

                cacheDatabaseGuidAndSources[databaseGuid] = mSCDatabase;
            }

            mSCDatabase.Sources = sources;
            mSCDatabase.LastChangedOn = lastChangedOn;
        }

        /// <summary>
        /// A known database returns its stored list itself, so changes made by the caller alter the
        /// cache; an unknown one gets a new empty list.
        /// </summary>
        public List<string> GetMetadataSourceList(string databaseGuid)
        {
            var sources = new List<string>();

            if (cacheDatabaseGuidAndSources.ContainsKey(databaseGuid))
            {
                sources = cacheDatabaseGuidAndSources[databaseGuid].Sources;
            }

            return sources;
        }

        /// <summary>
        /// Null means the database has no entry, as distinct from an entry without a date.
        /// </summary>
        public DateTime? GetLastChangedOn(string databaseGuid)
        {
            DateTime? lastChangedOn = null;

            if (cacheDatabaseGuidAndSources.ContainsKey(databaseGuid))
            {
                lastChangedOn = cacheDatabaseGuidAndSources[databaseGuid].LastChangedOn;
            }

            return lastChangedOn;
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static Regex reId = new Regex(@"\d+$");
    }

    /// <summary>
    /// Per-database state saved as part of the file: URI to metadata objects, the known source
    /// URIs, and the change date.
    /// </summary>
    internal class MetadataSourceCacheDatabase
    {
        public string DatabaseGuid { get; private set; }
        public DateTime? LastChangedOn { get; set; }

        public ConcurrentDictionary<string, PellaRel.DataService.Meta.Model.Elements.MappedMetadataSource> CacheNameAndSource { get; set; }

        public List<string> Sources { get; set; }

        public MetadataSourceCacheDatabase(string databaseGuid)
        {
            DatabaseGuid = databaseGuid;

            CacheNameAndSource = new ConcurrentDictionary<string, PellaRel.DataService.Meta.Model.Elements.MappedMetadataSource>();

            Sources = new List<string>();
        }

        /// <summary>
        /// LastChangedOn is left as is; Init sets it right after clearing.
        /// </summary>
        public void Clear()
        {
            CacheNameAndSource.Clear();

            Sources.Clear();
        }

        public PellaRel.DataService.Meta.Model.Elements.MappedMetadataSource GetMetadataByUri(DataServiceClient crmClient, string databaseGuid, string uri)
        {
            PellaRel.DataService.Meta.Model.Elements.MappedMetadataSource mappedMetadataSource = null;
            // On a miss the URI is requested with GET through the client and the parsed result is
            // stored; if another thread stored the same URI first, this call still returns its own
            // fetched object.
            if (!CacheNameAndSource.TryGetValue(uri, out mappedMetadataSource))
            {
                mappedMetadataSource = JsonConvert.DeserializeObject<PellaRel.DataService.Meta.Model.Elements.MappedMetadataSource>(crmClient.SendRequest(databaseGuid, null, "GET", uri, string.Empty, null, false));
                CacheNameAndSource.TryAdd(uri, mappedMetadataSource);
            }

            return mappedMetadataSource;
        }
    }
}
