/*
 * Contract for looking up a dictionary record uri by system code or by a key field value.
 */
namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface IDictionaryCache
	{
		string GetUri(string databaseGuid, string systemCode);
		string GetUri(string databaseGuid, string sourceName, string keyFieldName, string keyFieldValue);
	}
}
