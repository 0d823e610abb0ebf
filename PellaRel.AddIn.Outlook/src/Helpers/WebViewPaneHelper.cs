/*
 * Shows and hides an add-in form inside an Outlook folder's web view by keeping a forms collection
 * item's FolderName in step with the active explorer's folder. Show stores the current folder's
 * full path. Hide clears that path along with the folder's WebViewURL and WebViewOn. Both make the
 * explorer switch to another folder and back so Outlook reloads the view. While that switch runs,
 * a volatile flag makes the folder-change handler ignore the switches it causes. COM objects
 * fetched from Outlook are released in finally blocks once used.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using AddinExpress.OL;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Common.Utils;
using log4net;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace PellaRel.AddIn.Outlook.Helpers
{
  internal static class WebViewPaneHelper
  {
    private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    private static bool isVisible = false;

    public static event EventHandler VisibleChanged;

    public static bool IsVisible
    {
      get { return isVisible; }
      // Raises VisibleChanged with a null sender and null arguments on every assignment, even when
      // the value is unchanged.
      set
      {
        isVisible = value;
        if (VisibleChanged != null)
        {
          VisibleChanged(null, null);
        }
      }
    }

    public static void Show(ADXOlFormsCollectionItem adxOlFormsCollectionItem)
    {
      // FolderName is set before the refresh, so the folder that the refresh reloads is the one
      // now named in the item.
      adxOlFormsCollectionItem.FolderName = GetFullNameOfCurrentFolder();
      RefreshCurrentFolder();
      IsVisible = true;
    }

    public static void Hide(ADXOlFormsCollectionItem adxOlFormsCollectionItem)
    {
      // This method owns the returned folder and releases it below. With no active explorer, only
      // IsVisible changes.
      MAPIFolder comFolderObj = GetCurrentFolder();

      if (comFolderObj != null)
      {
        try
        {
          adxOlFormsCollectionItem.FolderName = string.Empty;
          ClearFolderWebViewProperties(comFolderObj);
          RefreshCurrentFolder();
        }
        finally
        {
          ReleaseOutlookObject(comFolderObj);
        }
      }

      IsVisible = false;
    }

    /// <summary>
    /// True only while RefreshCurrentFolder switches folders, so the folder-change handler can skip
    /// the switches that the refresh itself triggers.
    /// </summary>
    private static volatile bool isRefereshCurrentFolderExecuting = false;
    public static void ClearFolderWebViewPropertiesOnFolderChanged(ADXOlFormsCollectionItem adxOlFormsCollectionItem,
                                                                   object newFolder)
    {
      if (!IsRefereshCurrentFolderExecuting)
      {
        Action<object> folderChanger = delegate(object folder)
                                         {
                                           string fullFolderName = GetFullFolderName(folder);
                                           // Case-sensitive match: any folder whose path contains
                                           // RSS is left untouched.
                                           if (fullFolderName.Contains("RSS"))
                                           {
                                             return;
                                           }
                                           // Clears only a folder showing the ADX web view whose
                                           // path starts with the stored FolderName, ignoring
                                           // case. For example, a stored "Mailbox\Inbox" matches
                                           // "mailbox\Inbox\Sub" at index 0.
                                           if (IsADXWebViewUrl(folder) &&
                                               CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                                                 fullFolderName, adxOlFormsCollectionItem.FolderName,
                                                 CompareOptions.IgnoreCase) == 0)
                                           {
                                             adxOlFormsCollectionItem.FolderName = string.Empty;
                                             ClearFolderWebViewProperties(folder as MAPIFolder);
                                           }
                                         };

        if (newFolder != null)
        {
          try
          {
            // Errors from the COM calls are logged here and never reach the caller.
            folderChanger(newFolder);
          }
          catch (Exception ex)
          {
            log.Error(ex);
          }
        }
      }
    }

    /// <summary>
    /// Always reports the plain View class.
    /// </summary>
    public static OutlookExplorerViewClass GetViewClass()
    {
      return OutlookExplorerViewClass.View;
    }

    public static bool IsRefereshCurrentFolderExecuting
    {
      get { return isRefereshCurrentFolderExecuting; }
    }

    #region Private Methods

    private static bool IsADXWebViewUrl(object mapiFolder)
    {
      try
      {
        var folder = mapiFolder as MAPIFolder;
        // Requires the page name to appear after the first character of the URL, ignoring case.
        // Any COM failure counts as false.
        if (folder != null && folder.WebViewURL != null && folder.WebViewURL.Length > 0)
          return CultureInfo.InvariantCulture.CompareInfo.IndexOf(folder.WebViewURL, "ADXOlFormGeneral.html",
                                                                  CompareOptions.IgnoreCase) > 0;
        return false;
      }
      catch
      {
        return false;
      }
    }

    private static string GetFullFolderName(object comFolderObj)
    {
      if (comFolderObj == null)
      {
        return string.Empty;
      }

      string fullName = string.Empty;

      // For versions 11 and 12, the path comes from the late-bound FolderPath property.
      if (AddinContext.OutlookVersion == 12 || AddinContext.OutlookVersion == 11)
      {
        try
        {
          fullName = Convert.ToString(comFolderObj.GetType().InvokeMember("FolderPath", System.Reflection.BindingFlags.GetProperty, null, comFolderObj, null));
        }
        catch (Exception ex)
        {
          log.Error(ex);
        }
      }
      else
      {
        try
        {
          object folder = null;

          object comFolder = null;

          var myIntPtr = new IntPtr(0);
          var IID_IMAPIFolder = new Guid("00063006-0000-0000-C000-000000000046");
          var f1 = Marshal.GetIUnknownForObject(comFolderObj);
          if (f1 == IntPtr.Zero)
          {
            return string.Empty;
          }

          try
          {
            comFolder = Marshal.GetObjectForIUnknown(f1);

            folder = comFolder;

            // f1 is released right after QueryInterface, because only comFolder is used from here
            // on.
            Marshal.QueryInterface(f1, ref IID_IMAPIFolder, out myIntPtr);
            Marshal.Release(f1);

            // Walks up the Parent chain while each object answers the IMAPIFolder query,
            // prepending a backslash and its Name. For Inbox under a store named Mailbox, this
            // gives "\Inbox", then "\Mailbox\Inbox", and stops at the first parent that fails the
            // query.
            while (myIntPtr != IntPtr.Zero)
            {
              Marshal.Release(myIntPtr);
              myIntPtr = new IntPtr(0);

              string folderName = Convert.ToString(comFolder.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, comFolder, null));

              fullName = "\\" + folderName + fullName;

              try
              {
                folder = comFolder.GetType().InvokeMember("Parent", System.Reflection.BindingFlags.GetProperty, null, comFolder, null);
              }
              catch
              {
                // A failed Parent read ends the walk.
                folder = null;
              }
              finally
              {
                ReleaseOutlookObject(comFolder);
                comFolder = null;
              }

              if (folder != null)
              {
                f1 = Marshal.GetIUnknownForObject(folder);
                Marshal.QueryInterface(f1, ref IID_IMAPIFolder, out myIntPtr);
                Marshal.Release(f1);

                comFolder = folder;
              }
            }
          }
          finally
          {
            if (comFolder != null)
            {
              ReleaseOutlookObject(comFolder);
            }
          }
        }
        catch (Exception ex)
        {
          log.Error(ex);
        }
      }

      // Drops every leading backslash, so "\\Mailbox\Inbox" becomes "Mailbox\Inbox".
      while (fullName != string.Empty && fullName[0] == '\\')
      {
        fullName = fullName.Remove(0, 1);
      }

      return fullName;
    }

    private static void ReleaseOutlookObject(object outlookObject)
    {
      Marshalling.ReleaseOutlookObject(outlookObject);
    }

    private static void ClearFolderWebViewProperties(MAPIFolder mapiFolder)
    {
      MAPIFolder folder = mapiFolder;
      // Tolerates null. Clearing the URL and switching WebViewOn off removes the web view from
      // that folder.
      if (folder != null)
      {
        folder.WebViewURL = string.Empty;
        folder.WebViewOn = false;
      }
    }

    /// <summary>
    /// The caller owns the returned folder and must release it; the explorer is released here.
    /// </summary>
    private static MAPIFolder GetCurrentFolder()
    {
      Explorer explorer = AddinContext.App.ActiveExplorer();
      if (explorer != null)
      {
        try
        {
          return explorer.CurrentFolder;
        }
        finally
        {
          ReleaseOutlookObject(explorer);
        }
      }

      return null;
    }

    /// <summary>
    /// Forces Outlook to reload the current folder's view by switching to the Outbox, or to the
    /// Inbox when already on the Outbox, and then back, pumping messages in between.
    /// </summary>
    private static void RefreshCurrentFolder()
    {
      isRefereshCurrentFolderExecuting = true;

      try
      {
        Explorer explorer = AddinContext.App.ActiveExplorer();
        MAPIFolder folder = explorer.CurrentFolder;
        NameSpace mapi = AddinContext.App.GetNamespace("MAPI");

        MAPIFolder outboxFolder = mapi.GetDefaultFolder(OlDefaultFolders.olFolderOutbox);
        MAPIFolder inboxFolder = mapi.GetDefaultFolder(OlDefaultFolders.olFolderInbox);

        try
        {
          // Folders are compared by their full path strings rather than by COM reference.
          if (GetFullFolderName(folder) != GetFullFolderName(outboxFolder))
          {
            SetExplorerFolder(explorer, outboxFolder);
          }
          else
          {
            SetExplorerFolder(explorer, inboxFolder);
          }

          // Lets Outlook process the first switch before the switch back, so the final selection
          // is a real change.
          AddinContext.DoEvents();

          SetExplorerFolder(explorer, folder);
        }
        finally
        {
          if (mapi != null)
          {
            ReleaseOutlookObject(mapi);
          }

          if (folder != null)
          {
            ReleaseOutlookObject(folder);
          }

          if (outboxFolder != null)
          {
            ReleaseOutlookObject(outboxFolder);
          }

          if (inboxFolder != null)
          {
            ReleaseOutlookObject(inboxFolder);
          }

          if (explorer != null)
          {
            ReleaseOutlookObject(explorer);
          }
        }
      }
      finally
      {
        // Cleared in the outer finally, so the flag resets even when an Outlook call throws, such
        // as when there is no active explorer.
        isRefereshCurrentFolderExecuting = false;
      }
    }

    private static void SetExplorerFolder(object outlookExplorer, object mapiFolder)
    {
      Explorer explorer = outlookExplorer as Explorer;
      MAPIFolder folder = mapiFolder as MAPIFolder;

      // Versions below 11 assign CurrentFolder directly; later ones call SelectFolder by late
      // binding.
      if (AddinContext.OutlookVersion < 11)
      {
        explorer.CurrentFolder = folder;
      }
      else
      {
        explorer.GetType().InvokeMember(
          "SelectFolder",
          System.Reflection.BindingFlags.InvokeMethod,
          null,
          explorer,
          new object[] { folder });
      }
    }

    /// <summary>
    /// Returns empty when there is no active explorer or current folder. Both COM objects are
    /// released after the name is read.
    /// </summary>
    private static string GetFullNameOfCurrentFolder()
    {
      Explorer explorer = AddinContext.App.ActiveExplorer();

      if (explorer != null)
      {
        try
        {
          MAPIFolder folder = explorer.CurrentFolder;
          if (folder != null)
          {
            try
            {
              return GetFullFolderName(folder);
            }
            finally
            {
              ReleaseOutlookObject(folder);
            }
          }
        }
        finally
        {
          ReleaseOutlookObject(explorer);
        }
      }

      return string.Empty;
    }

    #endregion
  }
}
