/*
 * Per-sender record: the database picked (a Guid and string pair, null until chosen) and whether
 * that choice applies to all remaining emails from the sender.
 */
using System;
using System.Collections.Generic;

namespace PellaRel.AddIn.Outlook.Commands.Sync.Parameters.SyncEmailCommandParameterParts
{
    internal class MultiEmailsSyncingDataSelectedDatabase
    {
        public string SenderEmail { get; private set; }
        public KeyValuePair<Guid, string>? SelectedDatabase { get; set; }
        public bool ShouldApplyAllEmailsToSelectedDatabase { get; set; }

        public MultiEmailsSyncingDataSelectedDatabase(string senderEmail, KeyValuePair<Guid, string>? selectedDatabase)
        {
            SenderEmail = senderEmail;
            SelectedDatabase = selectedDatabase;
        }
    }
}
