/*
 * Groups sync issues that share a caption, so the progress window can list them under one heading.
 */
namespace PellaRel.AddIn.Outlook.ViewModels.Sync
{
    using System.Collections.ObjectModel;

    public class IssueGroup
    {
        public string Caption { get; set; }

        private ObservableCollection<CrmSearchViewModel> issues = new ObservableCollection<CrmSearchViewModel>();

        /// <summary>
        /// The collection is created once and only its contents change, so bindings to it stay
        /// valid.
        /// </summary>
        public ObservableCollection<CrmSearchViewModel> Issues
        {
            get { return issues; }
        }
    }
}
