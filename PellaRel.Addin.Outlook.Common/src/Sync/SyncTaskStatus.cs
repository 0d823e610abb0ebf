/*
 * Status values a sync task reports through its Status property.
 */
namespace PellaRel.Addin.Outlook.Common.Sync
{
    public enum SyncTaskStatus
    {
        Waiting,
        Running,
        Complited,
        CompletedWithIssues,
        Failed,
        Cancelled
    }
}
