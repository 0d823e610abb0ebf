namespace PellaRel.WPF.Common
{
    public static class GlobalConstants
    {
        /// <summary>
        /// Product title shown in window captions; the same name as the add-in's pane.
        /// </summary>
        public const string TitleApplication = "PellaRel Inbox Insights";
    }
}
