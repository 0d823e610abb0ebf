/*
 * Keeps a process-wide registry of metadata providers keyed by name, creating each provider from
 * an assembly named in its settings text. Register builds and initializes a provider and stores it
 * under a key from GetContextBasedName. Get, UnRegister and the context-release handler find or
 * drop entries by that same key, and they touch the shared dictionary only inside providersLocker.
 * How the key is formed depends on IsWebCRM, which checks the database schema once and caches the
 * answer. RegisterDefault, Default and CheckIfMetadataChangedAndRefresh work on the entry named
 * DefaultProviderName.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
    public static class MetaManager
    {
        #region public

        public const string DefaultProviderName = "Default";

        public static MetaProvider Default
        {
            get
            {
                return GetDefault();
            }
        }

        /// <summary>
        /// True when the default connection's schema has no PASSHASH column in SYS_USER, that is,
        /// when the query does not yield 1. After the first successful check the answer is cached
        /// in isWebCRM. If no connection can be opened, the getter returns false without caching,
        /// so the next call checks again.
        /// </summary>
        public static bool IsWebCRM 
        { 
            get 
            {
                if (!isWebCRM.HasValue)
                {
                    // Temporarily solution. It should be here temporarily only.
                    using (var DBConnection = ConnectionManager.CreateAndOpenConnectionBasedOnDefault())
                    {
                        if (DBConnection == null)
                            return false;
                        using (var dbTransaction = DBConnection.GetTransaction())
                        {
                            isWebCRM = Utils.ToInt(dbTransaction.GetScalarFromQuery(@"
                                  SELECT 1 
                                    FROM information_schema.columns
                                   WHERE (table_name = 'SYS_USER')
                                     AND (column_name = 'PASSHASH')
                                ")) != 1;
                        }
                    }
                }
                return isWebCRM.Value; 
            }
        }


        /// <summary>
        /// Returns null when nothing is registered under the name's key. The lookup happens under
        /// providersLocker, and the provider's read lock is taken and released around the return.
        /// </summary>
        public static MetaProvider Get(string name)
        {
            MetaProvider provider = null;
            lock (providersLocker)
            {
                var contextBasedName = GetContextBasedName(name);
                if (providers.ContainsKey(contextBasedName))
                {
                    provider = providers[contextBasedName];
                }
                else
                {
                    return null;
                }
            }
            provider.MetaRefreshLocker.EnterReadLock();
            try
            {
                return provider;
            }
            finally
            {
                provider.MetaRefreshLocker.ExitReadLock();
            }
        }

        public static MetaProvider GetDefault()
        {
            return Get(DefaultProviderName);
        }

        public static MetaProvider Register(string name, string settings)
        {
            return Register(name, settings, null, false);
        }

        public static MetaProvider Register
            (string name, string settings, Action contextAssigner, bool skipUnknownSources = false)
        {
            return Register(name, string.Empty, settings, contextAssigner, skipUnknownSources);
        }

        public static MetaProvider Register(string name, string preferredPath, string settings)
        {
            return Register(name, preferredPath, settings, null, false);
        }

        /// <summary>
        /// Settings must contain an AssemblyFileName option, or this throws with the settings text
        /// quoted. The first exported subclass of MetaProvider in the loaded assembly is used, and
        /// any later subclasses are ignored.
        /// </summary>
        public static MetaProvider Register
            (string name, string preferredPath, string settings, Action contextAssigner, bool skipUnknownSources = false)
        {
            string providerAssemblyPath = Utils.GetOptionFromText(settings, "AssemblyFileName");
            if (Utils.IsEmpty(providerAssemblyPath))
                throw new Exception("'AssemblyFileName' option is required!" + "\n\n<<\n" + settings.Trim() + "\n>>");

            Assembly assembly = Assembly.LoadFrom(providerAssemblyPath);
            foreach (var exportedType in assembly.GetExportedTypes())
            {
                if (exportedType.IsSubclassOf(typeof(MetaProvider)))
                {
                    // A parameterless constructor is required; a subclass without one aborts
                    // registration instead of moving on to another type.
                    var ctor = exportedType.GetConstructor(Type.EmptyTypes);
                    if (Utils.IsNull(ctor))
                        throw new Exception(string.Format("Type '{0}' should have constructor without parameters!", exportedType.Name));
                    var provider = ctor.Invoke(null) as MetaProvider;
                    // SettingsText and PreferredPath are set before Init so initialization can
                    // read them. Init runs outside providersLocker, and the provider is stored
                    // only after Init returns, so an Init exception leaves the registry unchanged.
                    provider.SettingsText = settings;
                    provider.PreferredPath = preferredPath;
                    provider.Init(contextAssigner, skipUnknownSources);
                    lock (providersLocker)
                    {
                        RegisterInitializedProvider(name, provider);
                    }
                    return provider;
                }
            }

            // Reached only when the assembly exports no MetaProvider subclass.
            throw new Exception(
                string.Format("Failed to find class derived from '{0}' in assembly '{1}'.", typeof(MetaProvider).Name, assembly.Location)
            );
        }

        /// <summary>
        /// Callers hold providersLocker. An entry with the same key is replaced rather than
        /// rejected, so registering a name twice keeps the later provider.
        /// </summary>
        private static void RegisterInitializedProvider(string providerName, MetaProvider metaProvider)
        {
            var contextBasedName = GetContextBasedName(providerName);
            if (providers.ContainsKey(contextBasedName))
            {
                providers[contextBasedName] = metaProvider;
            }
            else
            {
                providers.Add(contextBasedName, metaProvider);
            }
        }

        /// <summary>
        /// In WebCRM mode the plain name is the key; otherwise
        /// DatabaseManager.CreateContextBasedName builds it. The first call evaluates IsWebCRM,
        /// which may open a database connection while the caller holds providersLocker.
        /// </summary>
        private static string GetContextBasedName(string providerName)
        {
            if (IsWebCRM)
                return providerName;
            return DatabaseManager.CreateContextBasedName(providerName);
        }

        public static MetaProvider RegisterDefault(string settings)
        {
            return RegisterDefault(string.Empty, settings);
        }

        public static MetaProvider RegisterDefault(string preferredPath, string settings)
        {
            return RegisterDefault(preferredPath, settings, null);
        }

        /// <summary>
        /// The old default is removed before the new one is loaded, so if Register throws, no
        /// default remains and Default returns null.
        /// </summary>
        public static MetaProvider RegisterDefault
            (string preferredPath, string settings, Action contextAssigner, bool skipUnknownSources = false)
        {
            UnRegisterDefault();
            return Register(DefaultProviderName, preferredPath, settings, contextAssigner, skipUnknownSources);
        }

        /// <summary>
        /// A name with no entry is ignored.
        /// </summary>
        public static void UnRegister(string name)
        {
            lock (providersLocker)
            {
                var contextBasedName = GetContextBasedName(name);
                if (providers.ContainsKey(contextBasedName))
                {
                    var provider = providers[contextBasedName];
                    providers.Remove(contextBasedName);
                }
            }
        }

        public static void UnRegisterDefault()
        {
            UnRegister(DefaultProviderName);
        }

        public static bool CheckIfMetadataChangedAndRefresh(IDatabaseConnection connection, bool forceRefresh = false)
        {
            return CheckIfMetadataChangedAndRefresh(connection, null, forceRefresh);
        }

        /// <summary>
        /// Returns false when no default provider is registered; otherwise the default provider
        /// decides whether to refresh and reports the result.
        /// </summary>
        public static bool CheckIfMetadataChangedAndRefresh(IDatabaseConnection connection, Action contextAssigner, bool forceRefresh = false)
        {
            bool wasRefreshed = false;
            var metaProvider = Default;
            if (metaProvider == null)
                return wasRefreshed;

            wasRefreshed = metaProvider.CheckIfMetadataChangedAndRefresh(connection, contextAssigner, forceRefresh);

            return wasRefreshed;
        }

        #endregion public

        #region private

        /// <summary>
        /// Every read and write of this dictionary happens under providersLocker.
        /// </summary>
        private static Dictionary<string, MetaProvider> providers = new Dictionary<string, MetaProvider>();
        private static object providersLocker = new object();
        private static bool? isWebCRM = null;

        /// <summary>
        /// Hooks the context-release event before the class is first used, so providers stored for
        /// a released DatabaseContext are removed from providers.
        /// </summary>
        static MetaManager()
        {
            DatabaseManager.ReleasingResourcesRelatedToContext += DatabaseManager_ReleasingResourcesRelatedToContext;
        }

        private static void DatabaseManager_ReleasingResourcesRelatedToContext(DatabaseContext databaseContext)
        {
            lock (providersLocker)
            {
                Log.LogMessage("ReleasingResourcesRelatedToContext. MetaManager", Log.LogLevel.Debug);
                DatabaseManager.RemoveContextBasedNamedItemsFromDictionary(providers, databaseContext);
            }
        }

        #endregion private
    }
}
