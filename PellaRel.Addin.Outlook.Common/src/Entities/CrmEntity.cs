using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using PellaRel.Addin.Outlook.Common.Dynamic;

namespace PellaRel.Addin.Outlook.Common.Entities
{
	/// <summary>
	/// A CRM record as the data service returns it. Id (the record URI, e.g.
	/// "http://server/DataService/Person(12)") and Name are data fields; the database, the
	/// selection and the source name are local.
	/// </summary>
	public class CrmEntity : CustomExpandoObject
	{
		private static readonly Regex crmIdRegex = new Regex(@"/(?<table>\w+)\((?<id>[^()/]*)\)/?$");

		/// <summary>
		/// The row's "$uri"; a record given as JSON with an "Id" and no "$uri" keeps that Id. A
		/// row's own numeric "id" stays a data field.
		/// </summary>
		[JsonIgnore]
		public string Id
		{
			get { return Get<string>("$uri") ?? Get<string>("Id"); }
			set { Set("$uri", value); }
		}

		public string Name
		{
			get { return Get<string>("Name"); }
			set { Set("Name", value); }
		}

		[JsonIgnore]
		public string DatabaseGuid { get; set; }

		[JsonIgnore]
		public bool IsSelected { get; set; }

		/// <summary>
		/// The source (table) the record belongs to: the one set beforehand, else the one named in
		/// the Id.
		/// </summary>
		[JsonIgnore]
		public string SourceName
		{
			get
			{
				string sourceName = Get<string>("_sourceName");
				if (string.IsNullOrEmpty(sourceName) && !string.IsNullOrEmpty(Id))
				{
					string id;
					ParseCrmIdToDatasourceAndObject(Id, out sourceName, out id);
				}
				return sourceName;
			}
		}

		[JsonIgnore]
		public string Link { get { return GetLinkFromCrmId(Id); } }

		/// <summary>
		/// The kind of record (a source name, see Configuration.EntityType.Models): the source
		/// the record is saved to when it has no Id yet.
		/// </summary>
		[JsonIgnore]
		public string EntityType
		{
			get { return Get<string>("_sourceName"); }
			set { SetPredefineSourceName(value); }
		}

		public void SetPredefineSourceName(string sourceName)
		{
			Set("_sourceName", sourceName);
		}

		public CrmEntity Copy()
		{
			var copy = new CrmEntity { RawData = RawData, DatabaseGuid = DatabaseGuid, IsSelected = IsSelected };
			copy.SetPredefineSourceName(Get<string>("_sourceName"));
			return copy;
		}

		public override string ToString()
		{
			return Name;
		}

		public static string GetLinkFromCrmId(string crmId)
		{
			return string.IsNullOrEmpty(crmId) ? null : AutocompletedCrmWebLink(crmId);
		}

		/// <summary>
		/// A link typed without a scheme, e.g. "server/DataService/Person(1)", gets "http://".
		/// </summary>
		public static string AutocompletedCrmWebLink(string link)
		{
			return Regex.IsMatch(link, @"^\w+://") ? link : "http://" + link.TrimStart('/');
		}

		public static string GetCrmIdFromObjectId(string serverUrl, string table, string id)
		{
			return string.Format("{0}/{1}({2})", (serverUrl ?? string.Empty).TrimEnd('/'), table, id);
		}

		/// <summary>
		/// Splits ".../Person(12)" into "Person" and "12"; an id of another form gives nulls.
		/// </summary>
		public static void ParseCrmIdToDatasourceAndObject(string crmId, out string table, out string id)
		{
			Match match = crmIdRegex.Match(crmId ?? string.Empty);
			table = match.Success ? match.Groups["table"].Value : null;
			id = match.Success ? match.Groups["id"].Value : null;
		}
	}
}
