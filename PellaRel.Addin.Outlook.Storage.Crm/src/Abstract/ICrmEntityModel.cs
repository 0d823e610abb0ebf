/*
 * Contract for a model that wraps one CrmEntity and saves it asynchronously.
 */
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface ICrmEntityModel
	{
		CrmEntity CrmEntity { get; }

		Task Save();
	}
}
