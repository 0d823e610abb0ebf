/*
 * Contract for the client of the CRM data service. It covers per-database authorization and
 * tokens, reads by source name or by uri, actions on one entity or on a whole source, writes by
 * post, patch, delete and file upload, and mapped metadata for the sources. Each call names the
 * database to authorize against, and read calls also take a list of database guids, which
 * BaseCrmSearch passes as null.
 */
using System;
using System.Collections.Generic;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;
using PellaRel.DataService.Meta.Model.Elements;

namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface IDataServiceClient : IDisposable
	{
		string ServerUrl { get; }
		object UserId { get; }
		string UserName { get; }
		string UserUri { get; }
		CrmPermissions Permissions { get; }
		ISettingsProvider SettingsProvider { get; }
		string LastError { get; set; }
		bool UseUTC { get; }

		bool IsAuthorized(string databaseGuid);
		string Authorize(string databaseGuid, ActivitySecurityLevels securityLevels, ServiceInstructions serviceInstructions);
		void TestAuthorize(string databaseGuid, string user, string password);
		void ResetToken(string databaseGuid);
		/// <summary>
		/// Each read comes in two forms, one deserialized to T and one returning the raw string.
		/// </summary>
		List<T> GetData<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string sourceName, string query = null);
		string GetData(string authDatabaseGuid, IEnumerable<string> databasesGuids, string sourceName, string query);
		T GetDataByUri<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string uri, string query);
		string GetDataByUri(string authDatabaseGuid, IEnumerable<string> databasesGuids, string uri, string query);
		/// <summary>
		/// Runs an action against one entity uri, while ExecuteActionForSource runs it against a
		/// whole source.
		/// </summary>
		T ExecuteAction<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string entityUri,
			string actionName, IDictionary<string, string> parameters = null);
		T ExecuteActionForSource<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string sourceName, string actionName,
			IDictionary<string, string> parameters = null);
		/// <summary>
		/// Records read from a uri; a relative uri is taken under the source.
		/// </summary>
		IList<T> GetEntities<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string sourceName, string uri,
			string query, IDictionary<string, string> parameters);
		Uri CreateObjectLink(string sourceName, string objectId);
		string PostData(string databaseGuid, string sourceName, IDictionary<string, object> content);
		string PatchData(string databaseGuid, string uri, IDictionary<string, object> content);
		void Delete(string databaseGuid, string uri);
		string PostFile(string databaseGuid, string name, string path, bool isAttachment);
		/// <summary>
		/// BaseCrmSearch reads descriptor fields, field titles and the UseInGUI flag from these
		/// sources.
		/// </summary>
		IEnumerable<MappedMetadataSource> GetMetadatas(string databaseGuid);
		MappedMetadataSource GetMetadata(string databaseGuid, string sourceName);
	}
}
