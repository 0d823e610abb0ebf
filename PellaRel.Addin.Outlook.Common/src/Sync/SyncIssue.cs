/*
 * Pairs a sync problem's title with the entity it concerns; the title is assigned after
 * construction.
 */
using PellaRel.Addin.Outlook.Common.Entities;

namespace PellaRel.Addin.Outlook.Common.Sync
{
    public class SyncIssue
    {
        public string Title { get; set; }
        public Entity Entity { get; set; }

        public SyncIssue(Entity entity)
        {
            this.Entity = entity;
        }
    }
}
