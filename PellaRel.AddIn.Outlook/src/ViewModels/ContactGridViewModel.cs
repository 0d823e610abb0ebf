/*
 * Loads contact statistics from storage into a DataView for a grid, and IsLoaded tells the view
 * when loading is done. Storage is fetched through the delegate on each load, so
 * RefreshDataCommand reloads from whatever storage the delegate returns at that time. The table is
 * read synchronously, then assigned to Contacts through GUIContext.ScheduleAction.
 */
using System;
using System.Data;
using System.Windows.Input;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.WPF.Common;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    public class ContactGridViewModel : BaseViewModel
    {
        private bool isLoaded;
        private readonly Func<IStorage> getStorage;

        public ICommand RefreshDataCommand
        {
            get { return new RelayCommand(LoadContacts); }
        }

        #region UI properties

        public bool IsLoaded
        {
            get
            {
                return isLoaded;
            }
            set
            {
                isLoaded = value;
                NotifyPropertyChanged("IsLoaded");
            }
        }

        /// <summary>
        /// Starts as an empty view, so bindings have a non-null source before the first load.
        /// </summary>
        private DataView contacts = new DataView();

        public DataView Contacts
        {
            get { return contacts; }
            private set
            {
                contacts = value;
                NotifyPropertyChanged("Contacts");
            }
        }
        #endregion

        #region ctor
        public ContactGridViewModel(Func<IStorage> getStorage)
        {
            this.getStorage = getStorage;
        }

        #endregion

        public void LoadContacts()
        {

            IsLoaded = false;
            try
            {
                // .Result blocks the calling thread until the statistics task finishes; a failure
                // surfaces as an exception and is caught below.
                var dataTable = getStorage()
                    .GetContactStatistics()                    
                    .Result;
                GUIContext.ScheduleAction(() =>
                {
                    Contacts = dataTable.DefaultView;
                });
                // Set once the assignment is scheduled, which can be before Contacts actually
                // changes; if loading fails it stays false.
                IsLoaded = true;
            } catch (Exception e)
            {
                ExceptionHelper.ProcessAggregationException("Failed to load a list of cached entities.", e);
            }
        }
    }
}
