/*
 * Persists settings as indented JSON in config.json under the local application data folder, and
 * creates that folder on construction. Loading falls back to fresh defaults when the file is
 * missing, unreadable or contains JSON null. Saving swallows every error. ClearSession reloads the
 * settings, blanks Token and rewrites the file, so the other settings survive.
 */
using System;
using System.IO;
using System.Text.Json;
using TorlaVan.Models;

namespace TorlaVan.Services
{
    public class StorageService
    {
        private readonly string _filePath;

        public StorageService()
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(localAppData, "TorlaVan");
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            _filePath = Path.Combine(folder, "config.json");
        }

        public AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    string json = File.ReadAllText(_filePath);
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    // Deserializing the text "null" yields null, and that case falls through to
                    // the defaults below.
                    if (settings != null) return settings;
                }
            }
            catch { }
            return new AppSettings();
        }

        public void SaveSettings(AppSettings settings)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(settings, options);
                File.WriteAllText(_filePath, json);
            }
            catch { }
        }

        public void ClearSession()
        {
            try
            {
                // If the file cannot be read, defaults are loaded here and then saved, which
                // replaces whatever the file held.
                var settings = LoadSettings();
                settings.Token = null;
                SaveSettings(settings);
            }
            catch { }
        }
    }
}
