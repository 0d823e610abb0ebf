/*
 * Resolves the current DatabaseContext through a single registered IDatabaseContextResolver and
 * turns names into per-context keys by prefixing them with the context's Guid string. Registries
 * such as ConnectionManager store items under these keys. ReleaseResourcesRelatedToContext raises
 * an event that lets each subscriber drop the items related to a context, using the removal
 * helpers here.
 */
namespace PellaRel.Common {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Timers;

    public static class DatabaseManager {                                                             // Management of internal database connections

        /// <summary>
        /// Only one resolver at a time; while it is null, Context is null and names get no prefix.
        /// </summary>
        private static IDatabaseContextResolver resolver = null;

        /// <summary>
        /// Asks the resolver on every read, so the result can differ between calls, depending on
        /// the resolver.
        /// </summary>
        public static DatabaseContext Context {
            get {
                return (resolver == null) ? null : resolver.GetCurrentContext();
            }
        }

        public static event Action<DatabaseContext> ReleasingResourcesRelatedToContext;

        #region Members
        public static void RegisterResolver(IDatabaseContextResolver resolver) {
            UnRegisterResolver();
            DatabaseManager.resolver = resolver;
        }

        public static void UnRegisterResolver() {
            DatabaseManager.resolver = null;
        }

        public static string CreateContextBasedName(string name) {
            return CreateContextBasedName(Context, name);
        }

        /// <summary>
        /// Example: name 'Default' under a context becomes the 36-character Guid string followed by
        /// 'Default'; with a null context it stays 'Default'.
        /// </summary>
        public static string CreateContextBasedName(DatabaseContext context, string name) {
            string prefix = (context == null) ? string.Empty : context.DatabaseGuid.ToString();

            return string.Format("{0}{1}", prefix, name);
        }

        public static bool IsContextBasedNameRelatedToContext(string contextBasedName, DatabaseContext context) {
            if (Utils.IsEmpty(contextBasedName)) {
                return false;
            }

            if (context == null) {                                                  // WARNING. if context isn't assigned, every name is related
                return true;
            }

            if (contextBasedName.StartsWith(context.DatabaseGuid.ToString())) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike the context overload, there is no match-all case: only the Guid prefix test
        /// decides.
        /// </summary>
        public static bool IsContextBasedNameRelatedToContext(string contextBasedName, Guid databaseGuidFromContext) {
            bool result = false;

            if (Utils.IsEmpty(contextBasedName)) {
                return result;
            }

            if (contextBasedName.StartsWith(databaseGuidFromContext.ToString())) {
                result = true;
            }

            return result;
        }

        public static void RemoveContextBasedNamedItemsFromDictionary<T>(Dictionary<string, T> dictionary, DatabaseContext databaseContext) {
            // ToArray snapshots the matching keys first, because removing from a Dictionary while
            // enumerating its Keys throws InvalidOperationException.
            foreach (var contextBasedName in dictionary.Keys.Where(n => IsContextBasedNameRelatedToContext(n, databaseContext)).ToArray()) {
                dictionary.Remove(contextBasedName);
            }
        }

        /// <summary>
        /// The item is removed before it is disposed, so a throwing Dispose still leaves the entry
        /// gone.
        /// </summary>
        public static void RemoveContextGuidItemFromDictionary<T>(Dictionary<Guid, T> dictionary, DatabaseContext databaseContext) {    // RemoveContextGuidItemFromDictionary_AndDisposeItIfPossible
            Guid databaseGuid = GetContextGuid(databaseContext);

            if (dictionary.ContainsKey(databaseGuid)) {
                var itemIsDisposable = dictionary[databaseGuid] as IDisposable;
                dictionary.Remove(databaseGuid);
                if (itemIsDisposable != null) {
                    itemIsDisposable.Dispose();
                }
            }
        }

        public static Guid GetContextGuid() {
            return GetContextGuid(Context);
        }

        public static Guid GetContextGuid(DatabaseContext context) {
            return (context == null)
                ? Guid.Empty
                : context.DatabaseGuid;
        }

        public static void ReleaseResourcesRelatedToContext(DatabaseContext context) {
            // Raised only when there are subscribers. A handler exception is logged and swallowed,
            // and handlers after the throwing one in the invocation list do not run.
            if (DatabaseManager.ReleasingResourcesRelatedToContext != null) {
                try {
                    Log.LogMessage("ReleasingResourcesRelatedToContext - STARTED...", Log.LogLevel.VERY_DETAILED);
                    DatabaseManager.ReleasingResourcesRelatedToContext(context);
                    Log.LogMessage("ReleasingResourcesRelatedToContext - FINISHED.", Log.LogLevel.VERY_DETAILED);
                } catch (Exception exc) {
                    Log.LogException(exc);
                }
            }
        }

        #endregion

    }
}
