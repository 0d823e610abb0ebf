/*
 * Contract for a CRM person model with a settable primary email.
 */
namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface IPersonModel : ICrmEntityModel
	{
		string PrimaryEmail { get; set; }
	}
}
