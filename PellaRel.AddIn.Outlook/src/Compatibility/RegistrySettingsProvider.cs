/*
 * Loads settings from the registry once and hands out a single ProxySettings instance. It writes
 * changes back to the registry and raises SettingsChanged, all under one static lock.
 */
using System;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;

namespace PellaRel.AddIn.Outlook.Compatibility
{
  class RegistrySettingsProvider : ISettingsProvider
  {
    private static readonly object settingsLocker = new object();

    private Settings settings;

    public event Action SettingsChanged;

    public RegistrySettingsProvider()
    {
    }

    public Settings GetSettings()
    {
      if (settings == null)
      {
        lock (settingsLocker)
        {
          if (settings == null)
          {
            CRMOutlookAddIn.Settings.LoadDataFromRegistry();
            settings = new ProxySettings();
          }
        }
      }

      return settings;
    }

    public void SaveSettings(Settings settings)
    {
      lock (settingsLocker)
      {
        // GetSettings must have run first, since only it assigns this.settings. Listeners are
        // called while the lock is held.
        this.settings.Update(settings);
        CRMOutlookAddIn.Settings.SaveDataToRegistry();
        if (SettingsChanged != null)
        {
          SettingsChanged();
        }
      }
    }
  }
}
