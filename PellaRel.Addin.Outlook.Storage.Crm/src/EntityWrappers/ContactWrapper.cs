/*
 * Wraps one Outlook contact, either a person or a company, so that it can be matched to, loaded
 * from and synced with CRM records through the data service client and the local cache inherited
 * from CrmEntityWrapper. Find first asks the base class for a match and, failing that, calls the
 * "getMatchedContactsByEmail" action with the contact's email and domains, turns the per-database
 * payload into CrmEntity candidates, picks one, and writes CrmId, DatabaseGuid, Company and
 * IsResolved back onto the shared contact. The query builders choose the $select, $expand and $map
 * strings the base class uses to load fields, split by employee, person and company. Ambiguous
 * matches are reported as SyncIssues, and the cache is rewritten when the chosen match or company
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Helpers;
using PellaRel.Addin.Outlook.Common.Sync;
using PellaRel.Addin.Outlook.Storage.Cache;
using PellaRel.Addin.Outlook.Storage.Cache.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Common;
using PellaRel.Common.Html;
using log4net;
using Entity = PellaRel.Addin.Outlook.Common.Entities.Entity;

namespace PellaRel.Addin.Outlook.Storage.Crm.EntityWrappers
{
    internal class ContactWrapper : CrmEntityWrapper
    {
        /// <summary>
        /// Singleline pattern that skips from "Mobile" (optional colon) lazily to a run of at least
        /// six digits, dashes, parentheses or spaces ending in a digit and followed by whitespace
        /// or end of text; for "Mobile: 555-1234\n" the "mobile" group is "555-1234".
        /// </summary>
        private static readonly Regex CompanyMobilePhoneRegex = new Regex(
            @"(?s)(?:Mobile[:]?).+?(?<mobile>[-\d() ]{6,}?\d)(?=[\r\n ]|$)"
            );

        private static readonly ILog log =
            LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The wrapped contact, also returned as Entity; Find and GetData change its fields in
        /// place, so callers see the results on this same object.
        /// </summary>
        private readonly Contact contact;

        /// <summary>
        /// Any contact whose IsCompany is not true, including a null contact, is treated as the
        /// "Person" source.
        /// </summary>
        protected override string SourceName => contact?.IsCompany != true ? "Person" : "Company";

        protected override Entity Entity => contact;

        /// <summary>
        /// The CRM fields that are read under the contact's names ($map in the queries below) take
        /// them back when saved.
        /// </summary>
        protected override IDictionary<string, string> Mapping => contact.IsCompany
            ? new Dictionary<string, string> { { "PhoneOffice", "WorkPhone" }, { "PhoneFax", "WorkFax" } }
            : new Dictionary<string, string> { { "Phone1", "WorkPhone" } };

        public ContactWrapper(IDataServiceClient dataServiceClient, ICacheStorage cacheStorage,
            IDictionaryCache dictionaryCache, Contact contact)
            : base(dataServiceClient, cacheStorage, dictionaryCache)
        {
            this.contact = contact;
            // Companies, and every contact while the static one-way-sync flag is set, are marked
            // DoNotUpdate.
            DoNotUpdate = Contact.ShouldBeInvolvedInOneWaySyncOnly ||
                contact.IsCompany;
        }

        /// <summary>
        /// Keeps the names read before the base load so a CRM value that is really an address does
        /// not replace a real name.
        /// </summary>
        protected override bool GetData(Func<string> getQuery)
        {
            var firstName = contact.FirstName;
            var lastName = contact.LastName;

            var result = base.GetData(getQuery);

            if (!Utils.IsEmpty(firstName) &&
                !Utils.SameText(firstName, contact.FirstName) &&
                !Utils.IsEmpty(contact.FirstName) &&
                contact.FirstName.Contains("@"))
            {
                contact.FirstName = firstName;
                contact.LastName = lastName;
            }

            return result;
        }

        public override void GetDataToSync()
        {
            base.GetDataToSync();

            // Only companies carry a description here; it is taken from the contact as a lazy HTML
            // document and attached back onto it.
            if (contact.IsCompany)
            {
                var data = ProcessingDescriptionAfterLoading();

                contact.AttachDescription(data);
            }
        }

        /// <summary>
        /// Returns true when a CRM match is chosen and false when the email lookup finds no
        /// candidates; along the way it sets CrmMatches, CrmId, DatabaseGuid, Company and
        /// IsResolved on the contact and may save it to the cache.
        /// </summary>
        public override bool Find(IEnumerable<string> databasesGuids = null)
        {
            var email = string.Empty;

            // With no databases given, the base search is limited to the contact's own database.
            var found = base.Find(databasesGuids ?? new[] { Entity.DatabaseGuid });

            if (found)
            {
                return true;
            }

            // Cached matches count as loaded from fields when their raw data mentions "FirstName",
            // or, for a company, when any raw data exists at all.
            var hasCacheFromFields = contact.CrmMatches
                .Where(m => m.RawData != null &&
                            (m.RawData.ToString().Contains("FirstName") ||
                             contact.IsCompany))
                .Any();

            var expired = contact.IsCachedDataFromCRMExpiredForEntity();

            // Expired cached matches are dropped along with the CRM id so the selection below
            // starts over from the service result.
            if (hasCacheFromFields &&
                expired)
            {
                hasCacheFromFields = false;

                contact.CrmMatches.Clear();
                contact.CrmId = string.Empty;
            }

            if (found &&
                hasCacheFromFields)
            {
                if (!contact.IsCompany &&
                    contact.Company != null &&
                    !Utils.IsEmpty(contact.Company.Name) &&
                    Utils.IsEmpty(contact.Company.Id))
                {
                    // Fills a named but id-less company from the company list the email lookup
                    // returns for the current database; .First() throws if that database has no
                    // entry.
                    var matchedContactsByEmail =
                        GetMatchedContactsByEmailFromDALSANIX(databasesGuids, out email);

                    contact.Company = GetCompanyFromContactsMatchedByEmail(
                        Entity.DatabaseGuid,
                        matchedContactsByEmail
                            .Where(db => db.Key == (Entity.DatabaseGuid ?? ""))
                            .Select(db => db.Value)
                            .First()
                        );

                    if (contact.Company == null)
                    {
                        SaveToCache();
                    }
                }

                // Several cached candidates with none chosen by the user leave the contact
                // unresolved and raise a selection issue.
                if (!contact.IsResolved &&
                    contact.CrmMatches.Count > 1)
                {
                    Issues.Add(new SyncIssue(contact)
                    {
                        Title = "Click and select one of the contacts and restart the task"
                    });
                }

                return true;
            }

            // The same databasesGuids go to the service call, so null here yields a single-entry
            // dictionary keyed by the contact's database.
            var matchedContacts =
                GetMatchedContactsByEmailFromDALSANIX(databasesGuids, out email);

            var matches = FindContactMatchesFromMatchedContactsByEmailList(
                email, contact.IsCompany, matchedContacts);

            // Only the stored copy is sorted by Name; matches keeps service order, so matches[0]
            // below is the first candidate returned, which for persons is an exact email match
            // when one exists.
            contact.CrmMatches = matches
                .OrderBy(ce => ce.Name)
                .ToList();

            if (matches.Count == 0)
            {
                if (!contact.IsCompany)
                {
                    // With no person match, the payload's first company is still kept as the
                    // contact's company when present.
                    CrmEntity company = GetCompanyFromContactsMatchedByEmail(
                        Entity.DatabaseGuid,
                        matchedContacts
                            ?.Where(db => db.Key == (Entity.DatabaseGuid ?? ""))
                            .Select(db => db.Value)
                            .First()
                            );

                    if (company != null)
                    {
                        contact.Company = company;
                    }
                }
                contact.IsResolved = false;

                log.Debug("No contact matches found.");
                return false;
            }

            // Two or more candidates leave the contact unresolved and ask the user to pick one;
            // exactly one resolves it.
            if (matches.Count > 1)
            {
                contact.IsResolved = false;

                Issues.Add(new SyncIssue(contact)
                {
                    Title = "Click and select one of the contacts and restart the task"
                });
            }
            else
            {
                contact.IsResolved = true;
            }

            CrmEntity matchedEntity = matches[0];

            // The default candidate is replaced by one from the same database that has the already
            // known CRM id, or, without an id, by one whose first and last names match the
            // contact.
            if (!Utils.IsEmpty(contact.CrmId))
            {
                var me = matches.Where(c => Utils.SameText(c.DatabaseGuid, contact.DatabaseGuid) &&
                                            Utils.SameText(c.Id, contact.CrmId))
                    .FirstOrDefault();

                if (me != null)
                {
                    matchedEntity = me;
                }
            }
            else
            {
                var me = matches.Where(c => Utils.SameText(c.DatabaseGuid, contact.DatabaseGuid) &&
                                            Utils.SameText(c.Get<string>("FirstName"), contact.FirstName) &&
                                            Utils.SameText(c.Get<string>("LastName"), contact.LastName))
                    .FirstOrDefault();

                if (me != null)
                {
                    matchedEntity = me;
                }
            }

            matchedEntity.IsSelected = true;

            // A positive local Id means the contact already has a cache row that may need
            // rewriting.
            var hasCache = contact.Id > 0;
            var oldCrmId = contact.CrmId;
            contact.CrmId = matchedEntity.Id;

            // The database is switched only when the chosen candidate has an id, so an empty id
            // keeps the previous database.
            if (!Utils.IsEmpty(contact.CrmId))
            {
                contact.DatabaseGuid = matchedEntity.DatabaseGuid;
            }

            bool companyHasChanged = false;

            if (!contact.IsCompany)
            {
                // The company name is kept aside so it can be restored when the payload offers no
                // company, which is then counted as a change.
                var savedCompanyName = contact.CompanyName;

                contact.Company = GetCompanyFromContactsMatchedByEmail(
                    Entity.DatabaseGuid,
                    matchedContacts
                        ?.Where(db => db.Key == (Entity.DatabaseGuid ?? ""))
                        .Select(db => db.Value)
                        .First()
                    );
                if (contact.Company == null)
                {
                    contact.CompanyName = savedCompanyName;
                    companyHasChanged = true;
                }
                else
                {
                    companyHasChanged = !Utils.SameText(contact.Company.Name, savedCompanyName);
                }
            }

            // The cache is rewritten only for an already cached contact whose data had expired,
            // whose CRM id changed to a non-empty value, or whose company changed.
            if (hasCache &&
                ((expired ||
                  (!Utils.SameText(oldCrmId, contact.CrmId) && !Utils.IsEmpty(contact.CrmId))) ||
                companyHasChanged))
            {
                SaveToCache();
            }

            return true;
        }

        /// <summary>
        /// For a plain person without extended data the result is
        /// "$select=FirstName,LastName,JobTitle,Phone1,Email1,Company/Website,Company/CompanyName&amp;$expand=Company&amp;$map=Phone1&gt;WorkPhone,Email1&gt;Email,Company/CompanyName&gt;Name".
        /// </summary>
        protected override string BuildGetDataQuery(bool extended)
        {
            var queryBuilder = new StringBuilder();

            // Employees use their own field set, with Position mapped onto JobTitle and no
            // expansion.
            if (contact.IsEmployee)
            {
                queryBuilder.Append("$select=FirstName,LastName,WorkPhone,Email,Position");
                queryBuilder.Append("&$map=Position>JobTitle");
            }
            else
            {
                queryBuilder.Append("$select=FirstName,LastName,JobTitle,Phone1,Email1,Company/Website,Company/CompanyName");

                if (extended)
                {
                    // Appended before "&$expand" so Picture joins the $select list, while the
                    // Summary expansion is added only in extended mode.
                    queryBuilder.Append(",Picture");
                    queryBuilder.Append("&$expand=Company,Summary");
                }
                else
                {
                    queryBuilder.Append("&$expand=Company");
                }

                queryBuilder.Append("&$map=Phone1>WorkPhone,Email1>Email,Company/CompanyName>Name");

                // These mapping pairs are appended after the $map list, so they extend it; persons
                // map Picture and companies map Logo onto PictureContent.
                if (extended)
                {
                    if (!contact.IsCompany)
                    {
                        queryBuilder.Append(",Picture>PictureContent");
                    }
                    else
                    {
                        queryBuilder.Append(",Logo>PictureContent");
                    }
                }
            }

            return queryBuilder.ToString();
        }

        /// <summary>
        /// Builds one query string of the form "$select=a,b&amp;$expand=x, y&amp;$map=p&gt;q,
        /// r&gt;s", choosing person fields with residential and mailing addresses or company fields
        /// with shipping and billing addresses.
        /// </summary>
        protected override string BuildGetDataToSyncQuery()
        {
            var select = new List<string>();

            var expandNavigationProperties = (string)null;

            var navigationPropertyMappings = (string)null;

            if (!contact.IsCompany)
            {
                select.AddRange(new List<string>
                {
                    "FirstName",
                    "MiddleName",
                    "LastName",
                    "Suffix",
                    "Title",
                    "JobTitle",
                    "Email1",
                    "Email2",
                    "Email3",
                    "Birthdate",
                    "HomePhone",
                    "HomePhone2",
                    "HomeFax",
                    "Mobile",
                    "Phone1",
                    "WorkFax",
                    "Description",
                    "Company/CompanyName",
                    "Company/PhoneOffice",

                    "ResidentialAddress",
                    "ResidentialAddress/Country/CountryName",
                    "MailingAddress",
                    "MailingAddress/Country/CountryName",
                });

                expandNavigationProperties =
                    "ResidentialAddress, ResidentialAddress/Country, MailingAddress, MailingAddress/Country, Company";

                // Renames CRM fields to the contact's names, the same pairs the Mapping property
                // reverses when saving.
                navigationPropertyMappings = "Phone1>WorkPhone, Email1>Email, Company/CompanyName>Name";
            }
            else
            {
                select.AddRange(new List<string>
                {
                    "Email1",
                    "Email2",
                    "CompanyName",
                    "PhoneOffice",
                    "PhoneFax",
                    "Website",
                    "Description",

                    "ShippingAddress",
                    "ShippingAddress/Country/CountryName",
                    "BillingAddress",
                    "BillingAddress/Country/CountryName",
                });

                expandNavigationProperties =
                    "ShippingAddress, ShippingAddress/Country, BillingAddress, BillingAddress/Country";

                navigationPropertyMappings = "PhoneOffice>WorkPhone, Email1>Email, CompanyName>Name, PhoneFax>WorkFax";
            }

            return $"$select={string.Join(",", select)}&$expand={expandNavigationProperties}&$map={navigationPropertyMappings}";
        }

        /// <summary>
        /// Serializes the data inside a one-element-style JSON array with nulls kept and no
        /// indentation, so an object {"a":1} becomes [{"a":1}].
        /// </summary>
        private string JsonSerializator(dynamic data)
        {
            // GC.GetTotalMemory(true) forces a collection before reporting, so each of these log
            // lines also triggers a full garbage collection.
            log.DebugFormat("ContactWrapper. JsonSerializator #0. Company = '{0}'. TOTAL MEMORY: {1} Bytes", contact.CompanyName,
                GC.GetTotalMemory(true));

            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include
            });

            var sw = new StringWriter();
            using (var jsonWriter = new JsonTextWriter(sw)
            {
                Formatting = Formatting.None
            })
            {
                jsonWriter.WriteStartArray();
                serializer.Serialize(jsonWriter, data);
                jsonWriter.WriteEndArray();
            }

            var result = sw.GetStringBuilder().ToString();

            log.DebugFormat("ContactWrapper. JsonSerializator #1. Company = '{0}'. TOTAL MEMORY: {1} Bytes", contact.CompanyName,
                GC.GetTotalMemory(true));

            return result;
        }

        /// <summary>
        /// Turns the service payload into a dictionary keyed by database: when databases were
        /// requested, the payload's top-level JSON properties become the keys; otherwise the whole
        /// payload is stored under the given database guid, or "" when it is null.
        /// </summary>
        private IDictionary<string, dynamic> TreatMatchedContactsByEmailLikeList(string databaseGuid, IEnumerable<string> databasesGuids, dynamic matchedContactsByEmailList)
        {
            var list = new Dictionary<string, dynamic>();
            if (databasesGuids != null && databasesGuids.Count() > 0)
            {
                foreach (var item in
                    JsonConvert.DeserializeObject<ExpandoObject>(matchedContactsByEmailList.ToString())
                        as IDictionary<string, dynamic>)
                {
                    list.Add(item.Key, item.Value);
                }
            }
            else
            {
                list.Add(databaseGuid ?? "", matchedContactsByEmailList);
            }
            return list;
        }

        private Common.Helpers.LazyHtmlDocument ProcessingDescriptionAfterLoading()
        {
            return contact.GetDescription();
        }

        /// <summary>
        /// Returns the description as an HtmlDocument or null when the contact has none; the caller
        /// owns and must dispose the returned document, and any document created before an
        /// exception is disposed before rethrowing.
        /// </summary>
        private HtmlDocument ProcessingDescriptionBeforeSaving()
        {
            var description = (HtmlDocument) null;

            try
            {
                var lazyDescription = contact.GetDescription();
                if (lazyDescription == null)
                {
                    return description;
                }

                description = lazyDescription.GetHtmlDocument();

                return description;
            }
            catch
            {
                if (description != null)
                {
                    description.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        /// Searches the current database's entry first and, only if it yields nothing, the other
        /// databases in dictionary order, stopping at the first that yields candidates.
        /// </summary>
        private List<CrmEntity> FindContactMatchesFromMatchedContactsByEmailList(string email, bool shouldSearchForCompany,
            IDictionary<string, dynamic> matchedContactsByEmailList)
        {
            // Null payload keys and a null DatabaseGuid are both compared as "", matching the key
            // TreatMatchedContactsByEmailLikeList uses when the guid is null.
            if (Entity == null)
            {
                throw new Exception("Entity is null");
            }

            var list = (List<CrmEntity>) null;

            if (matchedContactsByEmailList == null)
            {
                return new List<CrmEntity>();
            }

            try
            {
                // .First() throws when the payload has no entry for the current database.
                list = FindContactMatchesFromMatchedContactsByEmail(
                    email, shouldSearchForCompany, Entity.DatabaseGuid,
                    matchedContactsByEmailList
                        .Where(d => (d.Key ?? "") == (Entity.DatabaseGuid ?? ""))
                        .Select(d => d.Value)
                        .First());

                if (list.Count == 0)
                {
                    foreach (var match in matchedContactsByEmailList.Where(d =>
                                 (d.Key ?? "") != (Entity.DatabaseGuid ?? "")))
                    {
                        list = FindContactMatchesFromMatchedContactsByEmail(
                            email, shouldSearchForCompany, match.Key, match.Value);

                        if (list.Count > 0)
                        {
                            // Moves the entity to the database that produced the matches, so later
                            // lookups in Find that filter by Entity.DatabaseGuid read that
                            // database's entry.
                            Entity.DatabaseGuid = match.Key;
                            break;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return list;
        }

        /// <summary>
        /// Builds CrmEntity candidates from one database's payload with an id made from the server
        /// URL, the source type and the record id; null or missing Employees, Persons or Companies
        /// lists count as empty.
        /// </summary>
        private List<CrmEntity> FindContactMatchesFromMatchedContactsByEmail(string email, bool shouldSearchForCompany,
            string databaseGuid, dynamic matchedContactsByEmail)
        {
            var list = new List<CrmEntity>();

            if (matchedContactsByEmail == null)
            {
                return list;
            }

            List<dynamic> employees = matchedContactsByEmail.Employees != null
                ? (matchedContactsByEmail.Employees as IEnumerable<dynamic>).ToList() : new List<dynamic>();
            List<dynamic> persons = matchedContactsByEmail.Persons != null
                ? (matchedContactsByEmail.Persons as IEnumerable<dynamic>).ToList() : new List<dynamic>();
            List<dynamic> companies = matchedContactsByEmail.Companies != null
                ? (matchedContactsByEmail.Companies as IEnumerable<dynamic>).ToList() : new List<dynamic>();

            // For people, employees take priority and persons are read only when no employee came
            // back; companies are read only when searching for a company.
            if (!shouldSearchForCompany)
            {
                if (employees.Count > 0)
                {
                    // The count picks the wording, for example 1 gives "1 employee is found." and
                    // 3 gives "3 employees are found.".
                    log.DebugFormat("{0} employee{1} found.", employees.Count, employees.Count == 1 ? " is" : "s are");

                    list.AddRange(employees.Select(me =>
                    {
                        var entity = new CrmEntity();
                        entity.Set("FirstName", Utils.ToString(me.FirstName));
                        entity.Set("LastName", Utils.ToString(me.LastName));
                        entity.Set("Email", Utils.ToString(me.Email));
                        entity.Id = CrmEntity.GetCrmIdFromObjectId(dataServiceClient.ServerUrl, "Employee", Utils.ToString(me.id));
                        entity.DatabaseGuid = databaseGuid;
                        entity.Name = Contact.GetFullName(Utils.ToString(me.FirstName), Utils.ToString(me.LastName));
                        return entity;
                    }));
                }
                else if (persons.Count > 0)
                {
                    log.DebugFormat("{0} contact{1} found.", persons.Count, persons.Count == 1 ? " is" : "s are");

                    var personEntities = persons.Select(me =>
                    {
                        var entity = new CrmEntity();
                        entity.Set("FirstName", Utils.ToString(me.FirstName));
                        entity.Set("LastName", Utils.ToString(me.LastName));
                        entity.Set("Email", Utils.ToString(me.Email));
                        // Persons take their id from ContactId rather than id.
                        entity.Id = CrmEntity.GetCrmIdFromObjectId(dataServiceClient.ServerUrl, "Person", Utils.ToString(me.ContactId));
                        entity.DatabaseGuid = databaseGuid;
                        string fullName = Contact.GetFullName(Utils.ToString(me.FirstName), Utils.ToString(me.LastName));
                        entity.Name = string.Format("{0} ({1}{2})",
                            fullName,
                            (Utils.IsEmpty(me.ContactRole) ? "" : Utils.ToString(me.ContactRole) + ", "),
                            Utils.ToString(me.Email));
                        return entity;
                    }).ToArray();

                    // Persons whose email matches the searched address by Utils.SameText are
                    // placed first and the rest follow in their original order, which makes an
                    // exact match the default choice in Find.
                    var matchedCrmEntities = personEntities
                        .Where(c => Utils.SameText(c.Get<string>("Email"), email)).ToArray();
                    if (matchedCrmEntities.Any())
                    {
                        list.AddRange(matchedCrmEntities);
                        list.AddRange(personEntities.Where(c => !matchedCrmEntities.Any(me => me == c)));
                    }
                    else
                    {
                        list.AddRange(personEntities);
                    }
                }
            }
            else if (companies.Count > 0)
            {
                log.DebugFormat("{0} compan{1} found.", companies.Count, companies.Count == 1 ? "y is" : "ies are");

                list.AddRange(companies.Select(com =>
                {
                    var entity = new CrmEntity();
                    entity.Set("CompanyName", Utils.ToString(com.Name));
                    entity.Set("Email", Utils.ToString(com.Email));
                    entity.Id = CrmEntity.GetCrmIdFromObjectId(dataServiceClient.ServerUrl, "Company", Utils.ToString(com.id));
                    entity.DatabaseGuid = databaseGuid;
                    entity.Name = Utils.ToString(com.Name);
                    return entity;
                }));
            }

            if (list.Count == 0)
            {
                log.Debug(string.Format(
                    "Contact (from Employees, Persons, Company) is not found in CRM. Email: '{0}', " +
                    "ShouldSearchForCompany: '{1}', DatabaseGuid: '{2}'.",
                    email, shouldSearchForCompany, databaseGuid));
            }
            return list;
        }

        /// <summary>
        /// Returns null without calling the service when a person has no email entries or only
        /// empty ones; companies are queried even without an email, in which case the email
        /// parameter is sent as null.
        /// </summary>
        private IDictionary<string, dynamic> GetMatchedContactsByEmailFromDALSANIX(IEnumerable<string> databasesGuids, out string email)
        {
            dynamic matchedContactsByEmail = null;

            email = string.Empty;

            log.Debug(@"Trying to get contact from CRM by email...");

            if (contact.EmailAddressesEntries.Count == 0 && !contact.IsCompany)
            {
                log.Debug("Email address is not saved in cache.");
                return matchedContactsByEmail;
            }

            email = contact.EmailAddressesEntries
                .Select(ea => ea.Email)
                .Where(e => !string.IsNullOrEmpty(e))
                .FirstOrDefault();

            if (string.IsNullOrEmpty(email) && !contact.IsCompany)
            {
                log.Debug("Email address loaded from cache is empty.");
                return matchedContactsByEmail;
            }

            var company = contact.CompanyName;

            var domains = contact.EmailAddressesEntries.Count > 0
                ? string.Join(", ", contact.EmailAddressesEntries
                .Where(a => a.Email != null && a.Email.Contains('@')).Select(a => $"'{a.Email.Substring(a.Email.IndexOf('@') + 1).EscapeNotSupportedChars().Replace("'", "''")}'")
                    .Distinct())
                : $"'{System.Net.WebUtility.UrlEncode(company)}'";

            // The joined list is URL-encoded as a whole so the commas, spaces and quotes survive
            // as one parameter value.
            domains = System.Net.WebUtility.UrlEncode(domains);

            matchedContactsByEmail =
                dataServiceClient.ExecuteActionForSource<dynamic>(Entity.DatabaseGuid, databasesGuids, "Person",
                    "getMatchedContactsByEmail",
                    new Dictionary<string, string>
                    {
                        {"email", email?.EscapeNotSupportedChars().Replace("'","''")},
                        {"companyName", company.EscapeNotSupportedChars()?.Replace("'", "''")},
                        {"companyEmailDomains", domains},
                    });

            return TreatMatchedContactsByEmailLikeList(Entity.DatabaseGuid, databasesGuids, matchedContactsByEmail);
        }

        /// <summary>
        /// Returns the first company in the payload as a CrmEntity tagged with the given database,
        /// or null when the payload is null, has no Companies member, or the list is empty.
        /// </summary>
        private CrmEntity GetCompanyFromContactsMatchedByEmail(string databaseGuid, dynamic matchedContactsByEmail)
        {
            var crmEntity = (CrmEntity) null;

            if (matchedContactsByEmail == null)
            {
                return crmEntity;
            }

            var companies = (IEnumerable<dynamic>) null;

            try
            {
                // A dynamic payload without a Companies member throws RuntimeBinderException,
                // which is caught so that case yields null instead of failing.
                companies = matchedContactsByEmail.Companies as IEnumerable<dynamic>;
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
            }

            if (companies == null)
            {
                return crmEntity;
            }

            var company = companies.FirstOrDefault();

            if (company != null)
            {
                crmEntity = new CrmEntity
                {
                    Id = CrmEntity.GetCrmIdFromObjectId(dataServiceClient.ServerUrl, "Company",
                        Utils.ToString(company.id)),
                    DatabaseGuid = databaseGuid,
                    Name = company.Name,
                };
            }

            return crmEntity;
        }
    }
}
