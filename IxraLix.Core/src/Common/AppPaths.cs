/*
 * Resolves where the program keeps its files. BaseDataDirectory prefers a "data" folder beside the
 * executable and, if that folder can't be created or written, falls back to a per-user local
 * application data folder. The choice is cached in a static field and reused for the rest of the
 * process. The settings, identity, trusted-device, address-book and blocked-device file paths are
 * built on that choice. The logs, downloads and recordings folders are created on demand each time
 * they are read.
 */
using System;
using System.IO;

namespace IxraLix.Core.Common
{
    public static class AppPaths
    {
        /// <summary>
        /// Null until BaseDataDirectory is first read; afterwards every path built on it uses this
        /// value.
        /// </summary>
        private static string? _baseDataDirectory;

        public static string BaseDataDirectory
        {
            get
            {
                if (_baseDataDirectory != null)
                    return _baseDataDirectory;

                string portableDataPath = Path.Combine(AppContext.BaseDirectory, "data");
                try
                {
                    if (!Directory.Exists(portableDataPath))
                        Directory.CreateDirectory(portableDataPath);

                    // A folder that already exists can still refuse writes, so a real probe file
                    // is written and deleted to prove write access before the folder is chosen.
                    string testFile = Path.Combine(portableDataPath, ".write_test");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);

                    _baseDataDirectory = portableDataPath;
                }
                catch
                {
                    // Reached on any failure to create, write or delete above. This
                    // CreateDirectory is not guarded, so if it throws the cache stays null and the
                    // next read probes again.
                    string fallbackPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "IxraLix",
                        "data");
                    Directory.CreateDirectory(fallbackPath);
                    _baseDataDirectory = fallbackPath;
                }

                return _baseDataDirectory;
            }
        }

        public static string LogsDirectory
        {
            get
            {
                // The folder is checked and created on every read, so callers can write into it
                // without preparing it first.
                string path = Path.Combine(BaseDataDirectory, "logs");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// These file paths are only composed; nothing creates the files, though reading
        /// BaseDataDirectory guarantees their folder exists.
        /// </summary>
        public static string SettingsFilePath => Path.Combine(BaseDataDirectory, "settings.json");
        public static string IdentityFilePath => Path.Combine(BaseDataDirectory, "device_id.txt");
        /// <summary>
        /// Machine-wide location that does not depend on BaseDataDirectory; this getter creates no
        /// folder.
        /// </summary>
        public static string GlobalIdentityFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxraLix", "device_id.txt");
        public static string TrustedDevicesFilePath => Path.Combine(BaseDataDirectory, "trusted_devices.json");
        public static string AddressBookFilePath => Path.Combine(BaseDataDirectory, "address_book.json");
        public static string BlockedDevicesFilePath => Path.Combine(BaseDataDirectory, "blocked_devices.json");

        public static string DownloadsDirectory
        {
            get
            {
                // Received files go to a folder on the current user's desktop, which is created on
                // demand.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "IxraLix_Received");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string RecordingsDirectory
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "IxraLix_Recordings");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
