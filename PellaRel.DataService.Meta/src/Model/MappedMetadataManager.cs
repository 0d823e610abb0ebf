/*
 * Hands out one mapped metadata provider per database context, keyed by the context guid and
 * created lazily on first request. All dictionary access is serialized through a single static
 * lock. When MetaManager.IsWebCRM is set, any already-cached provider is reused across contexts.
 * Otherwise, each context's entry is dropped when DatabaseManager releases that context's
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Common;
using PellaRel.DataService.Meta.Abstract;
using PellaRel.Studio.Meta;


namespace PellaRel.DataService.Meta.Model
{
    public class MappedMetadataManager
    {
        /// <summary>
        /// Keyed by DatabaseManager.GetContextGuid(); every read or write happens under locker.
        /// </summary>
        private static Dictionary<Guid, IMappedMetadataProvider> providers = new Dictionary<Guid, IMappedMetadataProvider>();
        private static object locker = new object();

        static MappedMetadataManager()
        {
            // Subscribed once, the first time the type is used.
            DatabaseManager.ReleasingResourcesRelatedToContext += DatabaseManager_ReleasingResourcesRelatedToContext;
        }

        private static void DatabaseManager_ReleasingResourcesRelatedToContext(DatabaseContext databaseContext)
        {
            lock (locker)
            {
                Log.LogMessage("MappedMetadataManager. CacheManager");
                // In web CRM mode entries are kept, because one provider is reused across
                // contexts.
                if (!MetaManager.IsWebCRM)
                    DatabaseManager.RemoveContextGuidItemFromDictionary(providers, databaseContext);
            }
        }


        private static IMappedMetadataProvider GetOrCreateProviderForCurrentMetaProvider()
        {
            IMappedMetadataProvider provider = null;
            try
            {
                lock (locker)
                {
                    var contextGuid = DatabaseManager.GetContextGuid();
                    if (!providers.ContainsKey(contextGuid))
                    {
                        if (MetaManager.IsWebCRM)
                        {
                            // With web CRM, an existing provider for another context is returned
                            // without adding an entry for this context.
                            provider = providers.Values.FirstOrDefault();
                            if (provider != null)
                                return provider;
                        }
                        provider = new MappedMetadataProvider();
                        providers.Add(contextGuid, provider);
                    }
                    else
                        provider = providers[contextGuid];
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so Provider can return null.
                Log.LogException(ex);
            }
            return provider;
        }

        public static IMappedMetadataProvider Provider
        {
            get
            {
                return GetOrCreateProviderForCurrentMetaProvider();
            }
        }
    }
}
