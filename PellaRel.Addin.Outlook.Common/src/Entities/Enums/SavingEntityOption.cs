/*
 * Default is the zero value, so an unset field holds it.
 */
namespace PellaRel.Addin.Outlook.Common.Entities.Enums
{
	public enum SavingEntityOption
	{
		Default,
		WithoutAdditionalNotification
	}
}
