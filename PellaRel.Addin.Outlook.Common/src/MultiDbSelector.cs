/*
 * Exposes a default database and a dictionary of databases as bindable properties. The default
 * database is not stored here: it lives behind the getter and setter delegates passed to the
 * internal constructor. Setting DefaultDatabase writes through the setter and raises change
 * notifications for both the value and its title. The dictionary raises nothing itself, so callers
 * that change Databases must call NotifyAboutChangesInDatabasesCollection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PellaRel.Addin.Outlook.Common
{
    public class MultiDbSelector : INotifyPropertyChanged
    {

        private Func<KeyValuePair<Guid, string>?> defaultDatabaseGetter;
        private Action<KeyValuePair<Guid, string>?> defaultDatabaseSetter;

        /// <summary>
        /// Nothing is cached here, so a change made through the setter delegate elsewhere shows
        /// only when a binding re-reads the property.
        /// </summary>
        public KeyValuePair<Guid, string>? DefaultDatabase
        {
            get
            {
                return defaultDatabaseGetter();
            }
            set
            {
                defaultDatabaseSetter(value);
                RaisePropertyChanged("DefaultDatabase");
                RaisePropertyChanged("DefaultDatabaseTitle");
            }
        }

        public string DefaultDatabaseTitle
        {
            get
            {
                // The getter is called twice. A null result gives an empty string rather than
                // null.
                return defaultDatabaseGetter() == null ? String.Empty : defaultDatabaseGetter().Value.Value;
            }
        }

        public string DefaultDatabaseGuid
        {
            get
            {
                return defaultDatabaseGetter() == null ? String.Empty : defaultDatabaseGetter().Value.Key.ToString();
            }
        }


        public Dictionary<Guid, string> Databases { get; private set; }

        /// <summary>
        /// A default database is chosen among those that the data service offers.
        /// </summary>
        public bool MultiDbMode
        {
            // True whenever the getter returns a value, so it stays false until some default
            // database is set.
            get { return defaultDatabaseGetter() != null; }
        }


        public event PropertyChangedEventHandler PropertyChanged;


        internal MultiDbSelector(Func<KeyValuePair<Guid, string>?> defaultDatabaseGetter, Action<KeyValuePair<Guid, string>?> defaultDatabaseSetter)
        {
            this.defaultDatabaseGetter = defaultDatabaseGetter;
            this.defaultDatabaseSetter = defaultDatabaseSetter;

            Databases = new Dictionary<Guid, string>();
        }

        public void NotifyAboutChangesInDatabasesCollection()
        {
            RaisePropertyChanged("Databases");
        }

        /// <summary>
        /// Unlike DefaultDatabaseGuid, this returns null rather than an empty string when there is
        /// no database.
        /// </summary>
        public static string GetDatabaseGuid(KeyValuePair<Guid, string>? database)
        {
            string result = null;
            if (database != null)
            {
                result = database.Value.Key.ToString();
            }
            return result;
        }

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
