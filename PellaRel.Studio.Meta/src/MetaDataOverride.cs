/*
 * Stores per-user overrides of metadata properties in a mapped .NET configuration file, which is
 * opened lazily and held in static fields. A general section named by ConfigFile_Section holds
 * application-wide values. One of these, LastActiveConnection, selects the per-connection
 * AppSettings section that the GetValue/SetValue overloads read and write. The data-source and
 * field overloads only build dotted keys and pass the base property value as the old value, so a
 * missing override equal to the base is never added. Reads go through a dictionary cache, and
 * changing the active connection or calling Reload drops cached state so the next access reselects
 * or reopens sections.
 */
using System;
using System.Configuration;
using System.IO;
using System.Collections.Generic;

using PellaRel.Common;

namespace PellaRel.Studio.Meta
{
  public static class MetaDataOverride
  {
    /// <summary>
    /// Name of the general section. Per-connection sections append a dot and the connection name,
    /// e.g. "MetaData.Override.Main_DB".
    /// </summary>
    const string ConfigFile_Section = "MetaData.Override";

    /// <summary>
    /// Folder and file name of the config file. When empty on the first ConfigFile access, they
    /// fall back to the user data path and DefaultConfigFileName. Set them before that access,
    /// because later changes have no effect until Reload.
    /// </summary>
    public static string ConfigFilePath;
    public static string ConfigFileName;
    public const string DefaultConfigFileName = "User.config";

    /// <summary>
    /// Created lazily by GetValueFromGeneralSection; SetValueToGeneralSection uses it without
    /// loading it.
    /// </summary>
    public static AppSettingsSection GeneralConfigSection { get; private set; }
    /// <summary>
    /// Maps keys of the current connection section to their values, including defaults returned for
    /// missing keys. It stays null until the first GetValue.
    /// </summary>
    static Dictionary<string, string> Cache;

    private static Configuration configFile;
    /// <summary>
    /// Opens the file on first access and keeps it until Reload clears configFile.
    /// </summary>
    public static Configuration ConfigFile
    {
      get
      {
        if (Utils.IsNull(configFile))
        {
          System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
          if (Utils.IsEmpty(ConfigFilePath))
          {
            ConfigFilePath = Utils.GetUserDataPath();
          }
          if (Utils.IsEmpty(ConfigFileName))
          {
            ConfigFileName = DefaultConfigFileName;
          }
          if (!Utils.IsEmpty(ConfigFilePath))
          {
            // When the folder is missing but the same path with a fixed suffix removed exists, the
            // new folder is created. The config file is then copied over from the matching old
            // path, unless a file is already at the new path.
            if (!Directory.Exists(ConfigFilePath) && Directory.Exists(ConfigFilePath.Replace(" Pty Ltd", "")))
            {
              Directory.CreateDirectory(ConfigFilePath);
              string newFilePath = Path.Combine(ConfigFilePath, ConfigFileName);
              string oldFilePath = newFilePath.Replace(" Pty Ltd", "");
              if (!File.Exists(newFilePath) && File.Exists(oldFilePath))
              {
                File.Copy(oldFilePath, newFilePath);
              }
            }
          }
          map.ExeConfigFilename = Path.Combine(ConfigFilePath, ConfigFileName);
          try
          {
            configFile = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
          }
          catch (Exception E)
          {
            // A file that cannot be opened is renamed with the current date and a .broken
            // extension, then reopened to get a fresh configuration. The exception is still thrown
            // to report the move, but configFile is already set if the reopen worked, so the next
            // access returns the new configuration.
            string brokenPath = Path.ChangeExtension(map.ExeConfigFilename, DateTime.Now.ToString("yyyy-MM-dd") + ".broken");
            try
            {
              if (File.Exists(map.ExeConfigFilename))
                File.Move(map.ExeConfigFilename, brokenPath);
              configFile = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            }
            catch {}
            throw new Exception(String.Format("The file \"{0}\" is broken.{1}It was saved as \"{2}\".{1}A new config file was created.", map.ExeConfigFilename, Environment.NewLine, brokenPath), E);
          }
        }
        return configFile;
      }
    }

    /// <summary>
    /// Returns the section for the connection named by LastActiveConnection, creating it when
    /// absent. The lookup runs on every access. With no active connection it returns whatever
    /// configSection holds; if that is null, GetValue returns defaults and SetValue does nothing.
    /// </summary>
    public static AppSettingsSection ConfigSection
    {
      get
      {

        string s = GetValueFromGeneralSection("LastActiveConnection", "");
        if (!Utils.IsEmpty(s))
        {
          try
          {
            // Spaces in the connection name become underscores in the section name. A section of
            // another type under that name is removed so an AppSettingsSection can be added in its
            // place.
            if ((ConfigFile.GetSection(ConfigFile_Section + "." + s.Replace(" ", "_")) as AppSettingsSection) != null)
            {
              configSection = ConfigFile.GetSection(ConfigFile_Section + "." + s.Replace(" ", "_")) as AppSettingsSection;
            }
            else
            {
              ConfigFile.Sections.Remove(ConfigFile_Section + "." + s.Replace(" ", "_"));
            }
          }
          catch (Exception E)
          {
            Log.LogException(E, Log.LogLevel.Exceptions, "");
            ConfigFile.Sections.Remove(ConfigFile_Section + "." + s.Replace(" ", "_"));
          }
          // A new section is created only when none is cached. It is added to the file's sections
          // and written by the next Save.
          if (Utils.IsNull(configSection))
          {
            configSection = new AppSettingsSection();
            ConfigFile.Sections.Add(ConfigFile_Section + "." + s.Replace(" ", "_"), configSection);
          }
        }
        return configSection;
      }
    }

