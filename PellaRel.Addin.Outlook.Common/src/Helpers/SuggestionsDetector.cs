using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Common.Helpers
{
    /// <summary>
    /// Finds CRM records named in an e-mail subject, written as "Source(id)", e.g.
    /// "Re: offer Opportunity(42)".
    /// </summary>
    public class SuggestionsDetector
    {
        private static readonly Regex crmObjectRegex = new Regex(@"\b(?<table>[A-Z]\w*)\((?<id>\d+)\)");

        public string[] DetectCrmIDsFromSubject(string serverUrl, string subject)
        {
            return crmObjectRegex.Matches(subject ?? string.Empty).Cast<Match>()
                .Select(m => CrmEntity.GetCrmIdFromObjectId(serverUrl, m.Groups["table"].Value, m.Groups["id"].Value))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// The suggestions whose record is named in the subject, by "Source(id)" or by name,
        /// ignoring case.
        /// </summary>
        public IList<CrmEntity> DetectAndMatch(string subject, IList<CrmEntity> suggestions)
        {
            subject = subject ?? string.Empty;
            var objects = crmObjectRegex.Matches(subject).Cast<Match>().Select(m => m.Value).ToList();
            return suggestions.Where(s =>
                (!string.IsNullOrEmpty(s.Name) && subject.IndexOf(s.Name, StringComparison.OrdinalIgnoreCase) >= 0) ||
                objects.Any(o => (s.Id ?? string.Empty).EndsWith("/" + o, StringComparison.OrdinalIgnoreCase))).ToList();
        }
    }
}
