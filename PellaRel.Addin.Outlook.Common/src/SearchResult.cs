/*
 * Carries a found flag together with the sync issues gathered during a search; both fields are set
 * once by the constructor.
 */
using System.Collections.Generic;
using PellaRel.Addin.Outlook.Common.Sync;

namespace PellaRel.Addin.Outlook.Common
{
    public class SearchResult
    {
        public readonly bool IsFound;
        public readonly IList<SyncIssue> Issues;

        public SearchResult(bool isFound, IList<SyncIssue> issues)
        {
            this.IsFound = isFound;
            this.Issues = issues;
        }
    }
}