    /// <summary>
    /// Loads the general section once, replacing an entry that could not be read as an
    /// AppSettingsSection (a DefaultSection) with a new empty one. Returns an empty string, not
    /// ADefault, when no section is available, and ADefault when the key is missing.
    /// </summary>
    public static string GetValueFromGeneralSection(string AKey, string ADefault)
    {
      if (ConfigFile != null)
        if (GeneralConfigSection == null)
        {
          try
          {
            try
            {              
              if (Utils.IsNull(GeneralConfigSection))
              {
                GeneralConfigSection = ConfigFile.GetSection(ConfigFile_Section) as AppSettingsSection;
              }
              if (Utils.IsNull(GeneralConfigSection) && !Utils.IsNull(ConfigFile.GetSection(ConfigFile_Section) as DefaultSection))
              {
                ConfigFile.Sections.Remove(ConfigFile_Section);
              }
            }
            catch (Exception E)
            {
              Log.LogException(E, Log.LogLevel.Exceptions, "");
              ConfigFile.Sections.Remove(ConfigFile_Section);
            }
            if (Utils.IsNull(GeneralConfigSection))
            {
              GeneralConfigSection = new AppSettingsSection();
              ConfigFile.Sections.Add(ConfigFile_Section, GeneralConfigSection);              
            }
          }
          catch (Exception E)
          {
            throw new Exception(String.Format("It could not create general section in the user config file. The following exception occurs:{0}{1}", Environment.NewLine, E.Message), E);
          }
        }

      KeyValueConfigurationElement e = null;
      string v = null;

      if (GeneralConfigSection == null)
        return "";
      e = GeneralConfigSection.Settings[AKey];      
      if (e != null)
        v = e.Value;

      if (v != null)
        return v;
      else
        return ADefault;
    }

    /// <summary>
    /// Expects GeneralConfigSection to be loaded already. A missing key is added only when the new
    /// value differs from AOldValue, and an unchanged value returns without saving. Save errors are
    /// logged, not thrown.
    /// </summary>
    public static void SetValueToGeneralSection(string AKey, string AOldValue, string ANewValue)
    {
      KeyValueConfigurationElement e = GeneralConfigSection.Settings[AKey];
      if (Utils.IsNull(e))
      {
        if (ANewValue == AOldValue)
          return;
        e = new KeyValueConfigurationElement(AKey, null);
        GeneralConfigSection.Settings.Add(e);
      }
      if (ANewValue == e.Value)
        return;
      
      // Switching the active connection drops the cached connection section and values, so
      // ConfigSection reselects on its next access.
      if (AKey == "LastActiveConnection")
      {
        DiscardCurrentCustomConfigSection();
      }
      e.Value = ANewValue;
      try
      {
        ConfigFile.Save(ConfigurationSaveMode.Modified);
      }
      catch (Exception E)
      {
        Log.LogException(E);
      }
    }

    /// <summary>
    /// Forces the next access to reopen the file and reselect both sections. Changes held only in
    /// the old Configuration object are lost.
    /// </summary>
    public static void Reload()
    {
      configFile = null;
      configSection = null;
      GeneralConfigSection = null;
      Cache = null;
    }

    #region AppSettings

    /// <summary>
    /// A miss caches ADefault under the key. Later calls for that key then return that first
    /// default even if they pass another one, until SetValue, a connection change or Reload
    /// replaces the entry.
    /// </summary>
    public static string GetValue(string AKey, string ADefault)
    {
      if (ConfigSection == null)
        return ADefault;

      if (Cache == null)
        Cache = new Dictionary<string, string>();
      
      KeyValueConfigurationElement e = null;
      string v = null;

      Cache.TryGetValue(AKey, out v);
      // A cached null counts as a hit only when the key is present, so the section is read at most
      // once per key.
      if (v == null && !Cache.ContainsKey(AKey))
      {
        e = ConfigSection.Settings[AKey];
        if (e != null)
        {
          v = e.Value;
          if (!Cache.ContainsKey(AKey))
            Cache.Add(AKey, v);
        }
      }

      if (v != null)
        return v;

      if (!Cache.ContainsKey(AKey))
        Cache.Add(AKey, ADefault);
      return ADefault;
    }

