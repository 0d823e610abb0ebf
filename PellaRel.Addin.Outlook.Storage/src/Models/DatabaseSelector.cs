/*
 * Holds which configured database is current, starting from a caller-given database or the default
 * in settings, and raises CurrentDatabaseChanged on each assignment. The list of databases is read
 * from the settings provider on every access and is never cached here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Storage.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Models
{
    class DatabaseSelector : IDatabaseSelector
    {
        protected readonly ISettingsProvider settingsProvider;
        private KeyValuePair<Guid, string>? currentDatabase;
        /// <summary>
        /// The setter raises CurrentDatabaseChanged on every assignment, even when the value is
        /// unchanged; during the constructor the handler is still null, so nothing is raised.
        /// </summary>
        public KeyValuePair<Guid, string>? CurrentDatabase 
        { 
            get
            {
                return this.currentDatabase;
            }
            set
            {
                this.currentDatabase = value;

                if (this.CurrentDatabaseChanged != null)
                {
                    CurrentDatabaseChanged(this);
                }
            }
        }

        public Dictionary<Guid, string> Databases
        {
            get
            {
                return settingsProvider.GetSettings().MultiDbSelector.Databases;
            }
        }
        public Action<IDatabaseSelector> CurrentDatabaseChanged { get; set; }

        /// <summary>
        /// A string that matches no key, including '', makes FirstOrDefault return a default pair
        /// whose key is Guid.Empty and whose value is null.
        /// </summary>
        public DatabaseSelector(ISettingsProvider settingsProvider, string defaultDatabase)
        {
            this.settingsProvider = settingsProvider;
            var settings = this.settingsProvider.GetSettings();
            // 'null'   -> get DB name specified in Settings
            // ''       -> get DB name where specific DB wasn't specified
            // 'DB'     -> get specific DB name
            if (defaultDatabase == null)
                this.CurrentDatabase = settings.MultiDbSelector.DefaultDatabase;
            else
                this.CurrentDatabase = settings.MultiDbSelector.Databases.FirstOrDefault(d => d.Key.ToString() == defaultDatabase);

            // A pair keyed by Guid.Empty counts as "no database": for example, defaultDatabase "x"
            // matches nothing, gives (Guid.Empty, null), and CurrentDatabase ends up null.
            if (this.CurrentDatabase != null && this.CurrentDatabase.Value.Key == Guid.Empty)
                this.CurrentDatabase = null;
        }
    }
}
