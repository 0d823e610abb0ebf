using PellaRel.Addin.Outlook.Context;

namespace PellaRel.Addin.Outlook.Storage.Outlook.Query
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    /// <summary>
    /// The other half of the wrapper: results of AdvancedSearch arrive only through the
    /// application's Complete and Stopped events, so the wrapper listens to them while it lives.
    /// </summary>
    partial class AdvancedSearchWrapper
    {
        /// <summary>
        /// Kept so Dispose unsubscribes from the application it subscribed to, even if the
        /// context has been registered again since.
        /// </summary>
        private Outlook.Application application;

        public AdvancedSearchWrapper()
        {
            application = AddinContext.App;
            application.AdvancedSearchComplete += App_AdvancedSearchComplete;
            application.AdvancedSearchStopped += App_AdvancedSearchStopped;
        }

        public void Dispose()
        {
            if (application == null) return;
            application.AdvancedSearchComplete -= App_AdvancedSearchComplete;
            application.AdvancedSearchStopped -= App_AdvancedSearchStopped;
            application = null;
        }
    }
}
