/*
 * Keeps the address book of remote devices in a JSON file, with an in-memory cache guarded by one
 * lock. Passwords are plain in memory and in the cache, and go through DpapiProtector on disk.
 * Loading a password that was stored unprotected triggers a rewrite that protects it. Reads return
 * clones, so edits made by callers reach the cache only through SaveAll. The mutators share a
 * read-modify-save pattern: they call GetAll, change the list and call SaveAll. They compare
 * device IDs after removing spaces, and the comparison is case-sensitive.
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
    public static class AddressBookService
    {
        /// <summary>
        /// Null means the file has not been loaded yet; once loaded, it holds clones with decrypted
        /// passwords.
        /// </summary>
        private static List<AddressBookEntry>? _cachedEntries = null;
        private static readonly object _lock = new();
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public static List<AddressBookEntry> GetAll()
        {
            return LoadFromPath(AppPaths.AddressBookFilePath, useCache: true);
        }

        public static List<AddressBookEntry> LoadFromPath(string path, bool useCache = false)
        {
            lock (_lock)
            {
                if (useCache && _cachedEntries != null)
                {
                    // On a cache hit, deep copies are returned so the caller cannot change cached
                    // entries.
                    return _cachedEntries.Select(e => e.Clone()).ToList();
                }

                try
                {
                    if (File.Exists(path))
                    {
                        string json = File.ReadAllText(path);
                        var result = JsonSerializer.Deserialize<List<AddressBookEntry>>(json, JsonOptions);
                        if (result != null)
                        {
                            bool needsSave = false;
                            foreach (var entry in result)
                            {
                                // Empty passwords are left untouched and do not trigger a rewrite.
                                if (!string.IsNullOrEmpty(entry.Password))
                                {
                                    if (!DpapiProtector.IsProtected(entry.Password))
                                    {
                                        needsSave = true; // Migration için şifrele ve kaydet
                                    }
                                    // A plain value passes through UnprotectString unchanged, so
                                    // after this loop every entry holds plain text in memory.
                                    entry.Password = DpapiProtector.UnprotectString(entry.Password);
                                }
                            }

                            if (useCache)
                            {
                                // The cache is filled before the migration save; that save, with
                                // updateCache set, replaces it again with the same content.
                                _cachedEntries = result.Select(e => e.Clone()).ToList();
                            }

                            if (needsSave)
                            {
                                // SaveToPath protects clones, so result still holds plain
                                // passwords for the copy returned below.
                                SaveToPath(result, path, updateCache: useCache);
                            }

                            return result.Select(e => e.Clone()).ToList();
                        }
                    }
                }
                catch
                {
                    // Okunamayan defter boş sayılmaz: boş liste önbelleğe alınıp kaydedilirse kayıtlar silinir
                    if (File.Exists(path)) throw;
                }

                // Reached when the file is missing or deserializes to null. The empty list is
                // cached, and the caller gets a separate instance.
                var empty = new List<AddressBookEntry>();
                if (useCache)
                {
                    _cachedEntries = empty;
                }
                return new List<AddressBookEntry>();
            }
        }

        public static void SaveAll(List<AddressBookEntry> entries)
        {
            SaveToPath(entries, AppPaths.AddressBookFilePath, updateCache: true);
        }

        public static void SaveToPath(List<AddressBookEntry> entries, string path, bool updateCache = false)
        {
            lock (_lock)
            {
                if (updateCache)
                {
                    // The cache is replaced before the write. If the write fails, the failure is
                    // swallowed, so the cache holds the new entries while the file keeps its old
                    // contents.
                    _cachedEntries = entries.Select(e => e.Clone()).ToList();
                }

                // Writing a temporary file and then moving it over the target means an interrupted
                // write leaves the previous file intact.
                string tempPath = path + ".tmp";
                try
                {
                    string? directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    var encryptedEntries = entries.Select(e =>
                    {
                        var clone = e.Clone();
                        // Passwords are protected on clones, so the caller's list keeps its plain
                        // text; a null or empty password is stored as an empty string.
                        clone.Password = DpapiProtector.ProtectString(clone.Password);
                        return clone;
                    }).ToList();

                    string json = JsonSerializer.Serialize(encryptedEntries, JsonOptions);
                    File.WriteAllText(tempPath, json);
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

        /// <summary>
        /// Passing a null password means an existing entry keeps its stored password.
        /// </summary>
        public static void AddOrUpdate(string deviceId, string alias = "", string? notes = "")
        {
            AddOrUpdate(deviceId, alias, null, notes);
        }

        public static void AddOrUpdate(string deviceId, string alias, string? password, string? notes = "")
        {
            // Only spaces are removed; for example, "123 456 789" becomes "123456789".
            string cleanId = deviceId.Replace(" ", "").Trim();
            if (string.IsNullOrEmpty(cleanId)) return;

            var entries = GetAll();
            var existing = entries.FirstOrDefault(e => e.DeviceId.Replace(" ", "").Trim() == cleanId);

            if (existing != null)
            {
                // Empty arguments leave the matching fields unchanged; only LastConnected is
                // refreshed on every call.
                if (!string.IsNullOrEmpty(alias))
                    existing.Alias = alias;
                if (!string.IsNullOrEmpty(password))
                    existing.Password = password;
                if (!string.IsNullOrEmpty(notes))
                    existing.Notes = notes;
                existing.LastConnected = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            }
            else
            {
                // New entries go to the top of the list. The default alias uses the last three
                // characters, so "123456789" gives "Cihaz-789"; Math.Max makes an ID shorter than
                // three characters use the whole ID.
                entries.Insert(0, new AddressBookEntry
                {
                    DeviceId = cleanId,
                    Alias = !string.IsNullOrEmpty(alias) ? alias : "Cihaz-" + cleanId.Substring(Math.Max(0, cleanId.Length - 3)),
                    Password = password ?? "",
                    Notes = notes,
                    LastConnected = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                });
            }

            SaveAll(entries);
        }

        public static void Remove(string deviceId)
        {
            string cleanId = deviceId.Replace(" ", "").Trim();
            var entries = GetAll();
            // Every matching entry is removed, duplicates included, and the list is saved even if
            // nothing matched.
            entries.RemoveAll(e => e.DeviceId.Replace(" ", "").Trim() == cleanId);
            SaveAll(entries);
        }

        public static void ToggleFavorite(string deviceId)
        {
            string cleanId = deviceId.Replace(" ", "").Trim();
            var entries = GetAll();
            var existing = entries.FirstOrDefault(e => e.DeviceId.Replace(" ", "").Trim() == cleanId);
            if (existing != null)
            {
                // The list is saved only when a matching entry exists.
                existing.IsFavorite = !existing.IsFavorite;
                SaveAll(entries);
            }
        }
    }
}
