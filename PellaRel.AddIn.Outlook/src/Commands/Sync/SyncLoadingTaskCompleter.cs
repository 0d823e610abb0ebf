using System;
using PellaRel.Addin.Outlook.Common.Sync;

namespace PellaRel.AddIn.Outlook.Commands.Sync
{
	/// <summary>
	/// This class synchronizes all children tasks completion related to one parent task.
	/// Related to the 'load from CRM' functionality.
	/// </summary>
	class SyncLoadingTaskCompleter
	{
		public ISyncTask SyncTask { get; private set; }
		public int ChildrenCount { get; private set; }
		public Object childrenLocker = new Object();

		public SyncLoadingTaskCompleter(ISyncTask syncTask, int childrenCount)
		{
			SyncTask = syncTask;
			ChildrenCount = childrenCount;
		}

		/// <summary>
		/// Each child decrements the count. Completed fires once, when the count reaches zero or
		/// below. SyncTask is then cleared, so later calls do nothing.
		/// </summary>
		public void ChildTaskCompleted(ISyncTask syncTask)
		{
			lock (childrenLocker)
			{
				ChildrenCount--;

				if (ChildrenCount <= 0 && SyncTask != null && SyncTask.Completed != null)
				{
					SyncTask.Completed(SyncTask);
					SyncTask = null;
				}
			}
		}
	}
}
