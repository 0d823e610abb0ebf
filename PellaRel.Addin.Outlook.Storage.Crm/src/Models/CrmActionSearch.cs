/*
 * Two key searches over CRM data, built on BaseCrmSearch. CrmSearch builds a query per source,
 * with the sources chosen from the current entity and contact, and fetches up to 10 records per
 * source. It stamps each result with an Id taken from "$uri" and a display Name. CrmActionSearch
 * calls a named action under the current entity's CrmId when the query lists no sources. When
 * sources are listed, it hands the query to a CrmSearch with no entity. BuildRequest turns a query
 * into a "$select/$filter/$top/$map" string that GetData sends for one source.
 */
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Meta;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;
using PellaRel.DataService.Meta.Model.Elements;
using System;
using PellaRel.Addin.Outlook.Common.Dynamic;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models
{
    internal class CrmActionSearch : BaseCrmSearch
    {
        /// <summary>
        /// The last path segment appended to the entity's CrmId when calling the action endpoint.
        /// </summary>
        private readonly string actionName;

        public CrmActionSearch(string databaseGuid, Entity entity, string actionName, IDataServiceClient dataServiceClient) : base(databaseGuid, entity, dataServiceClient)
        {
            this.actionName = actionName;
        }
        
        public override Dictionary<string, string> GetAllowedSources()
        {
            // Offers every source used in the GUI, keyed by name; ToDictionary throws if two
            // sources share a name.
            return this.GetSourcesUsedInGUI().ToDictionary(s => s.Name, s => s.Title);
        }

        protected override CrmQuery GenerateQuery(string key)
        {
            return new CrmQuery(key);
        }

        public override IList<CrmEntity> SearchByKeyAsList(CrmQuery crmQuery)
        {
            // With no sources listed, the action endpoint decides what to return; without an
            // entity id there is nothing to call, so the result is empty.
            if (crmQuery.SourceNames.Count == 0)
            {
                if (Entity == null || string.IsNullOrEmpty(Entity.CrmId))
                {
                    return new List<CrmEntity>();
                }

                // For example, CrmId "E1", actionName "related" and key "ann" give uri
                // "E1/related" and query "key=ann".
                var uri    = string.Format("{0}/{1}", Entity.CrmId, actionName);
                var query  = string.Format("key={0}", crmQuery.Key);

                return dataServiceClient.GetDataByUri<List<CrmEntity>>(databaseGuid, null, uri, query);
            }

            // The delegate has no entity, so the listed source names are searched as given.
            return new CrmSearch(databaseGuid, null, dataServiceClient).SearchByKeyAsList(crmQuery);
        }
    }

    internal class CrmSearch : BaseCrmSearch
    {
        public CrmSearch(string databaseGuid, Entity entity, IDataServiceClient dataServiceClient) : base(databaseGuid, entity, dataServiceClient)
        {
        }

        /// <summary>
        /// The (?i) flag makes every alternative case-insensitive, and each alternative is
        /// anchored, so only whole names from this list match.
        /// </summary>
        private static readonly Regex limitedSetOfSourcesRegex = new Regex("(?i)^Account$|^Person$|^Company$|^Employee$|^Task$|^Project$|^Meeting$|^Opportunity$|^Quote$|^SalesOrder$");
        
        public override Dictionary<string, string> GetAllowedSources()
        {
            // With an entity, only its own source is offered. When a contact is also set, Person
            // and Employee are offered instead, matching what GenerateQuery searches.
            if (Entity != null)
            {
                if (Contact != null)
                {
					var personMetadataSource   = this.dataServiceClient.GetMetadata(this.databaseGuid, "Person");
                    var employeeMetadataSource = this.dataServiceClient.GetMetadata(this.databaseGuid, "Employee");

                    return new Dictionary<string, string> { {
                        personMetadataSource.Name, personMetadataSource.Title }, { employeeMetadataSource.Name, employeeMetadataSource.Title }
                    };
                }

                var metadataSource = this.dataServiceClient.GetMetadata(this.databaseGuid, Entity.SourceName);

                return new Dictionary<string, string> { { metadataSource.Name, metadataSource.Title } };
            }

            // Without an entity, the GUI sources are cut down to the names that the regex accepts.
            return this.GetSourcesUsedInGUI().Where(s => limitedSetOfSourcesRegex.IsMatch(s.Name)).ToDictionary(s => s.Name, s => s.Title);
        }
        
        public override IList<CrmEntity> SearchByKeyAsList(CrmQuery query)
        {
            // A query with field mappings must also carry GetName.
            if (query.GetName == null && query.FieldMapping != null && query.FieldMapping.Count > 0)
            {
                throw new ArgumentException("Field mapping cannot be defined without setting GetName fcuntion.");
            }
            
            List<CrmEntity> relatedList = new List<CrmEntity>();

            foreach (string sourceName in query.SourceNames)
            {
                var source  = this.dataServiceClient.GetMetadata(this.databaseGuid, sourceName);
                var request = this.BuildRequest(sourceName, query);
                // Each source is fetched on its own with its own filter, and results are appended
                // in the order of SourceNames.
                var entities = this.dataServiceClient.GetData<CrmEntity>(this.databaseGuid, null, sourceName, request);

                relatedList.AddRange(entities);

                //Name
                foreach (var relatedEntity in entities)
                {
                    // The "$uri" value becomes the Id, so each result needs a "$uri" entry.
                    relatedEntity.Id = relatedEntity.Get("$uri").ToString();

                    if (query.GetName != null)
                    {
                        relatedEntity.Name = query.GetName(relatedEntity);
                    }
                    else
                    {
                        // Without a naming function, the name is the descriptor values joined with
                        // spaces.
                        relatedEntity.Name = MetaHelper.GetEntityName(relatedEntity, source);
                    }
                }
            }
            
            return relatedList;
        }

        protected override string GetEntityName(CrmEntity entity, MappedMetadataSource source)
        {
            // When a contact is set, entities are described as a contact ("First Last <email>")
            // instead of by their descriptor fields.
            if (Contact != null)
            {
                return GetContactDescription(entity);
            }

            return base.GetEntityName(entity, source);
        }
        
        protected override CrmQuery GenerateQuery(string key)
        {
            var query = new CrmQuery(key);
            
            if (Entity != null)
            {
                if (Contact != null)
                {
                    // Person is asked only for the three listed fields. Its map entry pairs Email1
                    // with Email, the field name GetContactDescription reads, which Employee
                    // already uses.
                    query.SourceNames.Add("Person");
                    query.Fields["Person"] = new[] { "FirstName", "LastName", "Email1" };
                    query.FieldMapping["Person"] = new[] { "Email1>Email" };

                    query.SourceNames.Add("Employee");
                    query.Fields["Employee"] = new[] { "FirstName", "LastName", "Email" };

                    // Setting GetName is what lets the Person field mapping pass the check in
                    // SearchByKeyAsList.
                    query.GetName = GetContactDescription;
                }
                else
                {
                    query.SourceNames.Add(Entity.SourceName);
                }
            }

            if (Filters != null)
            {
                // Caller-supplied filters are kept per source name and joined to the key filter in
                // BuildRequest.
                query.Filters = Filters;
            }

            return query;
        }

        protected string GetContactDescription(CrmEntity contact)
        {
            Func<object, string, string> convert = (value, pattern) => PellaRel.Common.Utils.IsEmpty(value) ? "" : string.Format(pattern, value);

            return string.Format("{0}{1}{2}", convert(contact.Get("FirstName"), "{0} "), convert(contact.Get("LastName"), "{0} "), convert(contact.Get("Email"), "<{0}>"));
        }

        private string BuildRequest(string sourceName, CrmQuery query)
        {
            var source = this.dataServiceClient.GetMetadata(this.databaseGuid, sourceName);
            MappedMetadataField[] fields = null;

            // Requested field names are matched against the metadata, so unknown names are dropped
            // and the order follows source.Fields; with no requested fields, the browser fields
            // are used.
            if (query.Fields.ContainsKey(sourceName) && query.Fields[sourceName].Length > 0)
            {
                fields = source.Fields.Where(f => query.Fields[sourceName].Contains(f.Key)).Select(f => f.Value).ToArray();
            }
            else
            {
                fields = Meta.MetaHelper.LoadBrowserFields(source);
            }
            
            // Only string-typed fields get substring predicates. In the web version these fields
            // must also belong to an editable table.
            string[] predicatesTemplates = fields
                .Where(f => f.Type.Equals("string", StringComparison.OrdinalIgnoreCase)
                && (!Common.Settings.IsWebVersion || Common.Settings.IsWebVersion && f.BelongsToAnEditableTable))
                .Select(f => f.Name)
                .ToArray();

            string filterWhereClause = string.Empty;

            if (!string.IsNullOrWhiteSpace(query.Key))
            {
                // Single quotes are doubled and reserved URL characters escaped. For example, key
                // "ab" over Name and City gives "substringof('ab', Name) or substringof('ab',
                // City)".
                var sb =
                    new StringBuilder(
                        predicatesTemplates.Select(f => string.Format("substringof('{0}', {1})", query.Key.Replace("'", "''").EscapeNotSupportedChars(), f))
                            .Aggregate((r, s) =>
                            {
                                r = string.Format("{0} or {1}", r, s);
                                return r;
                            }));


                if (query.Fields.ContainsKey(sourceName))
                {
                    // A "+" splits the key into parts matched field by field against the requested
                    // fields, in order. For example, fields FirstName, LastName, Email1 and key
                    // "Ann+Le" add " or (FirstName eq 'Ann' and startswith(LastName, 'Le'))".
                    string[] keyParts = query.Key.Split(new[] { "+" }, StringSplitOptions.RemoveEmptyEntries);

                    if (keyParts.Length > 1 && fields.Length >= keyParts.Length)
                    {
                        var predicate = keyParts.Select((p, i) => 
                            i == keyParts.Length - 1 ? 
                                string.Format("startswith({0}, '{1}')", query.Fields[sourceName][i], p.Replace("'", "''").EscapeNotSupportedChars())
                                : string.Format("{0} eq '{1}'", query.Fields[sourceName][i], p.Replace("'", "''").EscapeNotSupportedChars())
                        ).Aggregate((r, s) =>
                        {
                            r = string.Format("{0} and {1}", r, s);
                            return r;
                        });

                        sb.AppendFormat(" or ({0})", predicate);
                    }
                }

                filterWhereClause = sb.ToString();
            }

            if (query.Filters.ContainsKey(sourceName))
            {
                // A caller filter F is joined as "(K) and (F)" with a key filter K, or used alone
                // as "(F)".
                filterWhereClause = string.Format("{0}({1})", string.IsNullOrEmpty(filterWhereClause) ? "" : string.Format("({0}) and ", filterWhereClause), query.Filters[sourceName]);
            }
            
            // The page size is fixed at 10. For example, the result may be
            // "$select=FirstName,LastName&$filter=...&$top=10".
            string request = string.Format("$select={0}{1}&$top={2}",
                string.Join(",", fields.Select(f => f.Name)),
                string.IsNullOrWhiteSpace(filterWhereClause) ? "" : string.Format("&$filter={0}", filterWhereClause),
                10);

            if (query.FieldMapping.ContainsKey(sourceName) && query.FieldMapping[sourceName].Length > 0)
            {
                // Mappings are comma-joined, e.g. "&$map=Email1>Email".
                request += string.Format("&$map={0}", string.Join(",", query.FieldMapping[sourceName]));
            }

            return request;
        }
    }
}
