using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using PellaRel.Addin.Outlook.Common.Utils;
using PellaRel.Addin.Outlook.Context;
using PellaRel.Addin.Outlook.Context.Model;

namespace PellaRel.AddIn.Outlook.ViewModels
{
  /// <summary>
  /// The Outlook contact folders that the contacts of a database can be synced with (the options'
  /// contact folder list in multi-database mode).
  /// </summary>
  internal class ContactsProvider
  {
    public Guid DatabaseGuid { get; private set; }

    public ContactsProvider(Guid databaseGuid)
    {
      DatabaseGuid = databaseGuid;
    }

    /// <summary>
    /// Every contact folder of the profile, with its full path.
    /// </summary>
    public IList<OutlookFolder> GetAllFoldersFullNames()
    {
      var explorer = AddinContext.App.ActiveExplorer();
      try
      {
        return OutlookFolderHelper.GetFolderList(AddinContext.App, explorer, OlNavigationModuleType.olModuleContacts);
      }
      finally
      {
        Marshalling.ReleaseOutlookObject(explorer);
      }
    }
  }
}
