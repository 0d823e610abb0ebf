using Newtonsoft.Json;
using PellaRel.Addin.Outlook.Common.Entities.Enums;

namespace PellaRel.AddIn.Outlook.Commands.Sync.Parameters
{
    /// <summary>
    /// Parameter of SyncToOutlookCommand: a copy of the e-mail sync parameter of one batch e-mail.
    /// </summary>
    internal class SyncToOutlookCommandParameter
    {
        public SavingEntityOption SavingOption;

        public SyncEmailCommandParameter SyncEmailCommandParameter;

        /// <summary>
        /// Reads the JSON that SyncEmailCommandParameter.ToJson writes.
        /// </summary>
        public static SyncToOutlookCommandParameter FromJson(string syncEmailCommandParameterJson)
        {
            return new SyncToOutlookCommandParameter
            {
                SyncEmailCommandParameter = JsonConvert.DeserializeObject<SyncEmailCommandParameter>(syncEmailCommandParameterJson)
            };
        }
    }
}
