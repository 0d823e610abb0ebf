/*
 * Holds nine flags for which SmartBar sections are shown. A new instance shows only back orders,
 * pending shipments and referrals, and callers change any flag through its setter.
 */
namespace PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions
{
    public class SmartBarPermissions
    {
        public bool ShowRoles { get; set; }
        public bool ShowSummary { get; set; }
        public bool ShowSalesSummary { get; set; }
        public bool ShowInfluence { get; set; }
        public bool ShowSupport { get; set; }
        public bool ShowActivities { get; set; }
        public bool ShowBackOrders { get; set; }
        public bool ShowPendingShipments { get; set; }
        public bool ShowReferrals { get; set; }

        public SmartBarPermissions()
        {
            ShowRoles = false;
            ShowSummary = false;
            ShowSalesSummary = false;
            ShowInfluence = false;
            ShowSupport = false;
            ShowActivities = false;
            // Of all nine flags, only these last three start as true.
            ShowBackOrders = true;
            ShowPendingShipments = true;
            ShowReferrals = true;
        }
    }
}
