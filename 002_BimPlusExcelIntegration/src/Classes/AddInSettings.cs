namespace BimPlusExcelIntegration.Classes
{
    using System;
    using System.IO;
    using Newtonsoft.Json;

    /// <summary>
    /// The user's preferences for the add-in, kept across sessions in a file in the user profile.
    /// </summary>
    public class AddInSettings
    {
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BimPlusExcelIntegration", "settings.json");

        /// <summary>Whether objects are imported with their free attributes.</summary>
        public bool UseFreeAttributes { get; set; }

        /// <summary>The stored settings, or the defaults when none are stored or the file is unreadable.</summary>
        public static AddInSettings Load()
        {
            try
            {
                return File.Exists(FilePath) ? JsonConvert.DeserializeObject<AddInSettings>(File.ReadAllText(FilePath)) ?? new AddInSettings() : new AddInSettings();
            }
            catch (Exception)
            {
                return new AddInSettings();
            }
        }

        public void SaveSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this));
        }
    }
}
