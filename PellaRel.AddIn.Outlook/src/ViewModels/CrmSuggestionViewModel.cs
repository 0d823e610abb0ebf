/*
 * Re-sorts the CRM entities already held in its two collections without querying anything. Each
 * Key change restarts a 700 ms timer, and the tick splits the combined entries again. Entities
 * whose Name contains the trimmed key, ignoring case, go to SearchResult; the rest, or all of them
 * when the key is blank, go to Suggestions; both lists keep SuggestionIndex order. The select and
 * browser commands are plain settable properties supplied by the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.AddIn.Outlook.ViewModels
{
    public class CrmSuggestionViewModel : BaseViewModel
    {
        public bool ShowInlineSearchBox { get; private set; }

        public bool IsSearchAllowed { get; private set; }

        public bool IsMoreAllowed { get; private set; }

        private string key = string.Empty;
        private DispatcherTimer timer;

        public const string SUGGESTION_INDEX_PROPERTY = "SuggestionIndex";

        public string Key
        {
            get { return key; }
            set
            {
                key = value;
                timer.Stop();
                timer.Start();
                NotifyPropertyChanged("Key");
            }
        }
        public ObservableCollection<CrmEntity> SearchResult { get; private set; }

        public ObservableCollection<CrmEntity> Suggestions { get; private set; }

        public ICommand SelectCrmEntityCommand { get; set; }

        public ICommand ShowBrowserCommand { get; set; }

        public CrmSuggestionViewModel()
        {
            ShowInlineSearchBox = true;
            IsSearchAllowed = true;
            IsMoreAllowed = false;
            SearchResult = new ObservableCollection<CrmEntity>();
            Suggestions = new ObservableCollection<CrmEntity>();
            timer = new DispatcherTimer();
            timer.Interval = new TimeSpan(0, 0, 0, 0, 700);
            timer.Tick += timer_tick;
        }

        private void timer_tick(object sender, EventArgs e)
        {
            // A tick is acted on only while the timer is still enabled.
            if (!timer.IsEnabled)
            {
                return;
            }
            timer.Stop();
            Search();
        }

        private void Search()
        {
            try
            {
                // Union merges both lists, drops duplicates and sorts by the stored
                // SuggestionIndex, so entries return to their original order as they move between
                // lists. Example: key "acme" puts "Acme Ltd" in SearchResult and "Beta Inc" in
                // Suggestions.
                var newSuggestions = Suggestions.Union(SearchResult).OrderBy(ent => ent.Get<int>(SUGGESTION_INDEX_PROPERTY)).ToArray();
                Suggestions.Clear();
                SearchResult.Clear();
                string searchKey = Key.Trim();
                foreach (var newSuggestion in newSuggestions)
                {
                    try
                    {
                        // An entity that throws here is logged and left out of both lists, e.g.
                        // one with a null Name when the key is not blank.
                        if (string.IsNullOrEmpty(searchKey) || newSuggestion.Name.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase) == -1)
                        {
                            Suggestions.Add(newSuggestion);
                        }
                        else
                        {
                            SearchResult.Add(newSuggestion);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                    }
                }
            }
            catch
            {
                //ignore
            }
        }
    }
}
