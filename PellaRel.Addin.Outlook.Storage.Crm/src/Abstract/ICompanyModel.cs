/*
 * Contract for a CRM company whose email domains are assigned or ignored.
 */
namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface ICompanyModel : ICrmEntityModel
	{
		string Name { get; }

		bool IsDomainAssignedOrIgnored(string domain);

		void AddDomainToCompanyDomains(string domain);

		void AddDomainToIgnoreCompanyDomains(string domain);
	}
}