    /// <summary>
    /// Follows the same store rules as SetValueToGeneralSection, but on the connection section. The
    /// cache is updated only for keys already cached; other keys are read from the section on their
    /// next GetValue.
    /// </summary>
    public static void SetValue(string AKey, string AOldValue, string ANewValue)
    {
      if (ConfigSection == null)
        return;

      KeyValueConfigurationElement e = ConfigSection.Settings[AKey];
      if (Utils.IsNull(e))
      {
        if (ANewValue == AOldValue)
          return;
        e = new KeyValueConfigurationElement(AKey, null);
        ConfigSection.Settings.Add(e);
      }
      if (ANewValue == e.Value)
        return;

      e.Value = ANewValue;
      if (Cache != null && Cache.ContainsKey(AKey))
      {
        Cache.Remove(AKey);
        Cache.Add(AKey, ANewValue);
      }
      
      try
      {
        ConfigFile.Save(ConfigurationSaveMode.Modified);
      }
      catch(Exception E)
      {
        Log.LogException(E);
      }
    }

    /// <summary>
    /// The key is OriginalName plus the property, e.g. "Orders.Caption". The base value in
    /// OriginalProperties serves as the old value.
    /// </summary>
    public static string GetValue(MetaDataSource ASource, string AProperty, string ADefault)
    {
      return GetValue(ASource.OriginalName + "." + AProperty, ADefault);
    }

    public static void SetValue(MetaDataSource ASource, string AProperty, string AValue)
    {
      SetValue(ASource.OriginalName + "." + AProperty, ASource.OriginalProperties[AProperty], AValue);
    }

    /// <summary>
    /// Utils.NVL chooses between the context's DataSourceNameOverride and OriginalName for the key
    /// prefix, so one source can keep separate overrides per context.
    /// </summary>
    public static string GetValue(MetaDataSource ASource, PresentationContext AContext, string AProperty, string ADefault)
    {
      return GetValue(Utils.NVL(AContext.DataSourceNameOverride, ASource.OriginalName) + "." + AProperty, ADefault);
    }

    /// <summary>
    /// Unlike the matching getter, this overload reads AContext without a null check, so AContext
    /// must not be null.
    /// </summary>
    public static void SetValue(MetaDataSource ASource, PresentationContext AContext, string AProperty, string AValue)
    {
      SetValue(Utils.NVL(AContext.DataSourceNameOverride, ASource.OriginalName) + "." + AProperty, ASource.OriginalProperties[AProperty], AValue);
    }

    /// <summary>
    /// Field keys add the alias, e.g. "Orders.Qty.Caption", and the old value comes from
    /// AField.GetProperty.
    /// </summary>
    public static string GetValue(MetaField AField, string AProperty, string ADefault)
    {
      return GetValue(AField.Table.DataSource.OriginalName + "." + AField.Alias + "." + AProperty, ADefault);
    }

    public static void SetValue(MetaField AField, string AProperty, string AValue)
    {
      SetValue(AField.Table.DataSource.OriginalName + "." + AField.Alias + "." + AProperty, AField.GetProperty(AProperty), AValue);
    }

    /// <summary>
    /// A null AContext falls back to the source's OriginalName.
    /// </summary>
    public static string GetValue(MetaField AField, PresentationContext AContext, string AProperty, string ADefault)
    {
      string s = Utils.NVL(AContext == null ? null : AContext.DataSourceNameOverride, AField.Table.DataSource.OriginalName);
      return GetValue(s + "." + AField.Alias + "." + AProperty, ADefault);
    }

    public static void SetValue(MetaField AField, PresentationContext AContext, string AProperty, string AValue)
    {
      string s = Utils.NVL(AContext.DataSourceNameOverride, AField.Table.DataSource.OriginalName);
      SetValue(s + "." + AField.Alias + "." + AProperty, AField.GetProperty(AProperty), AValue);
    }

    /// <summary>
    /// AKey takes the place of the field alias in the key, while the prefix still comes from
    /// AField's data source. The matching setter requires a non-null AContext.
    /// </summary>
    public static string GetValue(MetaField AField, string AKey, PresentationContext AContext, string AProperty, string ADefault)
    {
      string s = Utils.NVL(AContext == null ? null : AContext.DataSourceNameOverride, AField.Table.DataSource.OriginalName);
      return GetValue(s + "." + AKey + "." + AProperty, ADefault);
    }

    public static void SetValue(MetaField AField, string AKey, PresentationContext AContext, string AProperty, string AValue)
    {
      string s = Utils.NVL(AContext.DataSourceNameOverride, AField.Table.DataSource.OriginalName);
      SetValue(s + "." + AKey + "." + AProperty, AField.GetProperty(AProperty), AValue);
    }
    #endregion

    /// <summary>
    /// Called when LastActiveConnection changes. It keeps the Configuration object and the general
    /// section.
    /// </summary>
    private static void DiscardCurrentCustomConfigSection()
    {
      if (Cache != null)
        Cache.Clear();
      configSection = null;
    }
	  public static string BrowserOptionDefaultRowsToRead = "250";
	  private static AppSettingsSection configSection;
  }
}
