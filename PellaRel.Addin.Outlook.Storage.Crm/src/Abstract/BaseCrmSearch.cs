/*
 * Backs a CRM lookup for one Outlook entity with two observable lists: Suggestions, seeded from
 * the entity's own CrmMatches, and SearchResult, filled by key searches. Subclasses supply
 * GenerateQuery, SearchByKeyAsList and GetAllowedSources. SearchByKey and GetGridData run the
 * query on a thread-pool thread, and SearchByKey pushes its list changes onto the GUI through
 * GUIContext. SelectCrmEntity moves entries between the two lists, sets IsSelected, re-sorts both
 * by Name and raises SelectionChanged. Entries are matched by Id together with DatabaseGuid
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers;
using PellaRel.Addin.Outlook.Storage.Crm.Meta;
using PellaRel.DataService.Meta.Model.Elements;

namespace PellaRel.Addin.Outlook.Storage.Crm.Abstract
{
	/// <summary>
	/// Base for ICrmSearch implementations that keeps the suggestion and result lists in step with
	/// the current selection.
	/// </summary>
	internal abstract class BaseCrmSearch : ICrmSearch
	{
		protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public abstract Dictionary<string, string> GetAllowedSources();
		/// <summary>
		/// Called on a thread-pool thread by both SearchByKey and GetGridData.
		/// </summary>
		public abstract IList<CrmEntity> SearchByKeyAsList(CrmQuery query);
		/// <summary>
		/// Builds the query for a search key; GetGridData replaces the SourceNames of the returned
		/// query with a single source.
		/// </summary>
		protected abstract CrmQuery GenerateQuery(string key);

		/// <summary>
		/// May be null, in which case the constructor and SelectCrmEntity leave both lists
		/// untouched.
		/// </summary>
		readonly Entity entity;

		protected readonly string databaseGuid;
		protected readonly IDataServiceClient dataServiceClient;

		public event Action<CrmEntity> SelectionChanged;

		public Entity Entity
		{
			get { return entity; }
		}
		/// <summary>
		/// Null whenever the entity is not a Contact, which turns off the email handling and the
		/// contact resolution below.
		/// </summary>
		protected Contact Contact
		{
			get { return entity as Contact; }
		}
		public Dictionary<string, string> Filters { get; set; }

		readonly ObservableCollection<CrmEntity> suggestions = new ObservableCollection<CrmEntity>();
		public ObservableCollection<CrmEntity> Suggestions
		{
			get
			{
				return suggestions;
			}
		}
		readonly ObservableCollection<CrmEntity> searchResult = new ObservableCollection<CrmEntity>();
		public ObservableCollection<CrmEntity> SearchResult
		{
			get
			{
				return searchResult;
			}
		}

		CrmEntity selectedCrmEntity;
		/// <summary>
		/// Falls back to the first suggestion flagged IsSelected while no entity has been chosen
		/// explicitly.
		/// </summary>
		public CrmEntity SelectedCrmEntity
		{
			get
			{
				if (selectedCrmEntity == null)
					selectedCrmEntity = Suggestions.FirstOrDefault(s => s.IsSelected);
				return selectedCrmEntity;
			}
		}

		/// <summary>
		/// A resolved contact contributes only its selected match to Suggestions, and any other
		/// entity contributes all of its matches, each added as the result of Copy.
		/// </summary>
		public BaseCrmSearch(string databaseGuid, Entity entity, IDataServiceClient dataServiceClient)
		{
			this.databaseGuid = databaseGuid;
			this.entity = entity;
			this.dataServiceClient = dataServiceClient;

			if (entity != null)
			{
				if (Contact != null && Contact.IsResolved)
				{
					Suggestions.Add(Contact.CrmMatches.FirstOrDefault(m => m.IsSelected).Copy());
				}
				else
				{
					foreach (var m in entity.CrmMatches)
						Suggestions.Add(m.Copy());
				}
			}
		}

		/// <summary>
		/// Passing null clears every IsSelected flag, but it still raises SelectionChanged.
		/// </summary>
		public void SelectCrmEntity(CrmEntity crmEntity)
		{
			if (entity != null)
			{
				// Suggestions that are not among the entity's own CrmMatches were added by earlier
				// selections, so they are deselected and sent back to SearchResult; ToArray
				// snapshots them because the loop changes Suggestions.
				foreach (var s in Suggestions.Where(s => !entity.CrmMatches.Any(m => m.Id == s.Id && m.DatabaseGuid == s.DatabaseGuid)).ToArray())
				{
					s.IsSelected = false;
					SearchResult.Add(s);
					Suggestions.Remove(s);
				}

				if (crmEntity == null)
				{
					foreach (var s in Suggestions)
						s.IsSelected = false;
				}
				else
				{
					// A pick from SearchResult is promoted into Suggestions; the removal from
					// SearchResult goes by Equals, not by Id.
					if (!Suggestions.Any(s => s.Id == crmEntity.Id && s.DatabaseGuid == crmEntity.DatabaseGuid))
					{
						Suggestions.Add(crmEntity);
						SearchResult.Remove(crmEntity);
					}

					// Exactly the suggestions with the chosen Id and DatabaseGuid end up selected.
					foreach (var s in Suggestions)
						s.IsSelected = s.Id == crmEntity.Id && s.DatabaseGuid == crmEntity.DatabaseGuid;
				}

				SortCollection(SearchResult);
				SortCollection(Suggestions);
			}

			// Stored even when entity is null, so the getter then returns this value directly.
			selectedCrmEntity = crmEntity;
			if (SelectionChanged != null)
				SelectionChanged(SelectedCrmEntity);
		}

		/// <summary>
		/// Loads the record behind a uri ending in "(key)" with only its descriptor fields, then
		/// selects it through the CrmEntity overload.
		/// </summary>
		public void SelectCrmEntity(string uri)
		{
			var sourceName = reSourceName.Match(uri).Value;
			var source = dataServiceClient.GetMetadata(databaseGuid, sourceName);
			// Joins the descriptor field names into one select list, e.g. fields Name and Phone
			// give "$select=Name,Phone".
			var query = string.Format("$select={0}", MetaHelper.LoadDescriptorFields(source).Select(f => f.Name).Aggregate((r, f) => r = string.Format("{0},{1}", r, f)));
			string map = null;

			if (Contact != null)
			{
				// The check looks for "email" anywhere in the query text, so any field name
				// containing it skips the extra field.
				if (query.IndexOf("email", StringComparison.OrdinalIgnoreCase) == -1)
				{
					if (!Contact.IsEmployee)
						query += ",Email1";
					else
						query += ",Email";
				}
				if (!Contact.IsEmployee)
				{
					map = "$map=Email1>Email";
				}
			}

			// With a map this gives, e.g., "$select=Name,Email1&$map=Email1>Email"; without one
			// the select list stands alone.
			query = string.Format("{0}{1}{2}", query ?? "", query != null && map != null ? "&" : "", map ?? "");

			var crmEntity = dataServiceClient.GetDataByUri<CrmEntity>(databaseGuid, null, uri, query);
			if (crmEntity != null)
			{
				// The loaded record's Id is overwritten with the uri, and its Name comes from the
				// overridable GetEntityName.
				crmEntity.Id = uri;
				crmEntity.Name = GetEntityName(crmEntity, source);
				SelectCrmEntity(crmEntity);
			}
		}

		/// <summary>
		/// Only acts on an unresolved contact that has a selected suggestion.
		/// </summary>
		public void ResolveContactFromSelectedSuggestedContact()
		{
			if (Contact == null) return;

			if (!Contact.IsResolved)
			{
				var selectedSuggestion = Suggestions.FirstOrDefault(s => s.IsSelected);
				if (selectedSuggestion != null)
				{
					// добавляем выбранный в крме контакт
					Contact.ResolveCrmIdFromCrmMatches(selectedSuggestion);
				}
			}
		}

		/// <summary>
		/// The calling thread blocks on Result until the search ends, and any failure comes back
		/// wrapped and is handed to ExceptionHelper.
		/// </summary>
		public void SearchByKey(string key)
		{
			GUIContext.ScheduleAction(() => SearchResult.Clear());
			try
			{
				var searchResult = Task.Factory.StartNew(() =>
				{
					var query = GenerateQuery(key);
					return SearchByKeyAsList(query);
				}, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).Result;

				GUIContext.ScheduleAction(() =>
				{
					// Cleared again inside the scheduled action so that the list holds only this
					// call's results, sorted by Name and minus anything already in Suggestions.
					this.SearchResult.Clear();
					foreach (var entity in searchResult.OrderBy(ce => ce.Name))
					{
						if (!Suggestions.Any(s => s.Id == entity.Id && s.DatabaseGuid == entity.DatabaseGuid))
						{
							this.SearchResult.Add(entity);
						}
					}
				});
			}
			catch (Exception ex)
			{
				ExceptionHelper.ProcessAggregationException("Failed to search in CRM.", ex);
			}
		}

		/// <summary>
		/// The task yields null when the source returns no records, and otherwise a DataTable whose
		/// columns carry the field titles.
		/// </summary>
		public Task<DataTable> GetGridData(string key, string sourceName)
		{
			return Task.Factory.StartNew<DataTable>(() =>
			{
				var query = GenerateQuery(key);
				query.SourceNames.Clear();
				query.SourceNames.Add(sourceName);
				var crmEntities = SearchByKeyAsList(query);
				if (crmEntities.Count == 0) return null;

				var source = dataServiceClient.GetMetadata(databaseGuid, sourceName);
				Func<MappedMetadataField, string, string> nameToTitle = (f, r) =>
				{
					// Matches the field name only as a JSON property key, e.g. with Title "Phone
					// number", "Phone": "1" becomes "Phone number": "1".
					var re = new Regex("(?<=\")" + f.Name + "(?=\"\\s*:)");
					return re.Replace(r, f.Title);
				};

				// Each record's RawData has every field key of the source renamed, and the records
				// are then joined with commas inside brackets to form one JSON array.
				var json = String.Format("[{0}]", crmEntities.OrderBy(ce => ce.Name).Select(ce => source.Fields.Aggregate(ce.RawData, (r, f) => r = nameToTitle(f.Value, r))).
														Aggregate((r, ce) => r = String.Format("{0},{1}", r, ce)));
				return JsonConvert.DeserializeObject<DataTable>(json);
			}, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
		}

		/// <summary>
		/// Runs the action against the source of the search's own Entity.
		/// </summary>
		public virtual IEnumerable<object> ExecuteActionForSource(string actionName,
			Dictionary<string, string> parameters)
		{
			return dataServiceClient.ExecuteActionForSource<List<object>>(databaseGuid, null, Entity.SourceName,
				actionName, parameters);
		}

		public Uri CreateObjectLink(string sourceName, string objectId)
		{
			return dataServiceClient.CreateObjectLink(sourceName, objectId);
		}

		protected virtual string GetEntityName(CrmEntity entity, MappedMetadataSource source)
		{
			return entity.GetEntityName(source);
		}

		/// <summary>
		/// Only sources flagged UseInGUI are returned, ordered by Title.
		/// </summary>
		protected List<MappedMetadataSource> GetSourcesUsedInGUI()
		{
			var filteredSources = dataServiceClient.GetMetadatas(databaseGuid).Where(s => s.UseInGUI).OrderBy(s => s.Title).ToList();
			return filteredSources;
		}

		/// <summary>
		/// Takes the path segment just before a trailing parenthesised key, e.g. "Accounts" from
		/// ".../Accounts(7)".
		/// </summary>
		static readonly Regex reSourceName = new Regex(@"[^/]+(?=\([^\)]+\)$)");

		/// <summary>
		/// Reorders in place with Move, so observers see moves rather than a reset. For example,
		/// [C,A,B] sorts to [A,B,C]: A moves from 1 to 0 giving [A,C,B], then B moves from 2 to 1.
		/// </summary>
		static void SortCollection(ObservableCollection<CrmEntity> collection)
		{
			var sorted = collection.OrderBy(e => e.Name).ToList();
			for (int i = 0; i < sorted.Count; i++)
			{
				collection.Move(collection.IndexOf(sorted[i]), i);
			}
		}
	}
}
