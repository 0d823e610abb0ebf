/*
 * Keeps a process-wide, lock-guarded registry of named IDatabaseConnection instances whose keys
 * carry the current context's Guid as a prefix from DatabaseManager, so one name can map to a
 * different connection in each context. Every lookup, registration and removal builds its key
 * through DatabaseManager.CreateContextBasedName. When DatabaseManager releases a context, the
 * handler attached in the static constructor drops that context's entries. Separately, new
 * connections are built either from an assembly file, whose first IDatabaseConnection type is
 * cached per connection string, or from a known Type, and Init receives the connection string
 * before the object is returned.
 */
namespace PellaRel.Common {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Reflection;

    public static class ConnectionManager {
        public const string DefaultConnectionName = "Default";

        /// <summary>
        /// Guards connections; every read and write of that dictionary takes this lock, including
        /// the context-release handler.
        /// </summary>
        private static object connectionsLocker = new object();
        private static Dictionary<string, IDatabaseConnection> connections = new Dictionary<string, IDatabaseConnection>();
        private static object cacheOfAssembliesLocker = new object();
        /// <summary>
        /// Maps a connection string to the connection type found for it, under
        /// cacheOfAssembliesLocker; a later call with the same string reuses the cached type
        /// without loading any assembly.
        /// </summary>
        private static Dictionary<string, Type> cacheOfAssemblies = new Dictionary<string, Type>();

        public delegate void OpenConnectionExceptionEventHandler(object sender, EventArgs e);

        public static OpenConnectionExceptionEventHandler OnOpenConnectionException;
        public static IDatabaseConnection Default { get { return GetDefault(); } }
        public static bool UseAutocommitForImplicitTransactions { get; set; }

        /// <summary>
        /// Runs once before the class is first used, so the release hook is attached before any
        /// connection can be registered.
        /// </summary>
        static ConnectionManager() {
            DatabaseManager.ReleasingResourcesRelatedToContext += DatabaseManager_ReleasingResourcesRelatedToContext;
            UseAutocommitForImplicitTransactions = true;
        }

        public static IDatabaseConnection GetByName(string connectionName) {
            lock (connectionsLocker) {
                // The key comes from the resolver's current context; with no resolver or no
                // context the plain name is the key.
                string contextBasedConnectionName = DatabaseManager.CreateContextBasedName(connectionName);
                if (connections.ContainsKey(contextBasedConnectionName)) {
                    return connections[contextBasedConnectionName];
                } else {
                    return null;
                }
            }
        }

        /// <summary>
        /// Takes the context explicitly instead of asking the resolver, so it can read the default
        /// of a context other than the current one.
        /// </summary>
        public static IDatabaseConnection GetDefault(DatabaseContext context) {
            IDatabaseConnection defaultDatabaseConnection = null;
            // Built outside the lock because it only reads the context's Guid.
            string defaultKey = DatabaseManager.CreateContextBasedName(context, DefaultConnectionName);
            lock (connectionsLocker) {
                defaultDatabaseConnection = connections.ContainsKey(defaultKey)
                    ? connections[defaultKey]
                    : null;
            }
            return defaultDatabaseConnection;
        }

        public static IDatabaseConnection GetDefault() {
            return GetByName(DefaultConnectionName);
        }

        /// <summary>
        /// Returns null when the current context has no default; otherwise a separate new instance
        /// of the same type, initialized from the default's connection information, never the
        /// registered object itself.
        /// </summary>
        public static IDatabaseConnection CreateAndOpenConnectionBasedOnDefault() {
            var defaultConnection = GetDefault();
            if (defaultConnection == null) {
                return null;
            }
            return CreateConnectionBySettings(
                defaultConnection.GetConnectionInformation(),
                defaultConnection.GetType()
                );
        }

