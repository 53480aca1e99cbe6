/*
 * Holds application settings in AppSettings, loaded from a JSON file and cached in Current under a
 * lock. The unattended password is plain only in memory and is saved encrypted; a plain value
 * stored under the legacy JSON name is read once and migrated. Loading also resets certain
 * signaling addresses, sets the UI language and writes the file back when anything was changed.
 * Saving writes through a temporary file. A missing file is replaced by saved defaults, while an
 * unreadable file is left alone and defaults are used only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxraLix.Core.Common;

namespace IxraLix.Core.Configuration
{
    public class AppSettings
    {
        /// <summary>
        /// These initializers act as defaults for any property absent from the JSON, because
        /// deserialization sets only the properties it finds.
        /// </summary>
        public string DeviceName { get; set; } = Environment.MachineName;
        public string Language { get; set; } = "en";
        public string Theme { get; set; } = "Dark";
        public string MetroColorScheme { get; set; } = "Red";
        public int ListenPort { get; set; } = 6565;
        public string SignalingServerUrl { get; set; } = "https://signal.example/api";
        public bool EnableUnattendedAccess { get; set; } = true;
        public string UnattendedPasswordHash { get; set; } = "";

        /// <summary>
        /// Never serialized; it is filled on load from the encrypted value and encrypted again on
        /// save.
        /// </summary>
        [JsonIgnore]
        public string UnattendedPasswordPlain { get; set; } = "";

        public string UnattendedPasswordEncrypted { get; set; } = "";

        /// <summary>
        /// Binds the old JSON property name, which the plain property above no longer claims.
        /// Because save always sets it to null, WhenWritingNull drops the property from rewritten
        /// files.
        /// </summary>
        [JsonPropertyName("UnattendedPasswordPlain")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? LegacyUnattendedPasswordPlain { get; set; }

        public int TargetFps { get; set; } = 60;
        public int JpegQuality { get; set; } = 75;
        public bool AllowMouse { get; set; } = true;
        public bool AllowKeyboard { get; set; } = true;
        public bool AllowClipboard { get; set; } = true;
        public bool AllowFileTransfer { get; set; } = true;
        public bool AllowAudio { get; set; } = false;
        public string AllowedIpList { get; set; } = "";
        public bool EnableKeyboardHook { get; set; } = true;
        public bool StartWithWindows { get; set; } = false;
        public int SelectedMonitorIndex { get; set; } = -1;
        public List<string> RecentConnections { get; set; } = new List<string>();
    }

    public static class SettingsService
    {
        private static AppSettings? _current;
        private static readonly object _lock = new();
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public static AppSettings Current
        {
            get
            {
                lock (_lock)
                {
                    // The lock is reentrant, so the nested lock taken while loading does not
                    // deadlock on the thread that holds it here.
                    return _current ??= LoadSettings();
                }
            }
        }

        public static AppSettings ReloadSettings()
        {
            lock (_lock)
            {
                _current = LoadSettings();
                return _current;
            }
        }

        public static AppSettings LoadSettings()
        {
            return LoadSettingsFromPath(AppPaths.SettingsFilePath, updateCurrent: true);
        }

        public static AppSettings LoadSettingsFromPath(string path, bool updateCurrent = false)
        {
            try
            {
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var result = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                    if (result != null)
                    {
                        bool needsSave = false;
                        // The encrypted value takes precedence. A leftover legacy value is
                        // discarded, and the file is rewritten without it.
                        if (!string.IsNullOrEmpty(result.UnattendedPasswordEncrypted))
                        {
                            // If decryption fails, this becomes an empty string, and the file is
                            // not rewritten just because of that.
                            result.UnattendedPasswordPlain = DpapiProtector.UnprotectString(result.UnattendedPasswordEncrypted);
                            if (!string.IsNullOrEmpty(result.LegacyUnattendedPasswordPlain))
                            {
                                result.LegacyUnattendedPasswordPlain = null;
                                needsSave = true;
                            }
                        }
                        else if (!string.IsNullOrEmpty(result.LegacyUnattendedPasswordPlain))
                        {
                            // The legacy plain value becomes the in-memory password, and the save
                            // below stores it encrypted.
                            result.UnattendedPasswordPlain = result.LegacyUnattendedPasswordPlain;
                            result.LegacyUnattendedPasswordPlain = null;
                            needsSave = true; // Trigger migration
                        }

                        // Empty addresses, or ones containing either substring, are replaced by
                        // the default address and saved; the match is case-sensitive.
                        if (string.IsNullOrEmpty(result.SignalingServerUrl) || result.SignalingServerUrl.Contains("ntfy.sh") || result.SignalingServerUrl.Contains("localhost"))
                        {
                            result.SignalingServerUrl = "https://signal.example/api";
                            needsSave = true;
                        }

                        if (needsSave)
                        {
                            // This save also updates _current when updateCurrent is set, so both
                            // branches leave the cache consistent.
                            SaveSettingsToPath(result, path, updateCurrent);
                        }
                        else
                        {
                            if (updateCurrent)
                            {
                                lock (_lock)
                                {
                                    _current = result;
                                }
                            }
                        }
                        // The language is set on every successful load, even when updateCurrent is
                        // false.
                        IxraLix.Core.Localization.LocalizationManager.InitializeLanguage(result.Language);
                        return result;
                    }
                }
            }
            catch { }

            var defaultSettings = new AppSettings();
            IxraLix.Core.Localization.LocalizationManager.InitializeLanguage(defaultSettings.Language);
            // At this point the file either failed to parse or held JSON null.
            if (File.Exists(path))
            {
                // An unreadable file is left as it is: the defaults are used, not saved over it
                if (updateCurrent)
                {
                    lock (_lock)
                    {
                        _current = defaultSettings;
                    }
                }
            }
            else
            {
                // On first run, with no file present, the defaults are written to disk.
                SaveSettingsToPath(defaultSettings, path, updateCurrent);
            }
            return defaultSettings;
        }

        public static void SaveSettings(AppSettings settings)
        {
            SaveSettingsToPath(settings, AppPaths.SettingsFilePath, updateCurrent: true);
        }

        public static void SaveSettingsToPath(AppSettings settings, string path, bool updateCurrent = false)
        {
            // Current changes before the write, and write errors are swallowed, so a failed save
            // leaves Current ahead of the file.
            if (updateCurrent)
            {
                lock (_lock)
                {
                    _current = settings;
                }
            }

            string tempPath = path + ".tmp";
            try
            {
                string? directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The encrypted value is derived again from the plain password on each save; an
                // empty password is stored as an empty string.
                settings.UnattendedPasswordEncrypted = DpapiProtector.ProtectString(settings.UnattendedPasswordPlain);
                settings.LegacyUnattendedPasswordPlain = null;

                string json = JsonSerializer.Serialize(settings, JsonOptions);
                File.WriteAllText(tempPath, json);
                // Moving the temporary file over the target replaces it in one step, so a failed
                // write leaves the old settings in place.
                File.Move(tempPath, path, overwrite: true);
            }
            catch
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch { }
            }
        }
    }
}
