/*
 * Turns a JSON permissions payload into SmartBar visibility flags. ParseFromJson replaces SmartBar
 * with a fresh instance and deserializes the text into a dictionary of dynamic values. When the
 * data-visibility key is present, it walks that entry's Operations and sets each known flag unless
 * HasCheckedTheFalseOption reports that operation's "False" option as checked. Without that key,
 * it applies a fixed set for the web version, or shows every section when the dictionary is empty.
 * Exceptions are logged and swallowed, so SmartBar keeps whatever values were set before the
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Newtonsoft.Json;

namespace PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions
{
    public class CrmPermissions
    {
        private const string DataVisibilityPermissions = "Application.Global.Outlook.DataVisibility";
        public const string RequestingSecurityPermissionsHeader = "RequestingSecurityPermissions";
        /// <summary>
        /// Callers send this as the header value; it is the same key that ParseFromJson looks up in
        /// the payload.
        /// </summary>
        public static readonly string RequestingSecurityPermissionsHeaderValue = string.Format("{0}", DataVisibilityPermissions);
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public SmartBarPermissions SmartBar { get; private set; }

        public CrmPermissions()
        {
            this.SmartBar = new SmartBarPermissions();
        }

        public void ParseFromJson(string jsonPermissions)
        {
            try
            {
                // Resetting first means flags from an earlier parse never carry over, and null
                // input leaves a default SmartBar.
                this.SmartBar = new SmartBarPermissions();
                if (jsonPermissions == null)
                    return;

                // Dynamic values let Operations, Name and Options be read without typed model
                // classes.
                var permissions = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonPermissions);
                if (permissions != null && permissions.ContainsKey(DataVisibilityPermissions))
                {
                    foreach (var operation in permissions[DataVisibilityPermissions].Operations)
                    {
                        // Operation names not listed below are ignored and leave their flags at
                        // the fresh defaults.
                        switch ((string)operation.Name)
                        {
                            case "ShowRoles":
                                this.SmartBar.ShowRoles = !HasCheckedTheFalseOption(operation);
                                break;
                            case "ShowSummary":
                                this.SmartBar.ShowSummary = !HasCheckedTheFalseOption(operation);
                                break;
                            case "ShowSalesSummary":
                                this.SmartBar.ShowSalesSummary = !HasCheckedTheFalseOption(operation);
                                break;
                            case "ShowInfluence":
                                this.SmartBar.ShowInfluence = !HasCheckedTheFalseOption(operation);
                                break;
                            case "ShowSupport":
                                this.SmartBar.ShowSupport = !HasCheckedTheFalseOption(operation);
                                break;
                            case "ShowActivities":
                                this.SmartBar.ShowActivities = !HasCheckedTheFalseOption(operation);
                                break;
                        }
                    }
                }
                else if(Common.Settings.IsWebVersion)
                {
                    this.SmartBar.ShowRoles = false;
                    this.SmartBar.ShowSummary = true;
                    this.SmartBar.ShowSalesSummary = true;
                    this.SmartBar.ShowInfluence = true;
                    this.SmartBar.ShowSupport = true;
                    this.SmartBar.ShowActivities = true;
                    this.SmartBar.ShowBackOrders = false;
                    this.SmartBar.ShowPendingShipments = false;
                    this.SmartBar.ShowReferrals = false;
                }
                else if(permissions.Count == 0)
                {
                    this.SmartBar.ShowRoles = true;
                    this.SmartBar.ShowSummary = true;
                    this.SmartBar.ShowSalesSummary = true;
                    this.SmartBar.ShowInfluence = true;
                    this.SmartBar.ShowSupport = true;
                    this.SmartBar.ShowActivities = true;
                    this.SmartBar.ShowBackOrders = true;
                    this.SmartBar.ShowPendingShipments = true;
                    this.SmartBar.ShowReferrals = true;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// A flag stays visible unless its "False" option is checked. For example, with Options
        /// [{Name:"True",IsChecked:true},{Name:"False",IsChecked:false}] this returns false, so the
        /// flag is set to true.
        /// </summary>
        private bool HasCheckedTheFalseOption(dynamic operation)
        {
            var hasCheckedTheFalseOption = false;
            // When Options is absent or is not a sequence, the cast yields null and the method
            // returns false.
            var operationOptions = operation.Options as IEnumerable<dynamic>;
            if (operationOptions != null)
            {
                hasCheckedTheFalseOption = operationOptions.Where(o => ((string)o.Name) == "False").Any(o => o.IsChecked);
            }
            return hasCheckedTheFalseOption;
        }
    }
}