        public static IDatabaseConnection CreateConnectionBySettings(string connectionString, string assemblyFileName) {
            Type connectionType = null;
            // Lookup and insertion happen under one lock, so two threads missing on the same
            // string cannot both Add it; Add throws on a duplicate key.
            lock (cacheOfAssembliesLocker) {
                if (cacheOfAssemblies.ContainsKey(connectionString)) {
                    connectionType = cacheOfAssemblies[connectionString];
                } else {
                    // cache miss: connection isn't in the dictionary
                    Assembly assembly = Assembly.LoadFrom(assemblyFileName);
                    // GetTypes order decides: the first type implementing an interface with the
                    // simple name IDatabaseConnection wins. Only a found type is cached, so a
                    // failed search repeats on the next call.
                    foreach (Type t in assembly.GetTypes()) {
                        if (t.GetInterface("IDatabaseConnection") != null) {
                            connectionType = t;
                            cacheOfAssemblies.Add(connectionString, connectionType);
                            break;
                        }
                    }
                }
            }
            if (connectionType != null) {
                    return CreateConnectionBySettings(connectionString, connectionType);
            } else {
                // Reached when the assembly has no matching type; a failed LoadFrom throws its own
                // exception before this point.
                throw new Exception(
                    string.Format("Failed to find any implementation of '{0}' interface in assembly '{1}'.",
                                   typeof(IDatabaseConnection).Name, assemblyFileName)
					);
            }
        }

        public static IDatabaseConnection CreateConnectionBySettings(string connectionString, Type connectionType) {
            // Needs a public parameterless constructor; a type that does not implement
            // IDatabaseConnection gives null through the as-cast and ends in the exception below.
            IDatabaseConnection t = Activator.CreateInstance(connectionType) as IDatabaseConnection;
            if (t != null) {
                t.Init(connectionString);
                return t;
            } else {
                throw new Exception(string.Format("Failed to instantiate {0}.", connectionType.Name));
            }
        }

        public static void Register(string name, IDatabaseConnection connection) {
            lock (connectionsLocker) {
                string contextBasedConnectionName = DatabaseManager.CreateContextBasedName(name);
                // Dictionary.Add throws ArgumentException if the name is already registered in
                // this context, so a connection must be unregistered before it is replaced.
                connections.Add(contextBasedConnectionName, connection);
                StringBuilder sb = new StringBuilder(string.Format("Connection '{0}' (hash = {1}) was registered.", contextBasedConnectionName, connection.GetHashCode()));
                // The DEFAULT mark compares the plain name, not the prefixed key.
                if (Utils.SameText(name, ConnectionManager.DefaultConnectionName)) {
                    sb.Append(" It is a DEFAULT connection.");
                }
                Log.LogMessage(sb.ToString(), Log.LogLevel.VERY_DETAILED);
            }
        }

        public static void RegisterDefault(IDatabaseConnection connection) {
            Register(ConnectionManager.DefaultConnectionName, connection);
        }

        /// <summary>
        /// Unknown names are ignored; the entry is removed only after logging because the message
        /// reads its hash.
        /// </summary>
        public static void UnRegister(string name) {
            lock (connectionsLocker) {
                string contextBasedConnectionName = DatabaseManager.CreateContextBasedName(name);
                if (connections.ContainsKey(contextBasedConnectionName)) {
                    StringBuilder sb = new StringBuilder(string.Format("Connection '{0}' (hash = {1}) was UNregistered.", contextBasedConnectionName, connections[contextBasedConnectionName].GetHashCode()));

                    if (Utils.SameText(name, ConnectionManager.DefaultConnectionName)) {
                        sb.Append(" It is a DEFAULT connection.");
                    }
                    Log.LogMessage(sb.ToString(), Log.LogLevel.VERY_DETAILED);

                    connections.Remove(contextBasedConnectionName);
                }
            }
        }

        public static void UnRegisterDefault() {
            UnRegister(ConnectionManager.DefaultConnectionName);
        }

        /// <summary>
        /// With a null context every non-empty key counts as related, so all connections are
        /// dropped. Removed connections are not closed or disposed here.
        /// </summary>
        private static void DatabaseManager_ReleasingResourcesRelatedToContext(DatabaseContext databaseContext) {
            lock (connectionsLocker) {
                Log.LogMessage("ReleasingResourcesRelatedToContext. DatabaseManager", Log.LogLevel.VERY_DETAILED);
                DatabaseManager.RemoveContextBasedNamedItemsFromDictionary(connections, databaseContext);
            }
        }
    }
}
