/*
 * Loads CRM data for a contact and caches the outcome. When the contact already has a CRM id and
 * its cached CRM data has not expired, it skips CRM and returns a task that yields true.
 */
using System.Threading;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;

namespace PellaRel.Addin.Outlook.Storage.Storages
{
    internal class ContactStorage : EntityStorage
    {
        public override Task<bool> LoadCrmInfo(Entity entity)
        {
            Contact contact = entity as Contact;

            // The completed-true task lets callers await both paths the same way.
            if (!string.IsNullOrEmpty(contact.CrmId) && !contact.IsCachedDataFromCRMExpiredForEntity())
                return Task<bool>.Factory.StartNew(() => true, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);

            // The loading flag is cleared first in the continuation, so it resets even when the
            // CRM task faulted or was cancelled.
            contact.IsLoadingFromCrm = true;

            return CrmStorage.GetEntityData(contact, true).ContinueWith<bool>(t =>
            {
                contact.IsLoadingFromCrm = false;
                if (t.Status != TaskStatus.RanToCompletion)
                    ExceptionHelper.RethrowAggregateException(t.Exception);
                
                // IsInvalidatedCRMDataInCache will be true, when we failed to find the contact in CRM
                // and we need to cache the result
                if (t.Result || contact.IsInvalidatedCRMDataInCache)
                    CacheStorage.InsertOrUpdateEntity(contact, true);
                return t.Result;
            }, TaskScheduler.Default);
        }
    }
}
