/*
 * Identifies one database context by its Guid, which DatabaseManager uses as a key prefix, and
 * carries a shared lock object and a dictionary of tables.
 */
namespace PellaRel.Common {
    using System;
    using System.Collections.Generic;
    using System.Data;

    public class DatabaseContext {
        public readonly object Locker = new object();

        public Dictionary<string, DataTable> WorkflowsFromBinding = new Dictionary<string, DataTable>();

        public Guid DatabaseGuid { get; private set; }

        public DatabaseContext(Guid databaseGuid) {
            DatabaseGuid = databaseGuid;
        }
    }
}
