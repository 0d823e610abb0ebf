using System;
using System.IO;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.AddIn.Outlook.Commands.Sync;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters.SyncEmailCommandParameterParts;
using Xunit;

namespace PellaRel.Tests.AddIn
{
    /// <summary>
    /// The batch e-mail sync hands each e-mail to SyncToOutlookCommand as a JSON copy of its
    /// SyncEmailCommandParameter.
    /// </summary>
    public class SyncEmailBatchTests
    {
        [Fact]
        public void JsonCopy_NamesTheMailByItsIds_AndLeavesTheBatchDataOut()
        {
            var app = Application.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleMailbox.xml"));
            var mail = (MailItem)app.Session.GetItemFromID("000000001BC5EDB4799FD8EEC67C66122F47EB7300000009");
            var sentDate = new DateTime(2026, 12, 1, 9, 30, 0);
            var parameter = new SyncEmailCommandParameter(mail, SavingOption.MarkTaskToCreate, sentDate, false, false, false,
                new MultiEmailsSyncingData { TotalEmailsCount = 2 });

            var copy = SyncToOutlookCommandParameter.FromJson(parameter.ToJson()).SyncEmailCommandParameter;

            Assert.Equal(mail.EntryID, copy.EntryId);
            Assert.Equal("000000001BC5EDB4799FD8EEC67C66122F47EB73", copy.StoreId);
            Assert.Equal(SavingOption.MarkTaskToCreate, copy.SavingOption);
            Assert.Equal(sentDate, copy.SentDate);
            Assert.False(copy.UseQuickSyncing);
            Assert.Null(copy.MailItem);
            Assert.Null(copy.MultiEmailsSyncingData);
        }

        /// <summary>
        /// The command runs again on a copy without its mail item; a copy of that copy names no item,
        /// so the batch step fails there instead of starting over.
        /// </summary>
        [Fact]
        public void SyncToOutlook_FailsForACopyThatNamesNoMail()
        {
            var parameter = new SyncEmailCommandParameter(null, SavingOption.SaveEntityToCRM) { EntryId = "stale", StoreId = "stale" };

            var copy = SyncToOutlookCommandParameter.FromJson(parameter.ToJson());
            var result = (SyncToOutlookCommand.SyncResult)new SyncToOutlookCommand(null, null).Execute(copy);

            Assert.Null(copy.SyncEmailCommandParameter.EntryId);
            Assert.True(result.CurrentTask.TaskCompletionSource.Task.IsFaulted);
            Assert.Null(result.Email);
        }
    }
}
