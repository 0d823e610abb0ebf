/*
 * Exposes a database-selector model to a dialog. It offers the databases keyed by Guid, the
 * current choice and whether any database exists. CurrentDatabase reads and writes straight
 * through to the model, so the model holds the choice even if the dialog is cancelled. OK keeps
 * the base close behaviour.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Abstract;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    [ComVisible(false)]
    public class DatabaseSelectorViewModel<T> : BaseWindowViewModel where T : IDatabaseSelector
    {
        protected readonly T model;

        public T Model
        {
            get { return model; }
        }

        public override string WindowCaption
        {
            get { return "Database Selector"; }
        }

        /// <summary>
        /// Nullable, so the selection can be empty.
        /// </summary>
        public KeyValuePair<Guid, string>? CurrentDatabase
        {
            get { return model.CurrentDatabase; }
            set { model.CurrentDatabase = value; }
        }

        public Dictionary<Guid, string> Databases
        {
            get { return model.Databases; }
        }

        public bool HasDatabases
        {
            get { return model.Databases.Count > 0; }
        }

        public DatabaseSelectorViewModel(T model, IModelFactory modelFactory)
            : base(modelFactory)
        {
            this.model = model;
        }

        protected override bool Ok(Window window)
        {
            return base.Ok(window);
        }
    }
}
