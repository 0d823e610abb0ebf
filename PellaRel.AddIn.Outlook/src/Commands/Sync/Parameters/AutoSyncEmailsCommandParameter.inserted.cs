/*
 * Bundle of inputs for automatic email sync: inbound entry IDs, one outbound Email and an entry ID
 * from the auto-sync folder. Setters are private, so values are fixed at construction; the array
 * reference is stored, not copied.
 */
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.AddIn.Outlook.Commands.Sync.Parameters
{
    internal class AutoSyncEmailsCommandParameter
    {
        public string[] InboundEmailEntryIDs { get; private set; }

        public Email OutboundEmail { get; private set; }

        public string EmailEntryIDFromAutoSyncFolder { get; private set; }

        public AutoSyncEmailsCommandParameter(string[] inboundEmailEntryIDs,
                                              Email outboundEmail,
                                              string emailEntryIDFromAutoSyncFolder)
        {
            InboundEmailEntryIDs = inboundEmailEntryIDs;
            OutboundEmail = outboundEmail;
            EmailEntryIDFromAutoSyncFolder = emailEntryIDFromAutoSyncFolder;
        }
    }
}
