/*
 * Backs a CRM lookup box built on an ICrmSearch model, which supplies Suggestions, SearchResult
 * and the selection. Typing changes Key, and a 300 ms debounce timer then runs SearchByKey on a
 * pool thread. When the model's selection changes, or the dropdown closes, SetDefaultKeyValue
 * rewrites Key from the selected CRM entity or from the entity and updates IsRegisteredInCRM.
 * OnSearchChanged defers to a running search by setting isTimerScheduled, and the finishing
 * continuation then reruns the tick. A record can also be picked in a modal browser dialog that
 * shares the same model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.GUI.Views;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.WPF.Common;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    public class CrmSearchViewModel : BaseViewModel
    {
        private readonly DispatcherTimer timer;
        private readonly ICrmSearch model;
        public ICrmSearch Model
        {
            get { return model; }
        }

        public override Entity Entity
        {
            get { return Model.Entity; }
            // The setter ignores the value, so Entity always comes from the model.
            set { }
        }

        public Contact Contact
        {
            get { return Entity as Contact; }
        }

        public bool IsUsedWithBrowser { get; set; }

        private string key;

        public string Key
        {
            get { return key; }
            set
            {
                // Only a real change restarts the debounce; each restart begins a fresh 300 ms
                // wait.
                if (key != value)
                {
                    key = value;
                    timer.Stop();
                    timer.Start();
                }
            }
        }

        public string Title { get; set; }

        public Dictionary<string, string> Filters { get; set; }

        private bool showInlineSearchBox = true;

        #region UI
        private bool isOpen;

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                // Repeated sets of the same value skip the close logic and the notification.
                if (isOpen == value)
                {
                    return;
                }
                isOpen = value;

                if (!isOpen)
                {
                    // Closing with an empty key and no inline box clears the model's selection;
                    // otherwise Key is reset to the selected record's text, which discards any
                    // unsubmitted typing.
                    if (string.IsNullOrEmpty(Key) && !ShowInlineSearchBox)
                    {
                        Model.SelectCrmEntity((CrmEntity)null);
                    }
                    else
                    {
                        SetDefaultKeyValue();
                    }
                }

                NotifyPropertyChanged("IsOpen");
            }
        }

        private bool isRegisteredInCRM;

        public bool IsRegisteredInCRM
        {
            get { return isRegisteredInCRM; }
            private set
            {
                isRegisteredInCRM = value;
                NotifyPropertyChanged("IsRegisteredInCRM");
            }
        }

        public bool IsSearchAllowed { get; set; }

        public bool IsMoreAllowed
        {
            // Mirrors IsSearchAllowed.
            get { return IsSearchAllowed; }
        }

        public bool ShowInlineSearchBox
        {
            get
            {
                // Setting this to true has no effect while searching is not allowed.
                return showInlineSearchBox && IsSearchAllowed;
            }
            set
            {
                showInlineSearchBox = value;
            }
        }

        #endregion

        public ObservableCollection<CrmEntity> Suggestions
        {
            get { return Model.Suggestions; }
        }

        public ObservableCollection<CrmEntity> SearchResult
        {
            get { return Model.SearchResult; }
        }

        public ICommand OnSearchChangedCommand
        {
            get { return new RelayCommand(OnSearchChanged); }
        }

        public ICommand SelectCrmEntityCommand
        {
            get { return new RelayCommand<CrmEntity>(SelectCrmEntity); }
        }

        public ICommand ShowBrowserCommand
        {
            get { return new RelayCommand(ShowBrowser); }
        }

        private bool isSearching;
        private bool isTimerScheduled;

        public CrmSearchViewModel(ICrmSearch model)
        {
            this.model = model;
            // A selection change rewrites Key through its setter, so it can also restart the
            // search timer.
            this.model.SelectionChanged += _ =>
            {
                SetDefaultKeyValue();
            };
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300), IsEnabled = false };
            timer.Tick += timer_Tick;

            // Writes the field directly, so building the view model does not schedule a search.
            SetDefaultKeyValue(false);
        }

        public void SelectCrmEntity(CrmEntity crmEntity)
        {
            Model.SelectCrmEntity(crmEntity);
            // Closing runs the IsOpen setter, so Key is reset to show the new selection.
            IsOpen = false;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            isSearching = true;

            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Errors from SearchByKey are logged inside the task itself.
                    Model.SearchByKey(Key);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
            .ContinueWith(t =>
            {
                // Runs on the main-thread scheduler, so the flags are changed on the UI thread.
                isSearching = false;
                if (t.IsFaulted)
                {
                    ExceptionHelper.ProcessAggregationException(t.Exception);
                }
                if (isTimerScheduled)
                {
                    isTimerScheduled = false;
                    // Reruns at once for a change that was deferred during the search.
                    timer_Tick(sender, e);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, GUIContext.MainThreadScheduler);
        }

        private void OnSearchChanged()
        {
            timer.Stop();
            if (!isSearching)
            {
                timer.Start();
            } else
            {
                isTimerScheduled = true;
            }
        }

        private void ShowBrowser()
        {
            // ShowDialog blocks until the browser closes; the selection changes only if it was
            // closed with OK, which needs a non-empty URI.
            var window = new SelectRecordWindow();
            var vm = new BrowserViewModel(Model);
            window.DataContext = vm;
            window.ShowDialog();
            if (vm.IsSelected)
            {
                Model.SelectCrmEntity(vm.SelectedUri);
            }
        }

        private void SetDefaultKeyValue(bool searchByKey = true)
        {
            var entName = string.Empty;
            var selectedCrmEntity = Model.SelectedCrmEntity;
            var linkUri = string.Empty;
            // The model's selection wins; otherwise the entity's own text and CrmId are used; with
            // neither, Key becomes empty.
            if (selectedCrmEntity != null)
            {
                entName = selectedCrmEntity.Name;
                linkUri = selectedCrmEntity.Link;
            }
            else if (Entity != null)
            {
                entName = Entity.ToString();
                linkUri = Entity.CrmId;
            }
            // Removes a trailing space-and-angle-bracket part, e.g. "Acme Sales <sales>" becomes
            // "Acme Sales"; a null name gives a null key.
            var newKeyValue = entName != null? 
                AddRegisteredSign(linkUri, Regex.Replace(entName, @"\s<[^>]+>$", ""))
                : null;
            var oldKeyValue = Key;
            // With searchByKey false the field is written directly, skipping the timer restart; in
            // both cases "Key" is notified only when the value changed.
            if (searchByKey)
            {
                Key = newKeyValue;
            }
            else
            {
                key = newKeyValue;
            }
            if (oldKeyValue != Key)
            {
                NotifyPropertyChanged("Key");
            }
        }

        private string AddRegisteredSign(string crmID, string value)
        {
            // IsRegisteredInCRM is true when the link or CRM id is non-empty; the value is
            // returned unchanged.
            IsRegisteredInCRM = !string.IsNullOrEmpty(crmID);
            return value;
        }
    }
}
