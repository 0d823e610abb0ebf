/*
 * Contract for assigning a value to a named property on any target object.
 */
namespace PellaRel.Addin.Outlook.Storage.Outlook.Utils
{
	public interface IPropertyAccessor
	{
		void SetProperty(object target, string propertyName, object value);
	}
}
