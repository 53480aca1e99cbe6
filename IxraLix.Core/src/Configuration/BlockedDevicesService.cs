/*
 * Keeps the list of blocked devices in a JSON file, with a cache guarded by one lock. Entries are
 * stored as they are, with no protection. GetAll copies only the list, so its entries are the
 * cached objects themselves. Device IDs are compared after removing spaces, ignoring case.
 * BlockDevice and UnblockDevice read the list through GetAll, change it and write it back through
 * SaveAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using IxraLix.Core.Common;
using IxraLix.Core.Models;

namespace IxraLix.Core.Configuration
{
    public static class BlockedDevicesService
    {
        private static List<BlockedDeviceEntry>? _cachedEntries = null;
        private static readonly object _lock = new();
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public static List<BlockedDeviceEntry> GetAll()
        {
            lock (_lock)
            {
                if (_cachedEntries != null)
                    return _cachedEntries.ToList();

                string path = AppPaths.BlockedDevicesFilePath;
                try
                {
                    if (File.Exists(path))
                    {
                        string json = File.ReadAllText(path);
                        var result = JsonSerializer.Deserialize<List<BlockedDeviceEntry>>(json, JsonOptions);
                        if (result != null)
                        {
                            // The deserialized list becomes the cache directly.
                            _cachedEntries = result;
                            return _cachedEntries.ToList();
                        }
                    }
                }
                catch
                {
                    // An unreadable list is not an empty one: caching and saving an empty list would erase it
                    if (File.Exists(path)) throw;
                }

                // Reached when the file is missing or deserializes to null; later reads then use
                // this empty cache instead of the disk.
                _cachedEntries = new List<BlockedDeviceEntry>();
                return _cachedEntries.ToList();
            }
        }

        public static void SaveAll(List<BlockedDeviceEntry> entries)
        {
            lock (_lock)
            {
                // The caller's list itself becomes the cache, so later changes the caller makes to
                // that list also change the cache.
                _cachedEntries = entries;
                try
                {
                    string path = AppPaths.BlockedDevicesFilePath;
                    string json = JsonSerializer.Serialize(entries, JsonOptions);
                    // The file is written directly, not through a temporary file, and any write
                    // error is swallowed.
                    File.WriteAllText(path, json);
                }
                catch { }
            }
        }

        public static bool IsBlocked(string deviceId)
        {
            // A null or blank ID is never reported as blocked.
            if (string.IsNullOrWhiteSpace(deviceId)) return false;
            var clean = deviceId.Replace(" ", "").Trim();
            // For example, "ab 12" matches a stored "AB12".
            return GetAll().Any(x => x.DeviceId.Replace(" ", "").Trim().Equals(clean, StringComparison.OrdinalIgnoreCase));
        }

        public static void BlockDevice(string deviceId, string deviceName = "")
        {
            string clean = deviceId.Replace(" ", "").Trim();
            if (string.IsNullOrWhiteSpace(clean)) return;

            var entries = GetAll();
            var existing = entries.FirstOrDefault(x => x.DeviceId.Replace(" ", "").Trim().Equals(clean, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                if (!string.IsNullOrEmpty(deviceName))
                    existing.DeviceName = deviceName;
                // Blocking an ID again refreshes its timestamp and name instead of adding a
                // duplicate.
                existing.BlockedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            }
            else
            {
                entries.Insert(0, new BlockedDeviceEntry
                {
                    DeviceId = clean,
                    DeviceName = !string.IsNullOrEmpty(deviceName) ? deviceName : "Cihaz-" + clean[^Math.Min(3, clean.Length)..],
                    BlockedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                });
            }
            SaveAll(entries);
        }

        public static void UnblockDevice(string deviceId)
        {
            string clean = deviceId.Replace(" ", "").Trim();
            var entries = GetAll();
            // Every match is removed, and the list is saved even if none matched.
            entries.RemoveAll(x => x.DeviceId.Replace(" ", "").Trim().Equals(clean, StringComparison.OrdinalIgnoreCase));
            SaveAll(entries);
        }
    }
}
