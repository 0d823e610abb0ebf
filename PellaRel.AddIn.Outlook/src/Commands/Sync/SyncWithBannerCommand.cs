using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.AddIn.Outlook.Commands.Sync.Parameters;

namespace PellaRel.AddIn.Outlook.Commands.Sync
{
    /// <summary>
    /// Reports a batch e-mail whose sync banner is on: which e-mail of the batch has been synced.
    /// </summary>
    internal class SyncWithBannerCommand : BaseCommand
    {
        public SyncWithBannerCommand(AddinModuleController controller)
            : base(controller)
        {
        }

        public override void Execute(object parameter)
        {
            base.Execute(parameter);
            var bannerParameter = (SyncBannerCommandParameter)parameter;

            log.InfoFormat("E-mail {0} of {1} is synced (cache id {2}).",
                bannerParameter.TotalProcessedEmailsCount, bannerParameter.TotalMailItemsCount, bannerParameter.CacheIdFromOutlook);
        }
    }
}
