using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers
{
    /// <summary>
    /// Wrapper of a calendar meeting, kept in the CRM's "Meeting" source. Its times come with the
    /// meetings to sync (CrmStorage converts them there), so reloading a meeting to sync reads the
    /// other fields only.
    /// </summary>
    internal class MeetingWrapper : CrmEntityWrapper
    {
        private readonly Meeting meeting;

        protected override string SourceName => "Meeting";

        protected override Entity Entity => meeting;

        public MeetingWrapper(IDataServiceClient dataServiceClient, ICacheStorage cacheStorage, IDictionaryCache dictionaryCache, Meeting meeting)
            : base(dataServiceClient, cacheStorage, dictionaryCache)
        {
            this.meeting = meeting;
        }

        protected override string BuildGetDataToSyncQuery()
        {
            return "$select=Subject,Location,Description,ReminderMinutes,Importance,Recurrence";
        }
    }
}
