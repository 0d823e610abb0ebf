/*
 * Classifies Outlook address entry types and checks SMTP address strings. Non-empty addresses that
 * fail validation are logged at debug level.
 */
using System;
using log4net;
using PellaRel.Common;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Utils
{
    static class EmailAddressUtils
    {
        static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Matches the type "ex" in any case. Null or empty input gives false.
        /// </summary>
        public static bool IsExchangedAddressEntry(string addressEntryType)
        {
            return (String.IsNullOrEmpty(addressEntryType) ? false : addressEntryType.ToLower().Equals("ex"));
        }

        public static bool IsSMTPAddressEntry(string addressEntryType)
        {
            // Matches the type "smtp" in any case; null or empty is false.
            return (String.IsNullOrEmpty(addressEntryType) ? false : addressEntryType.ToLower().Equals("smtp"));
        }

        /// <summary>
        /// An extension method for strings. Null or empty gives false without logging, and any
        /// other string is checked by IsValidEMail.
        /// </summary>
        public static bool IsValidSMTPAddress(this string address)
        {
            bool result = !String.IsNullOrEmpty(address) && PellaRel.Common.Utils.IsValidEMail(address);
            if (!result && !String.IsNullOrEmpty(address))
            {
                log.DebugFormat("address is not valid: '{0}'", address);
            }
            return result;
        }
    }
}
