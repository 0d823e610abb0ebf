using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PellaRel.Common;
using PellaRel.DataService.Meta.Abstract;
using PellaRel.DataService.Meta.Helpers;
using PellaRel.DataService.Meta.Model.Elements;
using PellaRel.DataService.Meta.Model.Exceptions;
using PellaRel.Studio.Meta;

namespace PellaRel.DataService.Meta.Model
{
	/// <summary>
	/// Mapped sources of one CRM metadata provider: those read from the mapped metadata files
	/// (one MappedMetadataSource as JSON per *.json file), completed from their CRM source, and
	/// those converted on request from a CRM source. Names are matched ignoring case.
	/// </summary>
	public class MappedMetadataProvider : IMappedMetadataProvider
	{
		private readonly Dictionary<string, MappedMetadataSource> sources = new Dictionary<string, MappedMetadataSource>(StringComparer.OrdinalIgnoreCase);
		private readonly object locker = new object();
		private DateTime filesChangedOn = DateTime.MinValue;
		private MetaProvider crmMetaProvider;

		/// <summary>
		/// Until one is set, the default Studio provider of the current context.
		/// </summary>
		public MetaProvider CrmMetaProvider
		{
			get { return crmMetaProvider ?? MetaManager.Default; }
			set { crmMetaProvider = value; }
		}

		public string[] CrmMetadataSourceNames
		{
			get { return CrmMetaProvider.DataSourceNames; }
		}

		/// <summary>
		/// The latest of the mapped files' write times and the CRM sources' load times.
		/// </summary>
		public DateTime GetLastChangedOnDate()
		{
			return CrmMetaProvider.DataSources.Select(ds => ds.SourceTime).Concat(new[] { filesChangedOn }).Max();
		}

		public void LoadMappedMetadata(string mappedMetaDataFolder, Action contextAssigner)
		{
			if (contextAssigner != null)
				contextAssigner();

			lock (locker)
			{
				sources.Clear();
				foreach (string fileName in Directory.GetFiles(mappedMetaDataFolder, "*.json"))
				{
					var source = JsonConvert.DeserializeObject<MappedMetadataSource>(File.ReadAllText(fileName));
					if (!Utils.IsEmpty(source.CrmSource))
						SetMetadataProperties(source);
					sources[source.Name] = source;
					filesChangedOn = new[] { filesChangedOn, File.GetLastWriteTime(fileName) }.Max();
				}
			}
		}

		/// <summary>
		/// A name no mapped file gives is converted from the CRM source of that name.
		/// </summary>
		public MappedMetadataSource GetByName(string name)
		{
			lock (locker)
			{
				if (!sources.ContainsKey(name))
					sources[name] = ConvertMetadataSource(name);
				return sources[name];
			}
		}

		public MappedMetadataSource GetByCrmName(string crmSourceName)
		{
			lock (locker)
			{
				var source = sources.Values.FirstOrDefault(s => Utils.SameText(s.CrmSource, crmSourceName));
				return source ?? GetByName(crmSourceName);
			}
		}

		/// <summary>
		/// Throws ArgumentException when the CRM provider has no source of that name.
		/// </summary>
		public MappedMetadataSource ConvertMetadataSource(string sourceName)
		{
			MetaDataSource crmSource = GetCrmSource(sourceName);
			var source = new MappedMetadataSource
			{
				Name = crmSource.OriginalName,
				Title = crmSource.Title,
				Table = crmSource.BaseTable.Name,
				CrmSource = crmSource.OriginalName,
				UseInGUI = crmSource.UseInGUI,
				Fields = ConvertMetadataFields(sourceName),
				References = ConvertMetadataReferences(sourceName)
			};
			source.Id.Column = crmSource.BaseTable.IDField.Alias;
			return source;
		}

		/// <summary>
		/// Completes a mapped source from its CRM source: the title, table and flags, the type,
		/// title and flags of each mapped field whose Column is a CRM field alias, and the CRM
		/// references the source does not map itself.
		/// </summary>
		public void SetMetadataProperties(MappedMetadataSource source)
		{
			MetaDataSource crmSource = GetCrmSource(source.CrmSource);
			source.Title = Utils.IsEmpty(source.Title) ? crmSource.Title : source.Title;
			source.Table = Utils.IsEmpty(source.Table) ? crmSource.BaseTable.Name : source.Table;
			source.UseInGUI = source.UseInGUI || crmSource.UseInGUI;

			Dictionary<string, MappedMetadataField> crmFields = ConvertMetadataFields(source.CrmSource).Values
				.ToDictionary(f => f.Column, StringComparer.OrdinalIgnoreCase);
			foreach (MappedMetadataField field in source.Fields.Values.Where(f => !Utils.IsEmpty(f.Column) && crmFields.ContainsKey(f.Column)))
			{
				MappedMetadataField crmField = crmFields[field.Column];
				field.Type = crmField.Type;
				field.Title = Utils.IsEmpty(field.Title) ? crmField.Title : field.Title;
				field.IsDescriptor = crmField.IsDescriptor;
				field.DisplayInBrowser = crmField.DisplayInBrowser;
				field.UseInEditor = crmField.UseInEditor;
				field.BelongsToAnEditableTable = crmField.BelongsToAnEditableTable;
			}
			MergerMetadataReferences(source.CrmSource, source.References);
		}

