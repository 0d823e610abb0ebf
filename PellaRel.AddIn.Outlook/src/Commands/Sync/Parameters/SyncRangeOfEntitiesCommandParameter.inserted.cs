/*
 * Inputs for syncing a range of entities: an untyped context, a quick-sync-only switch and a
 * saving option defaulting to Keep. All setters are public, so values can change after
 * construction.
 */
using PellaRel.Addin.Outlook.Common.Entities.Enums;


namespace PellaRel.AddIn.Outlook.Commands.Sync.Parameters
{
    internal class SyncRangeOfEntitiesCommandParameter
    {
        public object Context { get; set; }

        public bool OnlyQuickSync { get; set; }

        public SavingOption SavingOption { get; set; }

        public SyncRangeOfEntitiesCommandParameter(object context, bool onlyQuickSync, SavingOption savingOption = SavingOption.Keep)
        {
            Context = context;
            OnlyQuickSync = onlyQuickSync;
            SavingOption = savingOption;
        }
    }
}
