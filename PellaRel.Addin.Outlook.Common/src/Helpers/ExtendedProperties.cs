/*
 * Thread-safe store of arbitrary values attached to objects by id, keyed by the combined text of
 * object id and property name. Every operation holds the same lock, so the read-then-remove in
 * GetAndRemove is atomic against other callers.
 */
using System.Collections.Generic;

namespace PellaRel.Addin.Outlook.Common.Helpers
{
    public class ExtendedProperties
    {
        private object locker = new object();
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        public void AddOrUpdate<T>(string objectID, string propertyName, T propertyValue)
        {
            lock (locker)
            {
                var propertyKey = GetPropertyKey(objectID, propertyName);
                if (properties.ContainsKey(propertyKey))
                {
                    properties.Remove(propertyKey);
                }

                // Replaces any earlier value, of whatever type, for the same key.
                properties.Add(propertyKey, propertyValue);
            }
        }

        public T Get<T>(string objectID, string propertyName, T defaultValue = default(T))
        {
            T result = defaultValue;

            lock (locker)
            {
                var propertyKey = GetPropertyKey(objectID, propertyName);
                if (properties.ContainsKey(propertyKey))
                {
                    // The stored value is cast to T, so asking for a different type than was
                    // stored throws InvalidCastException; a missing key returns defaultValue.
                    result = (T)properties[propertyKey];
                }
            }

            return result;
        }

        /// <summary>
        /// Ensures at most one caller receives a stored value.
        /// </summary>
        public T GetAndRemove<T>(string objectID, string propertyName, T defaultValue = default(T))
        {
            T result = defaultValue;

            lock (locker)
            {
                var propertyKey = GetPropertyKey(objectID, propertyName);
                if (properties.ContainsKey(propertyKey))
                {
                    result = (T)properties[propertyKey];
                    properties.Remove(propertyKey);
                }
            }

            return result;
        }

        public void Remove(string objectID, string propertyName)
        {
            lock (locker)
            {
                var propertyKey = GetPropertyKey(objectID, propertyName);
                if (properties.ContainsKey(propertyKey))
                {
                    properties.Remove(propertyKey);
                }
            }
        }

        private string GetPropertyKey(string objectID, string propertyName)
        {
            // Object id '42' and property 'Size' give the key '42.Size'.
            return string.Format("{0}.{1}", objectID, propertyName);
        }
    }
}
