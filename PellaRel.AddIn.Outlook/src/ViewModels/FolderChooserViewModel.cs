/*
 * Builds check-box trees of Outlook folder paths for calendar, contact and email folders and
 * reports which ones are checked. LoadFolders turns each non-null path array into one tree by
 * splitting backslash paths and merging shared prefixes. SelectedFolders walks the trees back into
 * full paths and leaves out top-level items. Passing email folders sets hasEmailFolders, which
 * also lets checked parent folders be reported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using PellaRel.AddIn.Outlook.ViewModels.Options;

namespace PellaRel.AddIn.Outlook.ViewModels {
  public class FolderChooserViewModel : BaseWindowViewModel {
    private bool hasEmailFolders = false;

    public override string WindowCaption {
      get { return "Folder Chooser"; }
    }

    private List<FolderChooserItem> folders = new List<FolderChooserItem>();

    public List<FolderChooserItem> Folders {
      get { return folders; }
    }

    public List<string> SelectedFolders {
      get { return GetSelectedFolders(null); }
    }

    public FolderChooserViewModel(
      List<string> selectedFolders, string[] calendarFolders, string[] contactFolders, string[] emailFolders)
      : base() {

      if (calendarFolders != null) {
        folders.Add(LoadFolders(selectedFolders, calendarFolders, FolderChooserItemType.Calendar));
      }

      if (contactFolders != null) {
        folders.Add(LoadFolders(selectedFolders, contactFolders, FolderChooserItemType.Contact));
      }

      if (emailFolders != null) {
        this.hasEmailFolders = true;
        folders.Add(LoadFolders(selectedFolders, emailFolders, FolderChooserItemType.Email));
      }

      // LoadFolders returns null for an empty path array, and those entries are dropped here.
      folders.RemoveAll(f => f == null);
    }

    protected override bool Ok(Window window) {
      window.DialogResult = true;
      return base.Ok(window);
    }

    private FolderChooserItem LoadFolders(
      List<string> selectedFolders, string[] folders, FolderChooserItemType folderType) {
      // Matches runs of non-backslash characters, so "\\Mailbox\Inbox\Sub" yields Mailbox, Inbox
      // and Sub, and doubled backslashes leave no empty segments.
      Regex rgx = new Regex(@"[^\\]+");
      List<FolderChooserItem> mainTree = new List<FolderChooserItem>();

      foreach (string folder in folders) {
        FolderChooserItem branch = null;
        IEnumerable<string> enumerable = rgx.Matches(folder).Cast<Match>().Select(m => m.Value);

        using (IEnumerator<string> enumerator = enumerable.GetEnumerator()) {
          while (enumerator.MoveNext()) {
            string folderName = enumerator.Current;

            // Looks up each segment by exact Text match at the current level, so paths that share
            // a prefix reuse the same items.
            FolderChooserItem current = (branch == null ? mainTree : branch.Folders).FirstOrDefault(
              i => i.Text == folderName);

            if (current == null) {
              if (branch == null) {
                current = new FolderChooserItem(folderName, folderType);
                mainTree.Add(current);
              } else {
                current = new FolderChooserItem(folderName, folderType, branch);
              }
            }

            branch = current;
          }
        }

        // Only the last item of each path takes its check state, from an exact match of the full
        // path string in selectedFolders.
        branch.IsChecked = selectedFolders.Contains(folder);
      }

      // Only the first top-level item is returned, so paths whose first segment differs from the
      // first path's are built but not kept.
      return mainTree.FirstOrDefault();
    }

    /// <summary>
    /// level is 1 for top-level items, which are never reported. Indeterminate (null) items are
    /// skipped. Example: with Mailbox &gt; Inbox &gt; Sub all checked, email mode reports Inbox and
    /// Sub, while other modes report only Sub. Parents are always searched for checked children.
    /// </summary>
    private List<string> GetSelectedFolders(FolderChooserItem rootItem, int level = 0) {
      List<string> result = new List<string>();
      List<FolderChooserItem> items = rootItem == null ? Folders : rootItem.Folders;
      level++;

      foreach (var item in items) {
        if (item.Folders.Count > 0) {
          if (this.hasEmailFolders) {
            if (item.IsChecked.HasValue) {
              //noone "root" item could be added to results because only "child" items are really synced
              if (item.IsChecked.Value && level > 1) {
                result.Add(item.FullPath);
              }
            }
          }

          result.AddRange(GetSelectedFolders(item, level));
        } else {
          if (item.IsChecked.HasValue) {
            //noone "root" item could be added to results because only "child" items are really synced
            if (item.IsChecked.Value && level > 1) {
              result.Add(item.FullPath);
            }
          }
        }
      }

      return result;
    }
  }
}
