/*
 * Contract to start and cancel an upload/download run.
 */
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.AddIn.Outlook.Analytics
{
    public interface ICrmAnalytics
    {
        void StartUploadDownload();
        void CancelUploadDownload();
    }
}
