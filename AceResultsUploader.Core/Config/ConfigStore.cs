/*
 * Loads and saves an AppConfig at one fixed file path. A fresh AppConfig with its property
 * defaults is returned when the file is absent, holds malformed JSON, or deserializes to null.
 * CreateDefault builds that path under the user's roaming application-data folder.
 */
using System.Text.Json;

namespace AceResultsUploader.Core.Config
{
    /// <summary>
    /// Reads and writes AppConfig as JSON. Atomic write (temp file + rename) so a crash mid-save
    /// can't leave the user with a half-written config.
    /// </summary>
    public sealed class ConfigStore
    {
        private readonly string _path;

        public ConfigStore(string path)
        {
            _path = path;
        }

        public static ConfigStore CreateDefault()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var dir = Path.Combine(appData, "ACEResultsUploader");
            return new ConfigStore(Path.Combine(dir, "config.json"));
        }

        public AppConfig Load()
        {
            if (!File.Exists(_path)) return new AppConfig();
            try
            {
                var json = File.ReadAllText(_path);
                // A file holding only the JSON literal null deserializes to null, which the ??
                // turns into a default config.
                return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
            }
            catch (JsonException)
            {
                // Only malformed JSON is absorbed here, so read errors such as a locked or
                // unreadable file still reach the caller.
                return new AppConfig();
            }
        }

        public void Save(AppConfig config)
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
            var temp = _path + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, _path, overwrite: true);
        }
    }
}
