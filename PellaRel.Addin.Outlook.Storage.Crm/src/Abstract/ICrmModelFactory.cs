/*
 * Creates the CRM search objects for an entity and the models that wrap a CrmEntity as generic,
 * company or person models.
 */
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface ICrmModelFactory
	{
		ICrmSearch GetCrmSearch(string databaseGuid, Entity entity);

		/// <summary>
		/// Same search contract, also given an action name.
		/// </summary>
		ICrmSearch GetCrmActionSearch(string databaseGuid, Entity entity, string actionName);

		ICrmEntityModel GetCrmEntityModel(CrmEntity entity);

		ICompanyModel GetCompanyModel(CrmEntity entity);

		IPersonModel GetPersonModel(CrmEntity entity);
	}
}
