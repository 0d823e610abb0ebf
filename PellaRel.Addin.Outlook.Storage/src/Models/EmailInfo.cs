/*
 * Wraps a stored Email as an editable model. The constructor builds ICrmSearch models for the
 * sender, the To and CC recipients and the company, and picks a security level. It also asks the
 * CRM for entities that could be related to the email. ApplyChanges later writes the user's
 * choices back into the same Email object. It resolves each search to a Contact through
 * ProcessCrmSearch, swaps sender and recipient addresses, and copies the related list and the
 * security level. Last, AssignCompany sets the company and may record the address domain on it.
 * Whenever the company search's selection changes, the From search is filtered to persons of that
 * company.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common.Helpers;
using PellaRel.Addin.Outlook.Storage.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Models
{
    internal class EmailInfo:DatabaseSelector,IEmailInfo
    {
        private readonly Email email;
        /// <summary>
        /// Address whose contact receives the chosen company: the sender for inbound mail,
        /// otherwise the first To address whose contact has a company, falling back to the first To
        /// address; null when there are no To addresses on outbound mail.
        /// </summary>
        private readonly EmailAddress companyContactEmailAddress;
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly Regex reEmailDomain = new Regex(@"(?i)(?<=@).+$");

        public ICrmSearch From { get; private set; }

        public ObservableCollection<ICrmSearch> To { get; private set; }

        public ObservableCollection<ICrmSearch> CC { get; private set; }

        public ICrmSearch Company { get; private set; }

        public ObservableCollection<CrmEntity> Related { get; private set; }

        /// <summary>
        /// Filled by FillSuggestionsForRelated, which clears and refills this same list instance
        /// rather than replacing it.
        /// </summary>
        public IList<CrmEntity> SuggestionsForRelated { get; private set; }

        private readonly ICrmModelFactory modelFactory;

        private readonly IStorage storage;

        public bool SyncCC
        {
            get { return email.SyncCC; }
            set { email.SyncCC = value; }
        }

        public bool IsReadyToSync
        {
            get;
            set;
        }

        public Email Email
        {
            get { return email; }
        }

        public bool IsInboundEmail
        {
            get { return email.Type == EmailType.Incoming; }
        }

        /// <summary>
        /// Not cached: each read queries the repository again, and the constructor reads it up to
        /// three times.
        /// </summary>
        public List<ActivitySecurityLevel> SecurityLevels
        {
            get
            {
                // With no current database the repository is queried with a null key.
                string cdKey = CurrentDatabase == null ? null : CurrentDatabase.Value.Key.ToString();
                List<ActivitySecurityLevel> sls = storage.CrmStorage.SecurityLevels.GetFromRepository(cdKey);
                if (sls == null)
                {
                    // A null result triggers one Authorize for that key and one retry; the
                    // property can still return null afterwards.
                    storage.CrmStorage.Authorize(cdKey);
                    sls = storage.CrmStorage.SecurityLevels.GetFromRepository(cdKey);
                }
                return sls;
            }
        }

        public ActivitySecurityLevel SecurityLevel { get; set; }

        #region Suggestions detecting

        /// <summary>
        /// Used only by GetAutoDetectedSuggestionsForRelated.
        /// </summary>
        private SuggestionsDetector detectorForSuggestions = new SuggestionsDetector();

        #endregion

        /// <summary>
        /// The base selector is given the email's database GUID, and CurrentDatabase below comes
        /// from it.
        /// </summary>
        public EmailInfo(Email email, ISettingsProvider settingsProvider, ICrmModelFactory modelFactory, IStorage storage):base(settingsProvider,email.DatabaseGuid)
        {
            this.modelFactory = modelFactory;
            this.storage = storage;
            this.email = email;

            if (email.Sender == null)
            {
                // With no sender nothing else is built, so From, To, CC, Company, Related and
                // SuggestionsForRelated all stay null.
                return;
            }

            // Check From
            Contact sender = email.Sender.Contact;
            // The sender search is built before CreateCompanyEntity, because a company selection
            // applied there writes filters onto From.
            From = modelFactory.GetCrmSearch(email.DatabaseGuid, sender);

            // Check To
            To = CreateCollection(email.To.Select(a => a.Contact));

            // Check CC
            CC = CreateCollection(email.CC.Select(a => a.Contact));

            // Find company to which assign contact
            if (IsInboundEmail)
            {
                // This is inbound email. Let's use sender's EmailAddress as companyContactEmailAddress
                companyContactEmailAddress = email.Sender;
            }
            else
            {
                // Outbound email, Let's find among To contacts
                companyContactEmailAddress = email.To.Where(r=>r.Contact.Company!=null).FirstOrDefault() ?? email.To.FirstOrDefault();
            }

            // Check Company
            CreateCompanyEntity();

            // Check relatedObjects
            Related = new ObservableCollection<CrmEntity>(email.Related);

            // Check SecurityLevel
            // Email can be saved from preview window w/o such CrmID, so do not rely that it won't be empty
            if (SecurityLevels != null && SecurityLevels.Count > 0)
            {
                // A saved ID is looked up with Utils.SameText; if no level matches, SecurityLevel
                // ends up null.
                if (!Utils.IsEmpty(email.SecurityLevelCrmID))
                {
                    SecurityLevel = SecurityLevels.Where(sl => Utils.SameText(sl.ID, email.SecurityLevelCrmID)).FirstOrDefault();
                }
                else
                {
                    // With no saved ID the first level in the repository list becomes the default.
                    SecurityLevel = SecurityLevels.First();
                }
            }

            // Detect suggesions and fill list of suggestions
            SuggestionsForRelated = new List<CrmEntity>();

            // The contact used for suggestions is the sender on inbound mail and the first To
            // recipient on outbound mail; a missing search gives an empty ID.
            ICrmSearch to = To.FirstOrDefault();
            string fromCrmId;
            if (IsInboundEmail)
            {
                fromCrmId = From != null ? From.Entity.CrmId : string.Empty;
            }
            else
            {
                fromCrmId = to != null ? to.Entity.CrmId : string.Empty;
            }

            // A company ID is available only when CreateCompanyEntity prefilled the search from
            // the contact's company.
            string companyId = Company.Entity != null ? Company.Entity.CrmId : string.Empty;

            FillSuggestionsForRelated(fromCrmId, companyId);
        }

        /// <summary>
        /// Clears the suggestions, then runs the named CRM action only when at least one of the two
        /// IDs is non-empty; both IDs are passed through Entity.GetPureCrmID and the selected
        /// source and object are sent empty.
        /// </summary>
        public void FillSuggestionsForRelated(string contactCrmId, string companyCrmId)
        {
            SuggestionsForRelated.Clear();
            if ((!String.IsNullOrEmpty(contactCrmId) || !String.IsNullOrEmpty(companyCrmId))) // no need to search suggestions if Contact or Company fields are empty
            {
                // Sets the email's SourceName before building the search from it, so the email
                // object itself is changed by this call.
                email.SourceName = "MessageEmail";
                ICrmSearch crmSearch = modelFactory.GetCrmSearch(email.DatabaseGuid, email);
                IEnumerable<dynamic> res = crmSearch.ExecuteActionForSource(
                    "getSuggestedEntitiesThatCanBeRelatedToContactOrCompany",
                    new Dictionary<string, string>()
                    {
                        {"contactID", Entity.GetPureCrmID(contactCrmId)},
                        {"companyID", Entity.GetPureCrmID(companyCrmId)},
                        { "selectedSource", ""},
                        { "selectedObject", "" }
                    }
                );

                // Each hit is read by the member names source_name, object_id and object_name. It
                // becomes a CrmEntity whose Id is the absolute URI of the object link, in the
                // email's database.
                foreach (dynamic hit in res)
                {
                    string sourceName = hit.source_name;
                    string objectId = hit.object_id;
                    string objectName = hit.object_name;
                    CrmEntity ent = new CrmEntity();
                    ent.Id = crmSearch.CreateObjectLink(sourceName, objectId).AbsoluteUri;
                    ent.DatabaseGuid = email.DatabaseGuid;
                    ent.Name = objectName;
                    SuggestionsForRelated.Add(ent);
                }
            }
        }

        /// <summary>
        /// This method will re-detect Suggestions list.
        /// Please, note, that this will no refresh GUI. 
        /// It returns only list that can be added to main thing - to list CrmEntity - RelatedObjects
        /// </summary>
        public IList<CrmEntity> GetAutoDetectedSuggestionsForRelated()
        {
            // Matches the email subject against the current SuggestionsForRelated, so the result
            // reflects the last FillSuggestionsForRelated call.
            return detectorForSuggestions.DetectAndMatch(email.Subject, SuggestionsForRelated);
        }

        /// <summary>
        /// Order: sender, then To, then CC, then related items and security level, and company
        /// last. The callback is used only by AssignCompany, which receives the database GUID, the
        /// domain and the company name.
        /// </summary>
        public void ApplyChanges(Func<string, string, string, CompanyDomainAssignOption> getCompanyAssignOption)
        {
            Contact senderContact = ProcessCrmSearch(From);
            // An Id of 0 means the resolved contact is not in the cache yet. It takes the Outlook
            // store and entry ID of the current sender contact before being inserted.
            if (senderContact.Id == 0)
            {
                senderContact.Store = email.Sender.Contact.Store;
                senderContact.EntryId = email.Sender.Contact.EntryId;
                storage.CacheStorage.InsertOrUpdateEntity(senderContact, true);
            }
            // When a different contact was chosen, the sender is replaced by a cached EmailAddress
            // that keeps the same address entry but points at the new contact.
            if (email.Sender.Contact.Id != senderContact.Id)
            {
                var emailAddress = storage.CacheStorage.LoadCachedEntity(new EmailAddress(email.Sender.EmailAddressEntry, senderContact), true) as EmailAddress;
                email.Sender = emailAddress;
            }

            UpdateRecipients(email.To, To);
            UpdateRecipients(email.CC, CC);

            // Related is copied into a new list, so later edits to the observable collection do
            // not reach the email.
            email.Related = Related.ToList();

            // Clearing the selection stores null as the security level ID.
            email.SecurityLevelCrmID = SecurityLevel == null ? null : SecurityLevel.ID;

            AssignCompany(getCompanyAssignOption);
        }

        /// <summary>
        /// With a selected company and a known address, the contact's company is set and its
        /// CachedDate reset to DateTime.MinValue. The address domain is then offered to the
        /// callback unless the company already assigns or ignores it. With no selection, an
        /// existing company is removed from the contact.
        /// </summary>
        private void AssignCompany(Func<string, string, string, CompanyDomainAssignOption> getCompanyAssignOption)
        {
            // Check Company
            if (Company.SelectedCrmEntity != null && companyContactEmailAddress != null)
            {
                Company.SelectedCrmEntity.IsSelected = true; 
                companyContactEmailAddress.Contact.Company = Company.SelectedCrmEntity;
                companyContactEmailAddress.Contact.CachedDate = DateTime.MinValue;
                ICompanyModel companyModel = modelFactory.GetCompanyModel(Company.SelectedCrmEntity);
                string domain = reEmailDomain.Match(companyContactEmailAddress.EmailAddressEntry.Email).Value;
                if (companyModel.IsDomainAssignedOrIgnored(domain))
                {
                    return;
                }
                // The callback is not asked when the company model has no name.
                if (!string.IsNullOrEmpty(companyModel.Name))
                {
                    CompanyDomainAssignOption companyAssignOption = getCompanyAssignOption(Company.SelectedCrmEntity.DatabaseGuid, domain, companyModel.Name);
                    // Checked again after the callback returns, so a domain that became assigned
                    // or ignored meanwhile is not added a second time.
                    if (companyModel.IsDomainAssignedOrIgnored(domain))
                    {
                        return;
                    }
                    // Only Assign and NotAssign change the company; any other option leaves both
                    // domain lists untouched.
                    switch (companyAssignOption)
                    {
                        case CompanyDomainAssignOption.Assign:
                            companyModel.AddDomainToCompanyDomains(domain);
                            break;
                        case CompanyDomainAssignOption.NotAssign:
                            companyModel.AddDomainToIgnoreCompanyDomains(domain);
                            break;
                    }
                }
            }
            else if (companyContactEmailAddress != null && companyContactEmailAddress.Contact.Company != null)
            {
                companyContactEmailAddress.Contact.Company = null;
                companyContactEmailAddress.Contact.CachedDate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Turns a search into a Contact. With no selection it returns the current entity as a
        /// Contact, which may be null. It returns the old contact when that contact is resolved and
        /// the selection has the same CRM ID and database. Otherwise it builds a new contact from
        /// the selected entity's fields and merges it with Outlook and cache data.
        /// </summary>
        private Contact ProcessCrmSearch(ICrmSearch crmSearch)
        {
            Contact oldContact = crmSearch.Entity as Contact;

            // The old ID and database are captured before
            // ResolveContactFromSelectedSuggestedContact runs, so the comparison below is against
            // the state before resolving.
            string oldContactCrmId = null;
            string ocd = null;
            if (oldContact != null)
            {
                oldContactCrmId = oldContact.CrmId;
                ocd = oldContact.DatabaseGuid;
            }

            crmSearch.ResolveContactFromSelectedSuggestedContact();
            if (crmSearch.SelectedCrmEntity == null)
            {
                return crmSearch.Entity as Contact;
            }
            string crmSearchNewCrmId = crmSearch.SelectedCrmEntity.Id;
            string scd = crmSearch.SelectedCrmEntity.DatabaseGuid;
            if (oldContact != null && oldContact.IsResolved
                && Utils.SameText(oldContactCrmId, crmSearchNewCrmId)
                && ocd == scd)
            {
                return oldContact;
            }
            var contactGhost = new Contact
            {
                CrmId = crmSearchNewCrmId,
                DatabaseGuid = scd,
                FirstName = Utils.ToString(crmSearch.SelectedCrmEntity.Get("FirstName")),
                LastName = Utils.ToString(crmSearch.SelectedCrmEntity.Get("LastName")),
                CompanyName = Utils.ToString(crmSearch.SelectedCrmEntity.Get("CompanyName"))
            };

            string email = Utils.ToString(crmSearch.SelectedCrmEntity.Get("Email"));
            // For Person entities whose Email field is empty, Email1 is tried instead.
            if (string.IsNullOrEmpty(email) && crmSearch.SelectedCrmEntity.Id.Contains("/Person("))
            {
                email = Utils.ToString(crmSearch.SelectedCrmEntity.Get("Email1"));
            }

            // A non-company contact needs at least a first name, last name or email; otherwise an
            // exception stops ApplyChanges partway through.
            if (!contactGhost.IsCompany && Utils.IsEmpty(contactGhost.FirstName) && Utils.IsEmpty(contactGhost.LastName) && Utils.IsEmpty(email))
            {
                throw new Exception(string.Format(
                        "contactGhost (EntryId: '{0}', CrmId: '{1}') one of the following fields must be non-empty: FirstName, LastName, Email",
                        contactGhost.EntryId,
                        contactGhost.CrmId
                    )
                );
            }

            if (string.IsNullOrEmpty(email))
            {
                log.DebugFormat("Contact '{0}' has empty email!", contactGhost);
            }

            contactGhost.AddEmailAddressEntry(email);

            storage.CacheStorage.LoadCachedEntity(contactGhost, true);

            var updateResult = storage.UpdateEntityByDataFromOutlookAndCache(contactGhost, false);
            var contact = updateResult.Result as Contact;

            // When the merge gives no contact, the new contact is used as it is, marked resolved,
            // with the selected entity as its only CRM match.
            if (contact == null)
            {
                contactGhost.CrmMatches.Add(crmSearch.SelectedCrmEntity);
                contactGhost.IsResolved = true;
                contact = contactGhost;
            }
            
            contact.FillDataForSaveToCrm();

            return contact;
        }

        /// <summary>
        /// One search per entity, in input order, each in that entity's own database.
        /// </summary>
        private ObservableCollection<ICrmSearch> CreateCollection(IEnumerable<Entity> entities)
        {
            ObservableCollection<ICrmSearch> collection = new ObservableCollection<ICrmSearch>();
            foreach(Entity entity in entities)
            {
                collection.Add(modelFactory.GetCrmSearch(entity.DatabaseGuid,entity));
            }
            return collection;
        }

        private void CreateCompanyEntity()
        {
            // Starts as an empty Company search in the current database; the null-conditional
            // gives a null GUID when there is no current database.
            var entity = new Entity{SourceName = "Company", DatabaseGuid = CurrentDatabase?.Key.ToString()};
            // Prefilled only when the contact is a person with a company, so the search opens with
            // that company as its selected match.
            if (companyContactEmailAddress != null && !companyContactEmailAddress.Contact.IsCompany && companyContactEmailAddress.Contact.Company != null)
            {
                entity.CrmId = companyContactEmailAddress.Contact.Company.Id;
                entity.DatabaseGuid = companyContactEmailAddress.Contact.Company.DatabaseGuid;
                entity.CrmMatches = new List<CrmEntity>() { companyContactEmailAddress.Contact.Company.Copy() };
                entity.CrmMatches[0].IsSelected = true;
            }
            Company = modelFactory.GetCrmSearch(entity.DatabaseGuid, entity);
            if (Company.SelectedCrmEntity != null)
            {
                // The initial selection is applied by hand before subscribing, so From is filtered
                // from the start and on every later change.
                Company_SelectionChanged(Company.SelectedCrmEntity);
            }
            Company.SelectionChanged += Company_SelectionChanged;
        }

        private void Company_SelectionChanged(CrmEntity crmEntity)
        {
            if (crmEntity == null)
            {
                From.Filters = null;
                return;
            }
            // Limits Person results to the company, e.g. an ID of "X" gives the filter "Company eq
            // 'X'"; a null selection removes all filters.
            From.Filters = new Dictionary<string, string> { { "Person", string.Format("Company eq '{0}'", crmEntity.Id) } };
        }

        private void UpdateRecipients(IList<EmailAddress> recipients, IList<ICrmSearch> crmSearchList)
        {
            // Iterates over a copy because the loop removes and adds recipients in the live list.
            foreach (EmailAddress recipient in recipients.ToArray())
            {
                // Pairs a recipient with the search whose Entity equals its contact, which is the
                // contact object the constructor built the search from.
                ICrmSearch partner = crmSearchList.FirstOrDefault(cs => cs.Entity == recipient.Contact);
                Contact partnerContact = ProcessCrmSearch(partner);
                if (recipient.Contact.Id != partnerContact.Id)
                {
                    recipients.Remove(recipient);
                    var partnerEmailAddress = storage.CacheStorage.LoadCachedEntity(new EmailAddress(recipient.EmailAddressEntry, partnerContact), true) as EmailAddress;
                    // The replacement is appended at the end, so changed recipients move after
                    // unchanged ones in the list.
                    recipients.Add(partnerEmailAddress);
                }
            }
        }
    }
}
