/*
 * Holds one Outlook contact, either a person or a company, and moves its data to and from a CRM.
 * Names, phones, emails, picture, company link and two addresses are stored here, and the CrmId
 * text decides the employee and system-user flags. The contact builds its "Name <email>" display
 * string, merges itself into another contact with CopyPropertiesTo, and fills the DataForSaveToCrm
 * bag before a save. The company is kept through Get/Set under the "_company" key. The description
 * document is disposable and held by one contact at a time: it is moved on copy and disposed on
 * detach or reset.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PellaRel.Addin.Outlook.Common.Helpers;

#endregion

namespace PellaRel.Addin.Outlook.Common.Entities
{
	//ToString() contains name cause crm contacts stored and saved in outlook by <name> string
	public class Contact : Entity
	{
		/// <summary>
		/// Disposable document set through AttachDescription; DettachDescription and ResetSyncData
		/// dispose it, while CopyPropertiesTo hands it to the target and clears this field without
		/// disposing.
		/// </summary>
		private LazyHtmlDocument description;
		private bool isLoadingFromCrm;

		public virtual string FirstName { get; set; }
		public virtual string LastName { get; set; }

		public virtual string HomePhone { get; set; }

		public virtual string WorkPhone { get; set; }

		public virtual string Mobile { get; set; }

		public bool HasPhones => !string.IsNullOrEmpty(HomePhone) || !string.IsNullOrEmpty(WorkPhone) ||
			!string.IsNullOrEmpty(Mobile);

		public virtual string JobTitle { get; set; }

		public virtual IList<EmailAddressEntry> EmailAddressesEntries { get; set; }

		public virtual Attachment Picture { get; set; }

		public virtual DateTime? FirstContactDate { get; set; }

		public virtual DateTime? LastContactDate { get; set; }

		public virtual int SentEmailCount { get; set; }

		public virtual int ReceivedEmailCount { get; set; }

		public virtual string Status { get; set; }

		/// <summary>
		/// The setter ignores null or empty arrays, so the only way to remove a picture is to set
		/// Picture to null, as ResetSyncData does; an existing attachment is reused and only its
		/// content is replaced.
		/// </summary>
		public virtual byte[] PictureContent
		{
			get { return Picture == null ? null : Picture.Content; }
			set
			{
				if (value == null || value.Length == 0)
				{
					return;
				}

				if (Picture != null)
				{
					Picture.Content = value;
				}
				else
				{
					Picture = new Attachment
					{
						Name = "Contact Picture",
						Content = value
					};
				}
			}
		}

		/// <summary>
		/// Worked out from CrmId on every read, so changing CrmId changes this flag at once.
		/// </summary>
		public virtual bool IsEmployee => IsCrmIDOfEmployee(CrmId);

		public virtual bool IsSysUser => IsCrmIDOfSysUser(CrmId);

		public virtual bool IsResolved { get; set; }

		public virtual bool IsUploaded { get; set; }

		/// <summary>
		/// The primary address is simply the first entry in list order; PrimaryEmail turns a
		/// missing entry into an empty string.
		/// </summary>
		private EmailAddressEntry PrimaryEmailAddress
		{
			get
			{
				if (EmailAddressesEntries == null || EmailAddressesEntries.Count <= 0)
				{
					return null;
				}
				return EmailAddressesEntries[0];
			}
		}

		public virtual string PrimaryEmail
		{
			get { return PrimaryEmailAddress == null ? string.Empty : PrimaryEmailAddress.Email; }
		}

		/// <summary>
		/// A company is a contact with no first or last name but a company name; this flag selects
		/// the branches taken in ToString, FillDataForSaveToCrm and CheckIfSyncable.
		/// </summary>
		public bool IsCompany => string.IsNullOrEmpty(FirstName) && string.IsNullOrEmpty(LastName) &&
			!string.IsNullOrEmpty(CompanyName);

		public virtual string CompanyName
		{
			get { return Company == null ? string.Empty : Company.Name; }
			// Setting any value, even null, creates the Company entity on demand with source name
			// "Company" and marks it selected, so Company is never null after this setter runs.
			set
			{
				if (Company == null)
				{
					Company = new CrmEntity();
					Company.SetPredefineSourceName("Company");
					Company.IsSelected = true;
				}

				Company.Name = value;
			}
		}

		public virtual string WebPage { get; set; }

		public virtual CrmEntity Company
		{
			get { return this.Get<CrmEntity>("_company"); }
			set { Set("_company", value); }
		}

		/// <summary>
		/// Get-only and created in the constructor; FillAddresses changes their fields in place.
		/// </summary>
		public Address BusinessAddress { get; }
		public Address MailingAddress { get; }

		public virtual string FullName => GetFullName(FirstName, LastName);

		public override string CrmId
		{
			get { return base.CrmId; }
			set
			{
				base.CrmId = value;
				NotifyPropertyChanged("CrmId");
			}
		}

		public override string DatabaseGuid
		{
			get { return base.DatabaseGuid; }
			set
			{
				base.DatabaseGuid = value;
				NotifyPropertyChanged("DatabaseGuid");
			}
		}

		public virtual bool IsLoadingFromCrm
		{
			get { return isLoadingFromCrm; }
			set
			{
				isLoadingFromCrm = value;
				NotifyPropertyChanged("IsLoadingFromCrm");
			}
		}

		public ContactCategory[] Categories { get; set; }

		/// <summary>
		/// A null entry or one with an empty email is dropped, leaving the list empty.
		/// </summary>
		public Contact(EmailAddressEntry emailAddressEntry)
			: this()
		{
			if (emailAddressEntry != null && !string.IsNullOrEmpty(emailAddressEntry.Email))
			{
				EmailAddressesEntries.Add(emailAddressEntry);
			}
		}

		public Contact()
		{
			EmailAddressesEntries = new List<EmailAddressEntry>();
			BusinessAddress = new Address();
			MailingAddress = new Address();
			Categories = null;
		}

		public static bool ShouldBeInvolvedInOneWaySyncOnly { get; set; }

		/// <summary>
		/// Both names are cleared first, so null or empty input leaves the contact with no name. A
		/// leading quote makes Trim strip quotes from both ends, for example "'Ann Lee'" becomes
		/// "Ann Lee".
		/// </summary>
		public void ParseFullName(string fullName)
		{
			FirstName = null;
			LastName = null;

			if (string.IsNullOrEmpty(fullName))
			{
				return;
			}

			if (fullName.StartsWith("'"))
			{
				fullName = fullName.Trim('\'');
			}

			// The first word becomes FirstName and the remaining words are joined by spaces, so
			// "Ann Marie Lee" gives "Ann" and "Marie Lee".
			var names =
				fullName.Split(new[] {" "}, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(
					p => !string.IsNullOrEmpty(p)).ToArray();

			if (names.Length != 0)
			{
				FirstName = names[0].Trim();
			}

			if (names.Length > 1)
			{
				LastName = string.Join(" ", names.Skip(1).Select(p => string.Join(" ", p).Trim()));
			}
		}

		/// <summary>
		/// Drops the picture and disposes the description before the base reset runs.
		/// </summary>
		public override void ResetSyncData()
		{
			Picture = null;

			DettachDescription();
			base.ResetSyncData();
		}

		public LazyHtmlDocument GetDescription()
		{
			return description;
		}

		public void AttachDescription(LazyHtmlDocument bodyItemHtml)
		{
			// Any earlier description is disposed before the new one is kept.
			DettachDescription();
			description = bodyItemHtml;
		}

		public void DettachDescription()
		{
			if (description != null)
			{
				description.Dispose();
				description = null;
			}
		}

		/// <summary>
		/// string.Join turns a null part into an empty one and Trim removes the spare space, so
		/// ("Ann", null) gives "Ann" and (null, "Lee") gives "Lee".
		/// </summary>
		public static string GetFullName(string firstName, string lastName)
		{
			return string.Join(" ", firstName, lastName).Trim();
		}

		/// <summary>
		/// Case-insensitive match anywhere in the id, so an id ending in "/employee(12)" matches; a
		/// null id counts as empty and gives false.
		/// </summary>
		public static bool IsCrmIDOfEmployee(string crmID)
		{
			return Regex.IsMatch(crmID ?? string.Empty, @"(?i)/Employee\(\d+\)");
		}

		public static bool IsCrmIDOfSysUser(string crmID)
		{
			return Regex.IsMatch(crmID ?? string.Empty, @"(?i)/SysUser\(\d+\)");
		}

		/// <summary>
		/// A contact is valid only after ResolveCrmIdFromCrmMatches has set IsResolved.
		/// </summary>
		public override bool Validate()
		{
			return IsResolved;
		}

		/// <summary>
		/// Throws when the entity has no Id. The match is found by both Id and DatabaseGuid and
		/// added as a new match if none exists. Afterwards only the entries with that pair stay
		/// selected. Id is reset to 0 only when CrmId really changes, and CachedDate is set to
		/// DateTime.MinValue.
		/// </summary>
		public virtual void ResolveCrmIdFromCrmMatches(CrmEntity crmEntity)
		{
			if (string.IsNullOrEmpty(crmEntity.Id))
			{
				throw new ArgumentNullException("entity.Id");
			}

			var matchingBaseEntity = CrmMatches.FirstOrDefault(
				m => m.Id == crmEntity.Id && m.DatabaseGuid == crmEntity.DatabaseGuid);

			if (matchingBaseEntity == null)
			{
				matchingBaseEntity = new CrmEntity
				{
					Id = crmEntity.Id,
					DatabaseGuid = crmEntity.DatabaseGuid,
					Name = crmEntity.Name,
					IsSelected = true
				};
				CrmMatches.Add(matchingBaseEntity);
			}

			foreach (var baseEntity in CrmMatches)
			{
				baseEntity.IsSelected = baseEntity.Id == crmEntity.Id && baseEntity.DatabaseGuid == crmEntity.DatabaseGuid;
			}

			if (CrmId != matchingBaseEntity.Id)
			{
				CrmId = matchingBaseEntity.Id;
				Id = 0;
			}

			DatabaseGuid = matchingBaseEntity.DatabaseGuid;
			CachedDate = DateTime.MinValue;

			IsResolved = true;
		}

		public EmailAddressEntry AddEmailAddressEntry(string email)
		{
			if (string.IsNullOrEmpty(email))
			{
				return null;
			}

			var emailAddressEntry = EmailAddressesEntries.FirstOrDefault(
				e => e.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
			if (emailAddressEntry == null)
			{
				emailAddressEntry = new EmailAddressEntry {Email = email};
				EmailAddressesEntries.Add(emailAddressEntry);
			}

			return emailAddressEntry;
		}

		/// <summary>
		/// A non-blank DisplayName value read through Get wins; otherwise the name comes from the
		/// company or person fields plus the first email.
		/// </summary>
		public override string ToString()
		{
			var displayName = this.Get<string>("DisplayName");
			if (!string.IsNullOrWhiteSpace(displayName))
			{
				return displayName;
			}

			var emailAddressEntry = EmailAddressesEntries.FirstOrDefault();
			return IsCompany
				? ConvertCompanyNameToCrmEntityName(CompanyName, emailAddressEntry == null ? "" : emailAddressEntry.Email)
				: ConvertToCrmEntityName(FirstName, LastName, emailAddressEntry == null ? "" : emailAddressEntry.Email);
		}

		public static string ConvertCompanyNameToCrmEntityName(string companyName, string email)
		{
			return string.Format("{0}{1}", companyName, string.IsNullOrEmpty(email) ? "" : string.Format(" <{0}>", email));
		}

		public static string ConvertToCrmEntityName(string firstName, string lastName, string email)
		{
			return string.Format("{0}{1}{2}", firstName, string.IsNullOrEmpty(lastName) ? "" : " " + lastName,
				string.IsNullOrEmpty(email) ? "" : string.Format(" <{0}>", email));
		}

		/// <summary>
		/// The target's company and company name are read before the base copy and put back when
		/// this contact has no company name, so an empty source name never clears the target's
		/// company.
		/// </summary>
		public override void CopyPropertiesTo(Entity target)
		{
			var targetContact = (Contact) target;

			var targetContactCompany = targetContact.Company;
			var targetContactCompanyName = targetContact.CompanyName;

			base.CopyPropertiesTo(target);

			if (description != null)
			{
				targetContact.description = description;
				description = null;
			}

			targetContact.FirstName = FirstName;
			targetContact.LastName = LastName;
			targetContact.Company = string.IsNullOrEmpty(CompanyName) ? targetContactCompany : Company;
			targetContact.CompanyName = string.IsNullOrEmpty(CompanyName) ? targetContactCompanyName : CompanyName;

			// Target emails missing from this contact are removed only when this contact has at
			// least one email, and the source emails are then added without case duplicates. For
			// example, target {a, b} and source {B, c} end as {b, c}.
			var emailAddressEntriesToDelete = targetContact.EmailAddressesEntries.Where(te => EmailAddressesEntries.Count > 0 &&
				!EmailAddressesEntries.Any(e => e.Email.Equals(te.Email, StringComparison.OrdinalIgnoreCase))).ToList();

			foreach (var emailAddressEntry in emailAddressEntriesToDelete)
			{
				targetContact.EmailAddressesEntries.Remove(emailAddressEntry);
			}

			foreach (var emailAddressEntry in EmailAddressesEntries)
			{
				targetContact.AddEmailAddressEntry(emailAddressEntry.Email);
			}
		}

		/// <summary>
		/// The Mobile value goes through SafeString with 40, and the company link id is sent only
		/// for a person. The picture bytes go to Logo for a company and to Picture for a person.
		/// </summary>
		public override void FillDataForSaveToCrm()
		{
			base.FillDataForSaveToCrm();

			DataForSaveToCrm.FirstName = FirstName;
			DataForSaveToCrm.LastName = LastName;
			DataForSaveToCrm.WorkPhone = WorkPhone;
			DataForSaveToCrm.HomePhone = HomePhone;
			DataForSaveToCrm.Mobile = SafeString(Mobile, 40);
			DataForSaveToCrm.JobTitle = JobTitle;
			DataForSaveToCrm.Website = WebPage;

			DataForSaveToCrm.CompanyName = CompanyName;
			if (!IsCompany && Company != null)
			{
				DataForSaveToCrm.Company = Company.Id;
			}

			if (Picture != null)
			{
				if (IsCompany)
				{
					DataForSaveToCrm.Logo = Picture.Content;
				}
				else
				{
					DataForSaveToCrm.Picture = Picture.Content;
				}
			}

			// Emails are written through the dictionary view as Email1, Email2 and so on, in list
			// order.
			for (var index = 0; index < EmailAddressesEntries.Count; index++)
			{
				var fieldName = string.Format("Email{0}", (index + 1));
				(DataForSaveToCrm as IDictionary<string, object>)[fieldName] = EmailAddressesEntries[index].Email;
			}

			// Only companies send addresses: the business address goes out as ShippingAddress with
			// Type -1 and the mailing address as BillingAddress with Type 0.
			if (IsCompany)
			{
				dynamic shippingAddress = new System.Dynamic.ExpandoObject();
				shippingAddress.Type = -1;
				shippingAddress.Street = BusinessAddress.Street;
				shippingAddress.City = BusinessAddress.City;
				shippingAddress.State = BusinessAddress.State;
				shippingAddress.Postcode = BusinessAddress.Postcode;
				shippingAddress.CountryName = BusinessAddress.Country;
				DataForSaveToCrm.ShippingAddress = shippingAddress;

				dynamic billingAddress = new System.Dynamic.ExpandoObject();
				billingAddress.Type = 0;
				billingAddress.Street = MailingAddress.Street;
				billingAddress.City = MailingAddress.City;
				billingAddress.State = MailingAddress.State;
				billingAddress.Postcode = MailingAddress.Postcode;
				billingAddress.CountryName = MailingAddress.Country;
				DataForSaveToCrm.BillingAddress = billingAddress;
			}

			(DataForSaveToCrm as IDictionary<string, object>)["@Tags"] = ContactCategory.ConvertCategoriesToString(Categories);
		}

		public void FillAddresses(string businessAddressStreet, string businessAddressCity, string businessAddressState,
			string businessAddressPostalCode, string businessAddressCountry, string mailingAddressStreet,
			string mailingAddressCity, string mailingAddressState, string mailingAddressPostalCode,
			string mailingAddressCountry)
		{
			BusinessAddress.Street = businessAddressStreet;
			BusinessAddress.City = businessAddressCity;
			BusinessAddress.State = businessAddressState;
			BusinessAddress.Postcode = businessAddressPostalCode;
			BusinessAddress.Country = businessAddressCountry;

			MailingAddress.Street = mailingAddressStreet;
			MailingAddress.City = mailingAddressCity;
			MailingAddress.State = mailingAddressState;
			MailingAddress.Postcode = mailingAddressPostalCode;
			MailingAddress.Country = mailingAddressCountry;
		}

		/// <summary>
		/// The result of base equality is returned when it is true or when both ids are set.
		/// Otherwise a link is resolved to a Contact, and the two count as equal when they share
		/// any email, compared in lower case.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!this.IsEntityOrEntityLink<Contact>(obj))
			{
				return false;
			}

			var result = base.Equals(obj);
			if (result || (!EntityLink.IsIDEmpty(obj) && !EntityLink.IsIDEmpty(this)))
			{
				return result;
			}

			var other = obj as Contact;
			if (other == null && obj is EntityLink)
			{
				other = ((EntityLink) obj).ResolveEntity() as Contact;
			}

			if (other == null)
			{
				return false;
			}

			result = EmailAddressesEntries.Join(other.EmailAddressesEntries, ce => ce.Email.ToLower(), oe => oe.Email.ToLower(),
				(ce, oe) => 1).Any();

			return result;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// A contact must be a company or have at least one non-empty email before the base check
		/// runs; failures are logged and return false.
		/// </summary>
		public override bool CheckIfSyncable()
		{
			var contact = this;
			if (contact.IsCompany || contact.EmailAddressesEntries.Any(c => !string.IsNullOrEmpty(c.Email)))
			{
				return base.CheckIfSyncable();
			}

			log.DebugFormat("{0} cannot be synced. The contact does not have an email address.", this);

			return false;
		}

		protected override void Disposing()
		{
			base.Disposing();
		}
	}
}
