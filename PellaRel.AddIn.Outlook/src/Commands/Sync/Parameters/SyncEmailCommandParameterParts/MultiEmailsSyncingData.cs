/*
 * Shared state for a batch of emails synced one after another. The auto-reset QueueWaiter lets one
 * email through at a time, and MarkEmailProcessed counts each finished email and either releases
 * the next or, at the last, disposes the waiter. SenderEmailsAndDatabases remembers, per sender
 * address, which database was chosen.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.AddIn.Outlook.Commands.Sync.Parameters.SyncEmailCommandParameterParts
{
    internal class MultiEmailsSyncingData
    {
        public int TotalEmailsCount;
        public int ProcessedEmailsCount;
        /// <summary>
        /// Starts signalled, so the first wait returns at once; it then resets, blocking the next
        /// until Set.
        /// </summary>
        public AutoResetEvent QueueWaiter = new AutoResetEvent(true);
        public Dictionary<string, MultiEmailsSyncingDataSelectedDatabase> SenderEmailsAndDatabases { get; private set; }
        public object ProcessedEmailsCountLocker = new object();

        public bool IsCancelled;

        public MultiEmailsSyncingData()
        {
            SenderEmailsAndDatabases = new Dictionary<string, MultiEmailsSyncingDataSelectedDatabase>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires email.Sender.EmailAddressEntry to be non-null. A new sender gets an entry with
        /// no database, stored so later emails from that sender get the same object.
        /// </summary>
        public MultiEmailsSyncingDataSelectedDatabase GetMultiEmailsSyncingDataSelectedDatabase(Email email)
        {
            MultiEmailsSyncingDataSelectedDatabase multiEmailsSyncingDataSelectedDatabase = null;
            if (SenderEmailsAndDatabases.ContainsKey(email.Sender.EmailAddressEntry.Email))
            {
                multiEmailsSyncingDataSelectedDatabase = SenderEmailsAndDatabases[email.Sender.EmailAddressEntry.Email];
            }
            else
            {
                multiEmailsSyncingDataSelectedDatabase = new MultiEmailsSyncingDataSelectedDatabase(email.Sender.EmailAddressEntry.Email, null);
                SenderEmailsAndDatabases.Add(email.Sender.EmailAddressEntry.Email, multiEmailsSyncingDataSelectedDatabase);
            }

            return multiEmailsSyncingDataSelectedDatabase;
        }

        /// <summary>
        /// Counts one more email as processed and sets the waiter for the next one. At the last
        /// email the waiter is disposed instead of set.
        /// </summary>
        public void MarkEmailProcessed()
        {
            lock (ProcessedEmailsCountLocker)
            {
                // The lock keeps the count and the waiter swap together when emails finish on
                // different threads.
                ProcessedEmailsCount++;

                // Example with TotalEmailsCount 3: calls one and two set the waiter, call three
                // disposes it. TotalEmailsCount must be set before the first call, and this should
                // run at most once per email, since the waiter is null after the last.
                if (ProcessedEmailsCount < TotalEmailsCount)
                {
                    QueueWaiter.Set();
                }
                else
                {
                    QueueWaiter.Dispose();
                    QueueWaiter = null;
                }
            }
        }
    }
}