		/// <summary>
		/// Every field of the source's tables except the tables' keys and the reference fields,
		/// named by its alias in camel case: FIRST_NAME gives FirstName.
		/// </summary>
		public Dictionary<string, MappedMetadataField> ConvertMetadataFields(string sourceName)
		{
			MetaDataSource crmSource = GetCrmSource(sourceName);
			List<MetaField> entityFields = crmSource.GetEntityFields();
			var result = new Dictionary<string, MappedMetadataField>();
			foreach (MetaField field in crmSource.Tables.SelectMany(t => t.Fields.Values))
			{
				if (Utils.SameText(field.Name, MetaTable.IdFieldName) || field.Type == MetaType.Reference || Utils.IsEmpty(field.Alias))
					continue;
				var mappedField = new MappedMetadataField
				{
					Name = Utils.UnderscoredToCamelCase(field.Alias),
					Column = field.Alias,
					Title = field.Title,
					Type = GetTypeName(field),
					IsDescriptor = field.IsRecordDescriptor,
					DisplayInBrowser = field.IsAvailableForBrowser && field.Browser.IsBrowserField,
					UseInEditor = field.IsAvailableForEditor && field.Editor.IsEditorField,
					BelongsToAnEditableTable = entityFields.Contains(field)
				};
				result[mappedField.Name] = mappedField;
			}
			return result;
		}

		/// <summary>
		/// Reference fields give many-to-one references named without the trailing "Id"
		/// (COMPANY_ID gives Company); the child sources of the relationship give one-to-many ones.
		/// A reference field that names no source throws MetadataReferenceException.
		/// </summary>
		public Dictionary<string, MappedMetadataReference> ConvertMetadataReferences(string sourceName)
		{
			MetaDataSource crmSource = GetCrmSource(sourceName);
			var result = new Dictionary<string, MappedMetadataReference>();
			foreach (MetaField field in crmSource.Tables.SelectMany(t => t.Fields.Values).Where(f => f.Type == MetaType.Reference))
			{
				string name = Utils.UnderscoredToCamelCase(field.Alias);
				if (name.Length > 2 && name.EndsWith("Id"))
					name = name.Substring(0, name.Length - 2);
				string refSourceName = Utils.IsNull(field.SelectorDataSource) ? field.SourceName : field.SelectorDataSource.OriginalName;
				if (Utils.IsEmpty(refSourceName))
					throw new MetadataReferenceException(crmSource.OriginalName, name);
				MetaDataSource refSource = CrmMetaProvider.GetDataSource(refSourceName);
				result[name] = new MappedMetadataReference
				{
					Name = name,
					Title = field.Title,
					Source = Utils.IsNull(refSource) ? refSourceName : refSource.OriginalName,
					Columns = new[] { field.Alias },
					RefColumns = new[] { Utils.IsNull(refSource) ? MetaTable.IdFieldName : refSource.BaseTable.IDField.Alias },
					Relationship = MappedSourceRelationship.many_to_one
				};
			}
			foreach (MetaSourceRelationshipChildSource child in crmSource.Relationship.ChildSources ?? new MetaSourceRelationshipChildSource[0])
			{
				result[child.Name] = new MappedMetadataReference
				{
					Name = child.Name,
					Title = child.Title,
					Source = child.Name,
					Columns = new[] { child.MasterKeyFieldAlias },
					RefColumns = new[] { child.ForeignKeyFieldAlias },
					Relationship = MappedSourceRelationship.one_to_many
				};
			}
			return result;
		}

		/// <summary>
		/// Adds the CRM references whose names the given ones lack; a given reference wins.
		/// </summary>
		public void MergerMetadataReferences(string sourceName, IDictionary<string, MappedMetadataReference> references)
		{
			var missing = ConvertMetadataReferences(sourceName).Except(references, new KeyValueComparer<MappedMetadataReference>()).ToList();
			foreach (var reference in missing)
				references.Add(reference);
		}

		public IEnumerator<MappedMetadataSource> GetEnumerator()
		{
			lock (locker)
				return sources.Values.ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private MetaDataSource GetCrmSource(string sourceName)
		{
			MetaDataSource crmSource = CrmMetaProvider.GetDataSource(sourceName);
			if (Utils.IsNull(crmSource))
				throw new ArgumentException(string.Format("The CRM metadata source '{0}' does not exist.", sourceName), "sourceName");
			return crmSource;
		}

		/// <summary>
		/// The CLR type name for the field's data format, as the mapped model names types.
		/// </summary>
		private static string GetTypeName(MetaField field)
		{
			switch (MetaUtils.GetDataFormat(field.Type))
			{
				case MetaDataFormat.Reference: return typeof(int).Name;
				case MetaDataFormat.Numeric: return DataTypeUtils.ToNetType(field.RawType).Name;
				case MetaDataFormat.DateTime: return typeof(DateTime).Name;
				case MetaDataFormat.Logical: return typeof(bool).Name;
				case MetaDataFormat.Blob: return typeof(byte[]).Name;
				default: return typeof(string).Name;
			}
		}
	}
}
