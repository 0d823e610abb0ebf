/*
 * Drives a record-browser dialog. Changing the search key or the source restarts a 300 ms debounce
 * timer. Its tick runs the CRM grid search on a pool thread and then returns to the main-thread
 * scheduler to publish the resulting table. Picking grid rows sets SelectedUri from the first
 * row's "$uri" cell, which enables OK. Accepting sets IsSelected, so the opener can read the
 * choice after ShowDialog returns. isSearching and isTimerScheduled are changed by the property
 * setters and by the continuation that runs on the main-thread scheduler.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Infragistics.Controls.Grids;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.WPF.Common;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    internal class BrowserViewModel : BaseWindowViewModel
    {
        /// <summary>
        /// Created disabled, so no search runs until Key or SourceName is first set.
        /// </summary>
        private readonly DispatcherTimer timer;
        private readonly ICrmSearch crmSearch;

        private string sourceName;
        private string key;
        private DataTable browserData;
        private bool isSearching;
        private bool isTimerScheduled;

        public override string WindowCaption
        {
            get { return "Browser"; }
        }

        /// <summary>
        /// Filled once in the constructor from the sources the search model allows.
        /// </summary>
        public IDictionary<string, string> SourceNames { get; set; }

        public string SourceName
        {
            get { return sourceName; }
            set
            {
                sourceName = value;
                RestartSearchTimer();
            }
        }

        public string SelectedUri { get; private set; }

        /// <summary>
        /// Set only by Ok, so closing the window any other way leaves it false.
        /// </summary>
        public bool IsSelected { get; private set; }

        public string Key
        {
            get { return key; }
            set
            {
                key = value;
                RestartSearchTimer();
            }
        }

        /// <summary>
        /// Restarting the timer debounces changes: the search fires 300 ms after the last change.
        /// While a search is running, a change only sets a flag, and the finishing search starts
        /// the next one, so at most one search is in flight.
        /// </summary>
        private void RestartSearchTimer()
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

        public DataTable BrowserData
        {
            get { return browserData; }
            set
            {
                browserData = value;
                NotifyPropertyChanged("BrowserData");
            }
        }

        public ICommand SetSelectedUriCommand
        {
            get { return new RelayCommand<SelectedRowsCollection>(SetSelectedUri); }
        }

        public BrowserViewModel(ICrmSearch crmSearch)
        {
            this.crmSearch = crmSearch;
            SourceNames = crmSearch.GetAllowedSources();
            timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(300), IsEnabled = false};
            timer.Tick += timer_Tick;
        }

        protected override bool CanOK(Window window)
        {
            // OK stays disabled until a row is picked; clearing the selection sets an empty string
            // and disables it again.
            return !string.IsNullOrEmpty(SelectedUri);
        }

        protected override bool Ok(Window window)
        {
            IsSelected = true;
            return base.Ok(window);
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each debounce fire once instead of every 300 ms.
            timer.Stop();
            isSearching = true;
            try
            {
                // Key and SourceName are read on the pool thread when the task runs, and .Result
                // blocks that thread until GetGridData finishes; a failure shows up in the
                // continuation as a status other than RanToCompletion.
                Task.Factory
                    .StartNew(() => crmSearch.GetGridData(Key, SourceName).Result,
                        CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
                    .ContinueWith(t =>
                    {
                        isSearching = false;
                        if (t.Status == TaskStatus.RanToCompletion)
                        {
                            // A change that arrived during the search makes this result stale, so
                            // it is dropped and the rerun below publishes instead.
                            if (!isTimerScheduled)
                            {
                                BrowserData = t.Result;
                            }
                        } else
                        {
                            ExceptionHelper.ProcessAggregationException(t.Exception);
                        }
                        if (isTimerScheduled)
                        {
                            isTimerScheduled = false;
                            // Calling the handler directly starts the follow-up search at once,
                            // without another 300 ms wait.
                            timer_Tick(sender, e);
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, GUIContext.MainThreadScheduler);
            }
            catch (Exception exception)
            {
                // Only errors raised while scheduling the tasks land here; search failures are
                // handled in the continuation.
                log.Error(exception);
            }
        }

        private void SetSelectedUri(SelectedRowsCollection rows)
        {
            if (rows == null || rows.Count == 0)
            {
                SelectedUri = string.Empty;
                return;
            }
            // Only the first selected row counts; its "$uri" cell is converted to a string.
            SelectedUri = PellaRel.Common.Utils.ToString(rows[0].Cells["$uri"].Value);
        }
    }
}
