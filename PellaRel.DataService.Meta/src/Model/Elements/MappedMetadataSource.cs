/*
 * Describes one mapped source: its table, its Id field, and its fields, references, components and
 * actions, each dictionary keyed by member name. In JSON the four dictionaries appear as arrays
 * and ListVsDictionaryJsonConverter converts them. The indexer looks a name up in Fields before
 * References. GetCrmFieldMapping turns the fields and Id into a case-insensitive map from column
 * to name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PellaRel.DataService.Meta.Helpers;

namespace PellaRel.DataService.Meta.Model.Elements
{
	public class MappedMetadataSource
	{
		public string Name { get; set; }
		public string Title { get; set; }
		public string Table { get; set; }
		public string CrmSource { get; set; }

		public MappedMetadataField Id { get; set; }

		[JsonConverter(typeof(ListVsDictionaryJsonConverter))]
		public Dictionary<string, MappedMetadataField> Fields { get; set; }

		[JsonConverter(typeof(ListVsDictionaryJsonConverter))]
		public Dictionary<string, MappedMetadataReference> References { get; set; }

		[JsonConverter(typeof(ListVsDictionaryJsonConverter))]
		public Dictionary<string, MappedMetadataComponent> Components { get; set; }

		[JsonConverter(typeof(ListVsDictionaryJsonConverter))]
		public Dictionary<string, MappedMetadataAction> Actions { get; set; }

		public MappedMetadataReference BaseSource { get; set; }
		public bool UseInGUI { get; set; }

		public Dictionary<string, string> AdvancedFilters { get; set; }

		public string Plural
		{
			get
			{
				var label = string.Empty;

				// E.g. Class gives Classes, City gives Cities and Order gives Orders. The suffix
				// check is case-sensitive, and a null Name throws.
				if (Name.EndsWith("s")) label = string.Format("{0}es", Name);
				else if (Name.EndsWith("y")) label = string.Format("{0}ies", Name.Substring(0, Name.Length - 1));
				else label = string.Format("{0}s", Name);

				return label;
			}
		}

		public MappedMetadataSource()
		{
			// Every source starts with an Id field on column id of type Int32, kept apart from
			// Fields.
			Id = new MappedMetadataField { Name = "Id", Column = "id", Type = "Int32" };
			Fields = new Dictionary<string, MappedMetadataField>();
			References = new Dictionary<string, MappedMetadataReference>();
			Components = new Dictionary<string, MappedMetadataComponent>();
			Actions = new Dictionary<string, MappedMetadataAction>();
		}

		public MappedMetadataProperty this[string name]
		{
			get
			{
				if (Fields.ContainsKey(name)) return Fields[name];
				else if (References.ContainsKey(name)) return References[name];
				else throw new System.ArgumentException(string.Format("The property '{0}' does not exist.", name), "name");
			}
		}

		public Dictionary<string, string> GetCrmFieldMapping()
		{
			// Id is added to the field list before mapping; ToDictionary throws if a Column is
			// null or two entries share the exact same Column.
			var result = Fields.Values.Union(new[]
				{Id}).ToDictionary((f) => f.Column, (f) => f.Name);

			// The copy uses OrdinalIgnoreCase, so ID and id both find Id; columns that differ only
			// in case make this constructor throw.
			return new Dictionary<string, string>(result, StringComparer.OrdinalIgnoreCase);
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
