/*
 * Wraps a CRM company record to check whether an email domain is already linked to the company or
 * on the ignore list, and to add new entries to either list. The check first reads the company's
 * own domains from the CompanyDomain source and then falls back to the IgnoreDomain source. The
 * two add methods post to those same sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaRel.Addin.Outlook.Common.Dynamic;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models
{
    internal partial class CompanyModel : CrmEntityModel, ICompanyModel
    {
        private const string SOURCE_NAME_COMPANY_DOMAIN = "CompanyDomain";
        private const string SOURCE_NAME_IGNORE_DOMAIN = "IgnoreDomain";

        public string Name
        {
            get { return CrmEntity.Name; }
        }

        public CompanyModel(CrmEntity crmEntity, IDataServiceClient client) : base(crmEntity, client)
        {
        }

        /// <summary>
        /// A case-insensitive match among the company's domains returns true at once, so the
        /// IgnoreDomain query runs only when nothing matches. For example, "Example.com" matches a
        /// stored "example.com" in the first step.
        /// </summary>
        public bool IsDomainAssignedOrIgnored(string domain)
        {
            string companyDomain = GetDomains().Where(d => d.Equals(domain, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (companyDomain != null)
            {
                return true;
            }

            // The domain is escaped before it is quoted inside the OData-style filter.
            string filter = "$filter=Domain eq '" + StringExtension.EscapeNotSupportedChars(domain) + "'";
            IList<CrmEntity> ignoreDomain = client.GetData<CrmEntity>(crmEntity.DatabaseGuid, null, SOURCE_NAME_IGNORE_DOMAIN, filter);
            return ignoreDomain.Count > 0;
        }

        public void AddDomainToCompanyDomains(string domain)
        {
            // Without an Id there is no company to link the domain to, so nothing is posted.
            if (string.IsNullOrEmpty(CrmEntity.Id))
            {
                return;
            }

            Dictionary<string, Object> parameters = new Dictionary<string, object>()
            {
                { "Company", CrmEntity.Id },
                { "Domain", domain },
            };

            client.PostData(crmEntity.DatabaseGuid, SOURCE_NAME_COMPANY_DOMAIN, parameters);
        }

        /// <summary>
        /// The entry carries only the domain, not the company, and is posted whether or not the
        /// record has an Id.
        /// </summary>
        public void AddDomainToIgnoreCompanyDomains(string domain)
        {
            Dictionary<string, Object> parameters = new Dictionary<string, object>()
            {
                { "Domain", domain },
            };

            client.PostData(crmEntity.DatabaseGuid, SOURCE_NAME_IGNORE_DOMAIN, parameters);
        }

        private IList<string> GetDomains()
        {
            // A record without an Id yields an empty list, so the check goes straight to the
            // ignore list.
            if (string.IsNullOrEmpty(CrmEntity.Id))
            {
                return new List<string>();
            }

            string filter = "$filter=Company eq '" + CrmEntity.Id + "'";
            IList<CrmEntity> companyDomains = client.GetData<CrmEntity>(CrmEntity.DatabaseGuid, null, SOURCE_NAME_COMPANY_DOMAIN, filter);
            if (companyDomains.Count > 0)
            {
                // Each returned entity is cast to CustomExpandoObject to read its Domain value.
                return companyDomains.Select(d => ((CustomExpandoObject)d).Get<string>("Domain")).ToList();
            }
            else
            {
                return new List<string>();
            }
        }

    }
}
