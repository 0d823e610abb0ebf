/*
 * Contract behind CRM lookup dialogs: observable suggestion and result lists, selection by entity
 * or uri, key search, grid data for one source, source actions and object links.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	public interface ICrmSearch
	{
		event Action<CrmEntity> SelectionChanged;

		Entity Entity { get; }
		ObservableCollection<CrmEntity> Suggestions { get; }
		ObservableCollection<CrmEntity> SearchResult { get; }
		CrmEntity SelectedCrmEntity { get; }
		Dictionary<string, string> Filters { get; set; }

		void SelectCrmEntity(CrmEntity crmEntity);
		/// <summary>
		/// Selects the record that the uri points to rather than an already loaded entity.
		/// </summary>
		void SelectCrmEntity(string uri);
		void ResolveContactFromSelectedSuggestedContact();
		Dictionary<string, string> GetAllowedSources();
		void SearchByKey(string key);
		Task<DataTable> GetGridData(string key, string sourceName);
		IEnumerable<object> ExecuteActionForSource(string actionName, Dictionary<string, string> parameters);
		Uri CreateObjectLink(string sourceName, string objectId);
	}
}
