using Newtonsoft.Json;
using PellaRel.Addin.Outlook.Common.Entities.Enums;
using PellaRel.Addin.Outlook.Storage.Abstract;

namespace PellaRel.AddIn.Outlook.Commands.Sync.Parameters
{
    /// <summary>
    /// Parameter of SyncToOutlookCommand: a copy of the e-mail sync parameter of one batch e-mail,
    /// and what its dialog or quick sync gave for it.
    /// </summary>
    internal class SyncToOutlookCommandParameter
    {
        public SavingEntityOption SavingOption;

        public SyncEmailCommandParameter SyncEmailCommandParameter;

        public IEmailInfo EmailInfo;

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
