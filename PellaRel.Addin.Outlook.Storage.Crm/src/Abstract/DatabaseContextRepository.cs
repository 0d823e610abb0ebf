/*
 * Keeps one value of type T and one lock object for each database key, where a null key is folded
 * into the empty string so every null key maps to the same slot. A single private lock guards both
 * dictionaries, so reads, inserts and removals are serialized across threads. Derived classes can
 * take the per-database lock from GetLockerForDatabase and hold it around their own work on that
 * database.
 */
using System.Collections.Generic;

namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
    public abstract class DatabaseContextRepository<T>
    {
        private object repositoryLocker = new object();
        protected Dictionary<string, object> databasesLockers = new Dictionary<string, object>();
        private Dictionary<string, T> repository = new Dictionary<string, T>();

        public T GetFromRepository(string databaseGuid)
        {
            lock (repositoryLocker)
            {
                if (repository.ContainsKey(databaseGuid ?? ""))
                {
                    return repository[databaseGuid ?? ""];
                }
            }

            // A missing key gives default(T), which is null when T is a reference type.
            return default(T);
        }

        /// <summary>
        /// Creates the lock object on the first request for a key and returns that same instance
        /// afterwards, so callers locking on it for one database exclude each other.
        /// </summary>
        protected object GetLockerForDatabase(string databaseGuid)
        {
            object databaseLocker = null;

            lock (repositoryLocker)
            {
                if (databasesLockers.ContainsKey(databaseGuid ?? ""))
                {
                    databaseLocker = databasesLockers[databaseGuid ?? ""];
                }
                else
                {
                    databaseLocker = new object();
                    databasesLockers[databaseGuid ?? ""] = databaseLocker;
                }
            }

            return databaseLocker;
        }

        protected void AddOrUpdateToRepository(string databaseGuid, T value)
        {
            lock (repositoryLocker)
            {
                repository[databaseGuid ?? ""] = value;
            }
        }

        /// <summary>
        /// Removing a key that is not present does nothing.
        /// </summary>
        protected void RemoveFromRepository(string databaseGuid)
        {
            lock (repositoryLocker)
            {
                if (repository.ContainsKey(databaseGuid ?? ""))
                {
                    repository.Remove(databaseGuid ?? "");
                }
            }
        }
    }
}
