/*
 * Contract for wrapping an Entity in a CrmEntityWrapper.
 */
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers;

namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface IEntityWrapperFactory
	{
		CrmEntityWrapper CreateWrapper(Entity entity);
	}
}
