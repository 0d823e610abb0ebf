/*
 * Incoming or outgoing mail; Undefined, being 0, is a field's default.
 */
namespace PellaRel.Addin.Outlook.Common.Entities.Enums
{
	public enum EmailType
	{
		Undefined = 0,
		Incoming,
		Outgoing
	}
}
