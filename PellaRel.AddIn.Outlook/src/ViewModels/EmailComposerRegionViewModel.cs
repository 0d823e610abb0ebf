namespace PellaRel.AddIn.Outlook.ViewModels
{
    /// <summary>
    /// State of the composer region of one mail being written: the "sync before send" box, which
    /// the add-in reads when the mail is sent.
    /// </summary>
    public class EmailComposerRegionViewModel
    {
        public bool ShouldSyncBeforeSend { get; set; }
    }
}
