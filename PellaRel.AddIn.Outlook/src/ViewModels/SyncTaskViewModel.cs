/*
 * Wraps one sync task for the progress window and groups the task's issues by title as they come
 * in. Each added issue is turned into a search view model built from the model factory for the
 * issue entity's database, and is placed under the group with the matching caption, which is
 * created when missing.
 */
namespace PellaRel.AddIn.Outlook.ViewModels
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using AddIn.Outlook.Sync;
    using Addin.Outlook.Common;
    using Addin.Outlook.Common.Sync;
    using Addin.Outlook.Storage.Crm.Abstract;
    using Addin.Outlook.Context;
    using Addin.Outlook.Storage.Abstract;
    using WPF.Common;
    using AddIn.Outlook.ViewModels.Sync;
    using System;

    public class SyncTaskViewModel : BaseViewModel
    {
        private readonly ISyncTask syncTask;

        public ISyncTask SyncTask
        {
            get { return syncTask; }
        }

        private ObservableCollection<IssueGroup> issueGroups = new ObservableCollection<IssueGroup>();

        public ObservableCollection<IssueGroup> IssueGroups
        {
            get { return issueGroups; }
        }

        public SyncTaskViewModel(ISyncTask syncTask, IModelFactory modelFactory)
            : base(modelFactory)
        {
            this.syncTask = syncTask;

            // Issues added before this subscription are not turned into groups.
            this.syncTask.Issues.CollectionChanged += Issues_CollectionChanged;
        }

        private void Issues_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                GUIContext.ScheduleAction(() =>
                {
                    // Only Add changes are handled, and only the first new item of each change is
                    // read.
                    if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    {
                        var syncIssue = e.NewItems[0] as SyncIssue;

                        // Groups are matched by exact caption, so issues whose titles differ in
                        // any way land in separate groups.
                        var issueGroup = IssueGroups.FirstOrDefault(g => g.Caption == syncIssue.Title);

                        if (issueGroup == null)
                        {
                            issueGroup = new IssueGroup
                            {
                                Caption = syncIssue.Title
                            };
                            IssueGroups.Add(issueGroup);
                        }

                        var m = this.modelFactory.GetSearchModel(syncIssue.Entity.DatabaseGuid, syncIssue.Entity);

                        var searchViewModel = new CrmSearchViewModel(m)
                        {
                            Title = syncIssue.Title
                        };
                        issueGroup.Issues.Add(searchViewModel);
                    }
                });
            }
            catch(Exception e1)
            {
                // Exceptions caught here go to ExceptionHelper.ProcessAggregationException and are
                // not rethrown.
                Addin.Outlook.Common.Utils.ExceptionHelper.ProcessAggregationException(e1);
            }
        }
    }
}
