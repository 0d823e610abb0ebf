using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Common.Sync
{
    /// <summary>
    /// A sync task for one entity.
    /// </summary>
    public interface ISyncEntityTask : ISyncTask
    {
        Entity Entity { get; set; }
    }
}
