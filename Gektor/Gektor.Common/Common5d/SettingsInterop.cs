using System;
using System.IO;

namespace Gektor.Common5d
{
    /// <summary>
    /// The add-in's settings, kept in a small XML file in the user's application data. A missing
    /// or unreadable file gives the defaults.
    /// </summary>
    public static class SettingsInterop
    {
        public const string DEFAULT_CLASSIFICATION_PARAMETER_NAME = "Набор норм";

        public static string SettingsFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gektor", "5D Смета", "settings.xml");

        public static string GetClassificationParameterName()
        {
            return Load().ClassificationParameterName;
        }

        /// <summary>
        /// The norm sets file last chosen in the classification window.
        /// </summary>
        public static string GetClassifierFilePath()
        {
            return Load().ClassifierFilePath;
        }

        public static void SetClassifierFilePath(string path)
        {
            var settings = Load();
            settings.ClassifierFilePath = path;
            Xml5dInterop.Save(SettingsFilePath, settings);
        }

        private static Settings Load()
        {
            return (File.Exists(SettingsFilePath) ? Xml5dInterop.Load<Settings>(SettingsFilePath) : null) ?? new Settings();
        }

        [Serializable]
        public class Settings
        {
            public string ClassificationParameterName { get; set; } = DEFAULT_CLASSIFICATION_PARAMETER_NAME;

            public string ClassifierFilePath { get; set; }
        }
    }
}
