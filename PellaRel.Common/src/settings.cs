/*
 * Reads a named option from text held in one appSettings entry and reloads that section from the
 * configuration file on every call. The integer and boolean readers go through the string reader.
 */
using System.Configuration;

namespace PellaRel.Common
{
    public static class Settings
    {
        public static string GetString(string section, string key, string defaultValue)
        {
            ConfigurationManager.RefreshSection("appSettings");
            string rootAppSettingsData = ConfigurationManager.AppSettings[section];
            // A missing or empty entry returns the default without looking for the key.
            if (Utils.IsEmpty(rootAppSettingsData)) return defaultValue;
            return Utils.GetOptionFromText(rootAppSettingsData, key, defaultValue);
        }
        public static int GetInteger(string section, string key, int defaultValue)
        {
            // The default is turned into text and then parsed back like a stored value.
            string value = GetString(section, key, Utils.ToString(defaultValue));
            return Utils.ToInt(value);
        }
        public static bool GetBoolean(string section, string key, bool defaultValue)
        {
            string value = GetString(section, key, Utils.ToString(defaultValue));
            return Utils.ToBool(value);
        }
    }
}
