using Newtonsoft.Json;

namespace PellaRel.AddIn.Outlook.Commands.Sync.Parameters
{
    /// <summary>
    /// Parameter of SyncWithBannerCommand: one synced batch e-mail and the progress of its batch.
    /// </summary>
    internal class SyncBannerCommandParameter
    {
        public string EmailJson;

        public int CacheIdFromOutlook;

        public int TotalProcessedEmailsCount;

        public int TotalMailItemsCount;

        /// <summary>
        /// Takes the values of the same name from a JSON copy of another parameter.
        /// </summary>
        public static SyncBannerCommandParameter FromJson(string json)
        {
            return JsonConvert.DeserializeObject<SyncBannerCommandParameter>(json);
        }
    }
}
