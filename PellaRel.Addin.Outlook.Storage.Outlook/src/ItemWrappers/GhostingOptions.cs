/*
 * Bundles a date-time mode callback and three boolean switches that the wrappers' ghosting and
 * fill methods take as a parameter.
 */
using System;

namespace PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers
{
    public class GhostingOptions
    {
        public Func<DateTimeMode> GetDateTimeMode { get; set; }

        public bool ShouldExtractTrackingIDFromEmail { get; set; }

        public bool ShouldCheckAnotherEmailsWithTheSameConversationID { get; set; }

        public bool ShouldTryToFindContactInAllDatabases { get; set; }
    }
}
