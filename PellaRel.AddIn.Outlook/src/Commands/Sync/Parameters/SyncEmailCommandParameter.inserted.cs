using PellaRel.Addin.Outlook.Common.Entities.Enums;
using System;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters.SyncEmailCommandParameterParts;
using Newtonsoft.Json;

namespace PellaRel.AddIn.Outlook.Commands.Sync.Parameters
{
    internal class SyncEmailCommandParameter
    {
        [JsonIgnore]
        public object MailItem;

        public SavingOption SavingOption;

        public DateTime? SentDate;

        public bool IsOnSendSyncing;

        public bool CRMSynchBeforeSend;

        /// <summary>
        /// Defaults to true both here and in the constructor, so quick syncing stays on unless a
        /// caller passes false.
        /// </summary>
        public bool UseQuickSyncing = true;

        /// <summary>
        /// Defaults to null; one instance passed with several emails lets them share per-sender
        /// database choices and progress counters.
        /// </summary>
        [JsonIgnore]
        public MultiEmailsSyncingData MultiEmailsSyncingData { get; set; }

        /// <summary>
        /// The loading task whose children include this e-mail; completed once the e-mail is handled.
        /// </summary>
        [JsonIgnore]
        public SyncLoadingTaskCompleter SyncTaskCompleter { get; set; }

        public SyncEmailCommandParameter(object mailItem, SavingOption savingOption = SavingOption.Keep, DateTime? sentDate = null, bool isOnSendSyncing = false, bool crmSynchBeforeSend = false,
            bool useQuickSyncing = true, MultiEmailsSyncingData multiEmailsSyncingData = null)
        {
            MailItem = mailItem;
            SavingOption = savingOption;
            SentDate = sentDate;
            IsOnSendSyncing = isOnSendSyncing;
            CRMSynchBeforeSend = crmSynchBeforeSend;
            UseQuickSyncing = useQuickSyncing;
            MultiEmailsSyncingData = multiEmailsSyncingData;
        }

        /// <summary>
        /// A JSON copy of the plain values: the Outlook item, the batch data and the completer stay out.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
