/*
 * Stores one settings object of type T as indented JSON in a fixed folder under the machine-wide
 * application data directory, creating that folder when constructed. Loading returns a fresh
 * default instance if the file is missing or reading or parsing fails. Save errors are only
 * written to the console.
 */
using System;
using System.IO;

namespace CncMonClient
{
    public class SettingsManager<T>
    {
        private readonly string _filePath;

        public SettingsManager(string fileName)
        {
            string commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string appFolderPath = Path.Combine(commonAppDataPath, "CncMon VELRENIA");
            if (!Directory.Exists(appFolderPath))
            {
                Directory.CreateDirectory(appFolderPath);
            }
            // The path is fixed here, so every save and load on this instance uses the same file.
            _filePath = Path.Combine(appFolderPath, fileName);
        }

        public void SaveSettings(T settings)
        {
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
                // Overwrites any existing file content.
                File.WriteAllText(_filePath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving settings: " + ex.Message);
            }
        }

        public T LoadSettings()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error loading settings: " + ex.Message);
            }
            // Needs a public parameterless constructor on T; otherwise this call throws outside
            // the try.
            return Activator.CreateInstance<T>(); // Default return if loading fails
        }
    }
}
