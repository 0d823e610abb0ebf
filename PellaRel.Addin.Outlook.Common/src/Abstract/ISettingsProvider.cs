using System;

namespace PellaRel.Addin.Outlook.Common.Abstract
{
    /// <summary>
    /// Source of the add-in's settings; SaveSettings stores them and raises SettingsChanged.
    /// </summary>
    public interface ISettingsProvider
    {
        event Action SettingsChanged;

        Settings GetSettings();

        void SaveSettings(Settings settings);
    }
}
