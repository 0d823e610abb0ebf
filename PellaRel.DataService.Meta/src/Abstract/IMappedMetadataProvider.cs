/*
 * Declares how mapped metadata sources are loaded from a folder and then found by their own name
 * or by a linked CRM source name. Enumerating a provider yields its MappedMetadataSource entries.
 * The Convert and Merger members work from a source name and return or update fields and
 * references.
 */
using System;
using System.Collections.Generic;
using PellaRel.DataService.Meta.Model.Elements;
using PellaRel.Studio.Meta;

namespace PellaRel.DataService.Meta.Abstract
{
	public interface IMappedMetadataProvider : IEnumerable<MappedMetadataSource>
	{
		MetaProvider CrmMetaProvider { get; set; }
		string[] CrmMetadataSourceNames { get; }

		DateTime GetLastChangedOnDate();

		void LoadMappedMetadata(string mappedMetaDataFolder, Action contextAssigner);

		MappedMetadataSource GetByName(string name);
		MappedMetadataSource GetByCrmName(string crmSourceName);
		MappedMetadataSource ConvertMetadataSource(string sourceName);
		void SetMetadataProperties(MappedMetadataSource source);
		Dictionary<string, MappedMetadataField> ConvertMetadataFields(string sourceName);
		Dictionary<string, MappedMetadataReference> ConvertMetadataReferences(string sourceName);
		void MergerMetadataReferences(string sourceName, IDictionary<string, MappedMetadataReference> references);
	}
}
