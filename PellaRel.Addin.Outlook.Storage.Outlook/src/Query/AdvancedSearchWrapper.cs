/*
 * Runs Outlook AdvancedSearch over one or more folder scopes and hands the matching rows, as
 * SearchItem values, to a caller-supplied callback. Search registers the callback in
 * searchCallbacks under a fresh GUID tag. It uses either one tag for a combined scope or one
 * sub-tag per folder, whose partial lists are gathered in cumulativeResults. When the complete or
 * stopped handler runs, the search's tag leads back to the callback through CallSearchCallback,
 * which removes it so it fires at most once per tag. Completed searches are read as a table, and
 * duplicate store/entry pairs are reduced to the most recently modified row.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using log4net;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Common;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Common.Utils;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Query
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// Immutable snapshot of one search-table row: raw binary ids plus the modification time and,
    /// for calendar searches only, the meeting subject and dates. A default-constructed value has
    /// null ids, which IsEmpty reports.
    /// </summary>
    public struct SearchItem
    {
        private readonly byte[] entryId;
        private readonly byte[] storeId;
        public readonly DateTime? ModifiedDate;
        public readonly bool IsMeeting;
        public readonly string MeetingSubject;
        public readonly DateTime? MeetingStartDate;
        public readonly DateTime? MeetingEndDate;

        /// <summary>
        /// Ids are kept as bytes and turned into text on each read, so every access builds a new
        /// hex string.
        /// </summary>
        public string EntryId { get { return BinaryToString(entryId); } }
        public string StoreId { get { return BinaryToString(storeId); } }

        public SearchItem(byte[] entryId, byte[] storeId, DateTime? modifiedDate, bool isMeeting, string meetingSubject, DateTime? meetingStartDate, DateTime? meetingEndDate)
        {
            this.entryId = entryId;
            this.storeId = storeId;
            ModifiedDate = modifiedDate;
            IsMeeting = isMeeting;
            MeetingSubject = meetingSubject;
            MeetingStartDate = meetingStartDate;
            MeetingEndDate = meetingEndDate;
        }

        /// <summary>
        /// Produces uppercase hex with no separators, e.g. bytes 0x0A,0xFF give "0AFF"; null bytes
        /// give null rather than an empty string.
        /// </summary>
        private string BinaryToString(byte[] bytes)
        {
            if (bytes == null)
                return null;
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Compares against the hex form of whichever id was stored, which is the long-term id when
        /// the table row had a non-empty one (see ProcessSearchResult).
        /// </summary>
        public bool IsValueEqualToEntryIdOrToLongEntryId(string value)
        {
            return value == EntryId;
        }

        /// <summary>
        /// Combines both ids so that rows count as duplicates only when store and entry both match;
        /// a null id formats as empty text around the dot.
        /// </summary>
        public string GetUniqueKey()
        {
            return string.Format("{0}.{1}", StoreId, EntryId);
        }

        /// <summary>
        /// Semicolon-joined subject, start and end; null parts become empty, and the dates use the
        /// current culture's default DateTime format.
        /// </summary>
        public string GetMeetingDescription()
        {
            return string.Format("{0};{1};{2}", MeetingSubject, MeetingStartDate, MeetingEndDate);
        }

        /// <summary>
        /// Decides whether this row should replace an already-kept one. When both dates are set, it
        /// is true only if this row is strictly newer, so 10:05 against 10:00 replaces but equal
        /// times keep the existing row. When only the kept row has a date, it is false. When the
        /// kept row has no date, it is true whatever this row has.
        /// </summary>
        public bool DoesThisItemMoreFreshThenPassed(SearchItem passedItem)
        {
            var result = true;
            if (passedItem.ModifiedDate.HasValue && ModifiedDate.HasValue)
            {
                result = ModifiedDate.Value > passedItem.ModifiedDate.GetValueOrDefault();
            }
            else if (passedItem.ModifiedDate.HasValue)
                result = false;

            return result;
        }

        /// <summary>
        /// True for default(SearchItem), whose store id was never assigned.
        /// </summary>
        public bool IsEmpty()
        {
            return storeId == null;
        }
    }

    // ReSharper disable once InconsistentNaming
    partial class AdvancedSearchWrapper : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private const string MESSAGE_CLASS_DISTRIBUTION = "IPM.DistList";

        /// <summary>
        /// Positions of the columns in the order AddColumns adds them; changing that order or these
        /// indices alone would misread every row. Indices 5 to 8 exist only for calendar searches.
        /// </summary>
        private const int PR_ENTRYID_COLUMN_INDEX = 0;
        private const int PR_LONGTERM_ENTRYID_FROM_TABLE_COLUMN_INDEX = 1;
        private const int PR_STORE_ENTRYID_COLUMN_INDEX = 2;
        private const int PR_MESSAGE_CLASS_COLUMN_INDEX = 3;
        private const int PR_LAST_MODIFICATION_TIME_COLUMN_INDEX = 4;
        private const int PR_SUBJECT_COLUMN_INDEX = 5;
        private const int PR_DATE_START_COLUMN_INDEX = 6;
        private const int PR_DATE_END_COLUMN_INDEX = 7;
        private const int PR_KEYWORDS_INDEX = 8;

        // cumulative portion sign in tag. Can not use - or + later on because 
        // tag is used for grouping methods checking for contains +, and another one - for contains -
        private const string CUMULATIVE_PORTION_SIGN = "z";

        /// <summary>
        /// A search filter containing this text makes the completion path add and read the meeting
        /// columns.
        /// </summary>
        private const string calendarFilterSign = ":calendar:";

        // we subscribe searches by tags and call the appropriate
        // search methods after search was executed asynchroneously
        private readonly ConcurrentDictionary<string, Action<IList<SearchItem>, GhostingOptions>> searchCallbacks =
            new ConcurrentDictionary<string, Action<IList<SearchItem>, GhostingOptions>>();

        /// <summary>
        /// Partial results for folder-by-folder searches, keyed by the base GUID tag without the
        /// cumulative suffix.
        /// </summary>
        private readonly ConcurrentDictionary<string, CumulativeResult> cumulativeResults =
            new ConcurrentDictionary<string, CumulativeResult>();

        /// <summary>
        /// Overwritten by every Search call; CallSearchCallback passes it on, but the wrapped
        /// callbacks ignore that argument and use the value captured for their own call.
        /// </summary>
        private GhostingOptions ghostingOptions;

        // folders: could be null
        public void Search<T>(IList<string> folders, bool searchFoldersOneByOne, string filter, Action<IList<SearchItem>, GhostingOptions> searchCallback, GhostingOptions ghostingOptions) where T : Entity
        {
            // Only one ghosting-options value is stored per wrapper. Each callback is wrapped so
            // that it receives the value passed to its own Search call.
            this.ghostingOptions = ghostingOptions;
            // Copied into a local so the lambda calls the original callback rather than itself,
            // because the parameter is reassigned on the next line.
            var callback = searchCallback;
            searchCallback = (items, go) => callback(items, ghostingOptions);

            // With no folders nothing is sent to Outlook: the callback is registered and
            // immediately removed through the same dictionary, then invoked synchronously with an
            // empty list.
            if ((folders == null) || (folders.Count == 0))
            {
                var searchTag = Guid.NewGuid().ToString();

                searchCallbacks.TryAdd(searchTag, searchCallback);
                Action<IList<SearchItem>, GhostingOptions> storedAction;
                if (searchCallbacks.TryRemove(searchTag, out storedAction))
                {
                    log.Debug(string.Format("No folders for searchTag = '{0}' and filter = '{1}'.", searchTag, filter));
                    searchCallback(new List<SearchItem>(), ghostingOptions);
                }
            }
            else
            {
                // Guid.ToString() yields only hex digits and hyphens, so it never contains the
                // cumulative sign "z"; IsCumulativeTag and GetPureTagFromCumulative rely on that.
                var searchBaseTag = Guid.NewGuid().ToString();

                if (!searchFoldersOneByOne)
                {
                    // All folders go into a single AdvancedSearch as a comma-separated list of
                    // single-quoted paths, e.g. 'A','B', and the callback fires once with that
                    // search's result.
                    var quotedFolders = folders.Select(f => string.Format("'{0}'", f));
                    var scope = String.Join(",", quotedFolders);
                    SearchInScope(searchBaseTag, scope, filter, searchCallback);
                }
                else
                {
                    // Duplicates are dropped before counting, because the CumulativeResult is
                    // sized to the number of per-folder searches started here.
                    var distinctedFolders = folders.Distinct().ToList();
                    // create shared object to store cumulative result
                    cumulativeResults.TryAdd(searchBaseTag, new CumulativeResult(distinctedFolders.Count));

                    for (var index = 0; index < distinctedFolders.Count; index++)
                    {
                        var folder = distinctedFolders[index];
                        var ind = index;
                        // The tag for each folder is the base GUID + "z" + its position, e.g.
                        // '<guid>z0', '<guid>z1'; all of them share the same wrapped callback.
                        var cumulativeTag = searchBaseTag + CUMULATIVE_PORTION_SIGN + ind;
                        var quote = string.Format("'{0}'", folder);
                        SearchInScope(cumulativeTag, quote, filter, searchCallback);
                    }
                }
            }
        }

        // folders: should not be null
        private void SearchInScope(string searchTag, string scope, string filter, Action<IList<SearchItem>, GhostingOptions> searchCallback)
        {
            // we should not change the order of this lines
            searchCallbacks.TryAdd(searchTag, searchCallback);

            log.Debug(string.Format("AddinContext.App.AdvancedSearch. scope = '{0}', filter = '{1}', searchTag = '{2}'{3}. STARTED", scope, filter, searchTag, Environment.NewLine));
            try
            {
                Outlook.Search searchObject = null;
                try
                {
                    // AdvancedSearch only starts the search; results arrive later through the
                    // complete or stopped handler carrying this tag, which is why the callback was
                    // registered first.
                    searchObject = AddinContext.App.AdvancedSearch(scope, filter, false, searchTag);
                }
                finally
                {
                    // The returned Search object is released straight away; the handlers work with
                    // the Search object they receive.
                    Marshalling.ReleaseOutlookObject(searchObject);
                }
            }
            catch (Exception exp)
            {
                var msg = string.Format("AddinContext.App.AdvancedSearch. scope = '{0}', filter = '{1}', searchTag = '{2}'{3}Error: '{4}'", 
                    scope, filter, searchTag, Environment.NewLine, exp.Message);
                log.Error(msg);
                // A failure to start is reported as an empty result through the normal path, so
                // the registered callback is removed and, for a per-folder tag, counted as one
                // finished portion.
                CallSearchCallback(searchTag, new List<SearchItem>());
            }
        }

        /// <summary>
        /// Reads the table in batches and skips distribution lists. It converts the modification
        /// time from UTC to local and keeps one SearchItem per store/entry key, preferring the
        /// fresher row as judged by DoesThisItemMoreFreshThenPassed.
        /// </summary>
        private List<SearchItem> ProcessSearchResult(Outlook.Table table, bool isItCalendarSearch)
        {
            AddColumns(table, isItCalendarSearch);

            var mapItems = new Dictionary<string, SearchItem>();
            var watch = new System.Diagnostics.Stopwatch();
            watch.Start();
            var count = 1;
            while (!table.EndOfTable)
            {
                log.Debug(string.Format("Item #{0} is processing", count));
                // GetArray returns a two-dimensional array, rows by columns, with at most 100
                // rows, and advances the table; the loop ends once EndOfTable becomes true.
                var arr = table.GetArray(100) as Array;

                for (int cntIndex = 0; cntIndex <= arr.GetUpperBound(0); cntIndex++)
                {
                    var naturalMessageClass = arr.GetValue(cntIndex, PR_MESSAGE_CLASS_COLUMN_INDEX).ToString();
                    // on Exchange2007 our distribution lists are search as usual contacts
                    // and are displayed as ordinary contacts in addr search, and not as DLs
                    // generating new entryids for contacts of DL giving errors while ghosting contact attachments
                    if (naturalMessageClass == MESSAGE_CLASS_DISTRIBUTION)
                        continue;

                    // Outlook understands only local time zone. We should to convert it depending of
                    // the current time zone valiue
                    var modifiedDate = arr.GetValue(cntIndex, PR_LAST_MODIFICATION_TIME_COLUMN_INDEX) as DateTime?;
                    if (modifiedDate.HasValue)
                        modifiedDate = modifiedDate.ConvertAnyDateTimeToLocal(DateTimeKind.Utc, null);

                    var entryId = arr.GetValue(cntIndex, PR_ENTRYID_COLUMN_INDEX) as byte[];
                    var longTermEntryId = arr.GetValue(cntIndex, PR_LONGTERM_ENTRYID_FROM_TABLE_COLUMN_INDEX) as byte[];
                    var storeId = arr.GetValue(cntIndex, PR_STORE_ENTRYID_COLUMN_INDEX) as byte[];
                    var meetingSubject = isItCalendarSearch ? arr.GetValue(cntIndex, PR_SUBJECT_COLUMN_INDEX) as string : null;
                    var meetingStartDate = isItCalendarSearch ? arr.GetValue(cntIndex, PR_DATE_START_COLUMN_INDEX) as DateTime? : null;
                    var meetingEndDate = isItCalendarSearch ? arr.GetValue(cntIndex, PR_DATE_END_COLUMN_INDEX) as DateTime? : null;

                    // A non-empty long-term id is preferred; only when it is null or zero-length
                    // does the short entry id become the item's id.
                    var searchItem = new SearchItem(longTermEntryId != null && longTermEntryId.Length > 0 ? longTermEntryId : entryId, 
                        storeId, modifiedDate, isItCalendarSearch, meetingSubject, meetingStartDate, meetingEndDate);

                    var key = searchItem.GetUniqueKey();
                    if (!mapItems.ContainsKey(key))
                    {
                        mapItems.Add(key, searchItem);
                    }
                    else
                    {
                        // Duplicate key: the newcomer replaces the kept row only when it is
                        // fresher, e.g. a kept row dated 10:00 is replaced by one dated 10:05.
                        if (searchItem.DoesThisItemMoreFreshThenPassed(mapItems[key]))
                        {
                            mapItems.Remove(key);
                            mapItems.Add(key, searchItem);
                        }
                    }
                }

                count++;
            }
            watch.Stop();

            return mapItems.Values.ToList();
        }

        /// <summary>
        /// Replaces the table's default columns with the fixed set read through the *_COLUMN_INDEX
        /// constants, adding the calendar ones only when requested. Each column returned by Add and
        /// the Columns collection itself are released. This list must stay in step with those
        /// constants.
        /// </summary>
        private void AddColumns(Outlook.Table table, bool isItCalendarSearch)
        {
            var columns = table.Columns;
            try
            {
                columns.RemoveAll();
                Marshalling.ReleaseOutlookObject(columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0fff0102")); 
                Marshalling.ReleaseOutlookObject(columns.Add("http://schemas.microsoft.com/mapi/proptag/0x66700102")); 
                Marshalling.ReleaseOutlookObject(columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0FFB0102")); 
                Marshalling.ReleaseOutlookObject(columns.Add("http://schemas.microsoft.com/mapi/proptag/0x001a001e")); 
                Marshalling.ReleaseOutlookObject(columns.Add("http://schemas.microsoft.com/mapi/proptag/0x30080040"));
                if (isItCalendarSearch)
                {
                    Marshalling.ReleaseOutlookObject(columns.Add("http://schemas.microsoft.com/mapi/proptag/0x0037001E"));
                    Marshalling.ReleaseOutlookObject(columns.Add("urn:schemas:calendar:dtstart"));
                    Marshalling.ReleaseOutlookObject(columns.Add("urn:schemas:calendar:dtend"));
                    Marshalling.ReleaseOutlookObject(columns.Add("urn:schemas-microsoft-com:office:office#Keywords"));
                }
            }
            finally
            {
                Marshalling.ReleaseOutlookObject(columns);
            }
        }

        // finish
        private void App_AdvancedSearchStopped(Outlook.Search searchObject)
        {
            log.DebugFormat("Processing search (Tag = {0}) is stopped", searchObject.Tag);
            // A stopped search delivers an empty list, so the caller still gets its callback, with
            // no items.
            CallSearchCallback(searchObject.Tag, new List<SearchItem>());
        }
        
        /// <summary>
        /// Any failure while reading the table is logged and turned into an empty list, so the
        /// callback still fires and, for per-folder tags, the cumulative count still advances.
        /// </summary>
        private void App_AdvancedSearchComplete(Outlook.Search searchObject)
        {
            log.DebugFormat("Processing search result for the Tag = {0}.", searchObject.Tag);
            List<SearchItem> list;
            try
            {
                list = GetSearchItems(searchObject);
            }
            catch (Exception exp)
            {
                log.Error(string.Format("Processing search result for the Tag = {0} failed. Error: '{1}'", searchObject.Tag, exp.Message));
                list = new List<SearchItem>();
            }
            CallSearchCallback(searchObject.Tag, list);
        }

        /// <summary>
        /// Opens the search's table and releases it even if reading throws; the calendar columns
        /// are requested when the search filter contains the calendar marker. The outer finally
        /// only logs the count, which is 0 when reading failed.
        /// </summary>
        private List<SearchItem> GetSearchItems(Outlook.Search searchObject)
        {
            var table = searchObject.GetTable(); // Get search table

            List<SearchItem> list = null;
            try
            {
                try
                {
                    var isItCalendarSearch = searchObject.Filter.Contains(calendarFilterSign);
                    list = ProcessSearchResult(table, isItCalendarSearch);
                }
                finally
                {
                    Marshalling.ReleaseOutlookObject(table);
                }

                log.Debug("Search item list is created.");
            }
            finally
            {
                log.Debug(string.Format("App_AdvancedSearchComplete. searchTag = '{0}'{1}. List.Count = {2}. FINISHED", searchObject.Tag, Environment.NewLine, list != null ? list.Count : 0));
            }

            return list;
        }

        /// <summary>
        /// Single dispatch point for every outcome. TryRemove makes each tag fire at most once, so
        /// a second event or error for the same tag is ignored. Plain tags invoke the callback
        /// directly. Per-folder tags add their list to the shared CumulativeResult, and the
        /// callback runs only when that result reports done, after which the shared entry is
        /// removed.
        /// </summary>
        private void CallSearchCallback(string searchTag, List<SearchItem> list)
        {
            Action<IList<SearchItem>, GhostingOptions> action;
            if (searchCallbacks.TryRemove(searchTag, out action))
            {
                // no need to concatenate search results
                if (!IsCumulativeTag(searchTag))
                {
                    action(list, ghostingOptions);
                }
                else
                {
                    // concatenate search results
                    var pureSearchTag = GetPureTagFromCumulative(searchTag);
                    // Indexer access relies on Search having created the entry for this base tag
                    // before starting any per-folder search.
                    var results = cumulativeResults[pureSearchTag];
                    results.Add(list);

                    // if all (cumulative) searches are done - call Action
                    if (results.IsItDone())
                    {
                        CumulativeResult cumulativeResult;
                        cumulativeResults.TryRemove(pureSearchTag, out cumulativeResult);
                        // The ghostingOptions argument here is the wrapper's latest value, but the
                        // wrapping lambda from Search substitutes the value captured for its own
                        // call.
                        action(results.GetResult(), ghostingOptions);
                    }
                }
            }
        }

        /// <summary>
        /// Everything before the first "z", e.g. '&lt;guid&gt;z12' gives '&lt;guid&gt;'; since the
        /// GUID part holds no "z", the first one is the separator.
        /// </summary>
        private string GetPureTagFromCumulative(string cumulativeTag)
        {
            var index = cumulativeTag.IndexOf(CUMULATIVE_PORTION_SIGN);
            return cumulativeTag.Substring(0, index);
        }

        /// <summary>
        /// True only for per-folder tags, because the GUID tags built by Search never contain "z".
        /// </summary>
        private bool IsCumulativeTag(string tag)
        {
            return tag.Contains(CUMULATIVE_PORTION_SIGN);
        }
    }
}
