namespace PellaRel.Addin.Outlook.Common.Entities.Enums
{
	/// <summary>
	/// The user's answer on linking an e-mail domain to a company: link it, remember not to, or
	/// record nothing.
	/// </summary>
	public enum CompanyDomainAssignOption
	{
		DontLink,
		Assign,
		NotAssign
	}
}
