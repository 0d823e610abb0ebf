/*
 * Declares the view-model contracts for choosing a CRM database and for describing how an email
 * links to CRM. IEmailInfo extends IDatabaseSelector, so an email model carries the database list
 * and the current choice. It also holds the sender, recipients, company, related entities and
 * security level.
 */
using System;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using System.Collections.ObjectModel;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;
using System.Collections.Generic;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Entities.Enums;

namespace PellaRel.Addin.Outlook.Storage.Abstract
{
    public interface IDatabaseSelector
    {
        /// <summary>
        /// Nullable, so the selector can hold no current database.
        /// </summary>
        KeyValuePair<Guid, string>? CurrentDatabase { get; set; }
        Dictionary<Guid, string> Databases { get; }
        Action<IDatabaseSelector> CurrentDatabaseChanged { get; set; }
    }

    public interface IEmailInfo : IDatabaseSelector
    {
        Email Email { get; }
        bool IsInboundEmail { get; }

        ICrmSearch From { get; }
        ObservableCollection<ICrmSearch> To { get; }
        ObservableCollection<ICrmSearch> CC { get; }
        ICrmSearch Company { get; }
        ObservableCollection<CrmEntity> Related { get; }
        IList<CrmEntity> SuggestionsForRelated { get; }
        
        List<ActivitySecurityLevel> SecurityLevels { get; }
        ActivitySecurityLevel SecurityLevel { get; set; }

        bool IsReadyToSync { get; set; }
        bool SyncCC { get; set; }

        /// <summary>
        /// The callback receives an admin guid, a contact email and a company, and returns the
        /// CompanyDomainAssignOption to apply.
        /// </summary>
        void ApplyChanges(Func<
                  string /*Admin guid*/,
                  string /*Contact email*/,
                  string /*Company*/, CompanyDomainAssignOption> getCompanyAssignOption);

        void FillSuggestionsForRelated(string contactCrmId, string companyCrmId);
        IList<CrmEntity> GetAutoDetectedSuggestionsForRelated();
    }
}
