using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Common;
using Microsoft.VisualBasic.CompilerServices;
using PellaRel.Addin.Outlook.Storage.Outlook.Abstract;
using PellaRel.Addin.Outlook.Storage.Outlook.ItemWrappers;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Common.Sync;

namespace PellaRel.Addin.Outlook.Storage
{
    /// <summary>Synchronization direction.</summary>
    /// <remarks>It specifies what will be actualised.</remarks>
    public enum SyncDirection
    {
        /// <summary>Owner item and related Crm entity alignment is not needed.</summary>
        None,

        /// <summary>Owner item is actualised according to related Crm entity state.</summary>
        ToOutlook,

        /// <summary>Related Crm entity is actualised according to owner item state.</summary>
        /// <remarks>It will be skipped for items that has been reading.</remarks>
        ToCrm,

        /// <summary>
        /// Unlike the other values, this one has no summary; the shown code gives no rule for it.
        /// </summary>
        ToCache
    }
}
