/*
 * Declares the contract for getting view models: CRM search models for an entity in a database,
 * email info and database selector models, and typed CRM entity models.
 */
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Abstract
{
    public interface IModelFactory
    {
        ICrmSearch GetSearchModel(string databaseGuid, Entity entity);
        ICrmSearch GetActionSearchModel(string databaseGuid, Entity entity, string actionName);
        
        IEmailInfo GetEmailInfoModel(Email email);
        IDatabaseSelector GetDatabaseSelectorModel();
        T GetCrmEntityModel<T>(CrmEntity entity) where T : ICrmEntityModel;
    }
}
