/*
 * Establishes the device's numeric IDs and a hardware fingerprint. LoadOrGenerate always
 * recomputes the fingerprint from the chosen adapter MAC, board serial, BIOS UUID, CPU ID, board
 * model and OS install GUID. It then reads the newer identity file and keeps a valid stored
 * primary ID; otherwise it derives both IDs from the fingerprint. Identity files hold
 * primary:backup:fingerprint, and SaveId writes that to the per-user and machine-wide paths, each
 * write independently. SetServerAssignedId overrides the IDs with valid replacements and saves
 * only when one changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Management;
using Microsoft.Win32;
using IxraLix.Core.Common;

namespace IxraLix.Security
{
    public class DeviceIdentity
    {
        /// <summary>
        /// Set on first access to Current; LoadOrGenerate does not touch it, so a direct call
        /// builds a fresh instance each time.
        /// </summary>
        private static DeviceIdentity? _instance;
        public string RawDeviceId { get; private set; } = "";
        public string RawBackupDeviceId { get; private set; } = "";
        public string HardwareFingerprint { get; private set; } = "";
        public string NetworkMacAddress { get; private set; } = "";
        public byte[] PublicKey { get; private set; } = [];

        public static DeviceIdentity Current => _instance ??= LoadOrGenerate();

        public string FormattedDeviceId => FormatId(RawDeviceId);
        /// <summary>
        /// An alias of FormattedDeviceId, so DeviceId holds the spaced display form, not
        /// RawDeviceId.
        /// </summary>
        public string DeviceId => FormattedDeviceId;
        /// <summary>
        /// Backup IDs use Format12Id, whose placeholder for empty input differs from FormatId's.
        /// </summary>
        public string FormattedBackupDeviceId => Format12Id(RawBackupDeviceId);

        public static DeviceIdentity LoadOrGenerate()
        {
            string idFile = AppPaths.IdentityFilePath;
            string globalIdFile = AppPaths.GlobalIdentityFilePath;
            var identity = new DeviceIdentity();

            // Always load current hardware fingerprint
            identity.NetworkMacAddress = GetPrimaryNetworkMac();
            // Passes the MAC already found, so ComputeHardwareFingerprint does not scan the
            // adapters a second time.
            identity.HardwareFingerprint = ComputeHardwareFingerprint(identity.NetworkMacAddress);

            // The newer of the two files, the per-user one on a tie: a machine-wide file that could not be
            // rewritten is stale (a missing file dates from 1601)
            string sourceToRead = File.GetLastWriteTimeUtc(globalIdFile) > File.GetLastWriteTimeUtc(idFile) ? globalIdFile : idFile;
            // Set only when reading or parsing throws; it stops the derived IDs from overwriting a
            // file that exists but could not be read.
            bool readFailed = false;

            try
            {
                string existing = "";
                if (File.Exists(sourceToRead))
                {
                    existing = File.ReadAllText(sourceToRead).Trim();
                }

                if (!string.IsNullOrEmpty(existing))
                {
                    // Three or more fields are read as primary, backup and fingerprint, with extra
                    // fields ignored. Two fields are primary and fingerprint, and one is primary
                    // alone. Spaces are stripped from the IDs, so '123 456 789' becomes
                    // '123456789'.
                    string[] parts = existing.Split(':');
                    string rawId = "";
                    string backupId = "";
                    string savedHwid = "";

                    if (parts.Length >= 3)
                    {
                        rawId = parts[0].Replace(" ", "").Trim();
                        backupId = parts[1].Replace(" ", "").Trim();
                        savedHwid = parts[2].Trim();
                    }
                    else if (parts.Length == 2)
                    {
                        rawId = parts[0].Replace(" ", "").Trim();
                        savedHwid = parts[1].Trim();
                    }
                    else if (parts.Length == 1)
                    {
                        rawId = parts[0].Replace(" ", "").Trim();
                    }

                    // Accept any positive numeric ID of at least 6 digits.
                    if (rawId.Length >= 6 && long.TryParse(rawId, out long val) && val > 0)
                    {
                        // For example, '12345' fails the length test, '-1234567' fails val > 0,
                        // and a value beyond long's range fails TryParse, so each falls through to
                        // derivation.
                        identity.RawDeviceId = rawId;

                        // The backup needs only six characters that parse as a long, so unlike the
                        // primary a value such as '-12345' or '000000' is accepted.
                        if (backupId.Length >= 6 && long.TryParse(backupId, out _))
                        {
                            identity.RawBackupDeviceId = backupId;
                        }
                        else
                        {
                            // A missing or malformed backup is replaced with the
                            // fingerprint-derived one, which changes whenever the fingerprint
                            // does.
                            identity.RawBackupDeviceId = DeriveFallbackBackupIdFromHwid(identity.HardwareFingerprint);
                        }

                        // Always persist the current fingerprint (written to both the
                        // per-user and the machine-wide global identity file).
                        SaveId(identity.RawDeviceId, identity.RawBackupDeviceId, identity.HardwareFingerprint);

                        return identity;
                    }
                }
            }
            catch
            {
                // Unreadable identity file: continue with the derivation
                // deterministic to the current hardware, and keep the file as it is.
                readFailed = true;
            }

            // Generate strict deterministic fallback bound to current device hardware identity
            identity.RawDeviceId = DeriveFallbackIdFromHwid(identity.HardwareFingerprint);
            // Both derived IDs depend only on the fingerprint, so unchanged hardware yields the
            // same pair on every run. A change in any fingerprint input, such as a different
            // adapter's MAC, yields a new pair.
            identity.RawBackupDeviceId = DeriveFallbackBackupIdFromHwid(identity.HardwareFingerprint);
            
            // Save bound calculated id and hwid for self-healing validation
            if (!readFailed)
                SaveId(identity.RawDeviceId, identity.RawBackupDeviceId, identity.HardwareFingerprint);

            return identity;
        }

        /// <summary>
        /// Each argument is applied only if, once spaces are removed, it has at least six
        /// characters and parses as a long, positive in the primary's case. Blank or invalid input
        /// leaves that ID unchanged, and no error is raised.
        /// </summary>
        public void SetServerAssignedId(string assigned9Digits, string? assigned12Digits = null)
        {
            bool changed = false;
            if (!string.IsNullOrWhiteSpace(assigned9Digits))
            {
                string cleaned = assigned9Digits.Replace(" ", "").Trim();
                if (cleaned.Length >= 6 && long.TryParse(cleaned, out long val) && val > 0)
                {
                    if (RawDeviceId != cleaned)
                    {
                        RawDeviceId = cleaned;
                        changed = true;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(assigned12Digits))
            {
                string cleaned12 = assigned12Digits.Replace(" ", "").Trim();
                if (cleaned12.Length >= 6 && long.TryParse(cleaned12, out _))
                {
                    if (RawBackupDeviceId != cleaned12)
                    {
                        RawBackupDeviceId = cleaned12;
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                // Saves the fingerprint computed at load time next to the new IDs, rewriting both
                // identity files.
                SaveId(RawDeviceId, RawBackupDeviceId, HardwareFingerprint);
            }
        }

        /// <summary>
        /// Each write has its own try, so a failure on one path, such as missing rights to the
        /// machine-wide location, is swallowed and the other still runs.
        /// </summary>
        private static void SaveId(string rawId, string backupId, string hwid)
        {
            try
            {
                string idFile = AppPaths.IdentityFilePath;
                string dir = Path.GetDirectoryName(idFile)!;
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Overwrites the whole file with the three colon-separated fields that
                // LoadOrGenerate parses.
                File.WriteAllText(idFile, $"{rawId}:{backupId}:{hwid}");
            }
            catch { }

            try
            {
                string globalIdFile = AppPaths.GlobalIdentityFilePath;
                string globalDir = Path.GetDirectoryName(globalIdFile)!;
                if (!string.IsNullOrEmpty(globalDir) && !Directory.Exists(globalDir))
                    Directory.CreateDirectory(globalDir);

                File.WriteAllText(globalIdFile, $"{rawId}:{backupId}:{hwid}");
            }
            catch { }
        }

        /// <summary>
        /// Retrieves a stable physical network interface MAC address.
        /// Excludes virtual, VPN and software-defined network cards.
        /// </summary>
        public static string GetPrimaryNetworkMac()
        {
            try
            {
                // Drops loopback and tunnel adapters and any whose description contains a listed
                // keyword. Ethernet is then ordered before wireless, and wireless before other
                // types, with adapter Id as the tie-breaker.
                var candidates = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic =>
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                        !nic.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                        !nic.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase) &&
                        !nic.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) &&
                        !nic.Description.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) &&
                        !nic.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase) &&
                        !nic.Description.Contains("TAP", StringComparison.OrdinalIgnoreCase) &&
                        !nic.Description.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) &&
                        !nic.Description.Contains("WSL", StringComparison.OrdinalIgnoreCase) &&
                        !nic.Description.Contains("Npcap", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(nic => (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 :
                                     nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 2))
                    .ThenBy(nic => nic.Id) // Deterministic fallback
                    .ToList();

                // This second pass removes the keyword filter and prefers the fastest adapter.
                if (candidates.Count == 0)
                {
                    // Fall back to ANY non-loopback/non-tunnel interface so we keep a stable MAC signal for HWID.
                    candidates = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic =>
                            nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            !nic.Description.Contains("Loopback", StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(nic => nic.Speed)
                        .ThenBy(nic => nic.Id)
                        .ToList();
                }

                foreach (var nic in candidates)
                {
                    string? mac = nic.GetPhysicalAddress()?.ToString();
                    // Skips adapters with no address or an all-zero one; the first remaining
                    // candidate in sort order wins.
                    if (!string.IsNullOrEmpty(mac) && mac != "000000000000" && mac.Length >= 12)
                    {
                        return mac;
                    }
                }
            }
            catch { }
            // A fixed marker used when no adapter qualifies or enumeration throws; it then enters
            // the fingerprint like any MAC.
            return "NOMAC";
        }

        /// <summary>
        /// Retrieves motherboard serial via WMI or registry.
        /// </summary>
        public static string GetMotherboardSerial()
        {
            try
            {
                // Returns the first board serial that is not blank and contains none of the listed
                // placeholder phrases, trimmed.
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                using var collection = searcher.Get();
                foreach (var obj in collection)
                {
                    using (obj)
                    {
                        string? val = obj["SerialNumber"]?.ToString();
                        if (!string.IsNullOrWhiteSpace(val) && 
                            !val.Contains("None", StringComparison.OrdinalIgnoreCase) && 
                            !val.Contains("Default", StringComparison.OrdinalIgnoreCase) &&
                            !val.Contains("To be filled", StringComparison.OrdinalIgnoreCase))
                        {
                            return val.Trim();
                        }
                    }
                }
            }
            catch { }

            // Registry fallback
            try
            {
                // Reached when WMI yields nothing acceptable or throws; this check rejects only
                // 'Default', not the other WMI placeholders.
                string? val = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BIOSSerialNumber", null) as string;
                if (!string.IsNullOrWhiteSpace(val) && !val.Contains("Default", StringComparison.OrdinalIgnoreCase))
                {
                    return val.Trim();
                }
            }
            catch { }

            // A constant, so every machine without a readable serial contributes the same MB
            // segment to the fingerprint.
            return "GENERIC_MB_001";
        }

        /// <summary>
        /// Retrieves BIOS/UEFI hardware UUID.
        /// </summary>
        public static string GetBiosUuid()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                using var collection = searcher.Get();
                foreach (var obj in collection)
                {
                    using (obj)
                    {
                        string? val = obj["UUID"]?.ToString();
                        // All-zero and all-F UUIDs are treated as absent.
                        if (!string.IsNullOrWhiteSpace(val) && 
                            !val.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase) &&
                            !val.Equals("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", StringComparison.OrdinalIgnoreCase))
                        {
                            return val.Trim();
                        }
                    }
                }
            }
            catch { }
            // An empty result makes ComputeHardwareFingerprint leave out the UUID segment.
            return "";
        }

        /// <summary>
        /// Retrieves CPU Processor ID via WMI.
        /// </summary>
        public static string GetCpuId()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                using var collection = searcher.Get();
                foreach (var obj in collection)
                {
                    using (obj)
                    {
                        string? val = obj["ProcessorId"]?.ToString();
                        // Only the first processor object with a non-blank ID is used.
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            return val.Trim();
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Constructs a deterministic cross-layered hardware fingerprint HWID (SHA-256 of hardware components).
        /// </summary>
        public static string ComputeHardwareFingerprint(string? primaryMac = null)
        {
            // Segments are appended in a fixed order with tagged prefixes, and one hash covers the
            // whole string. The result stays the same only while every input and the order stay
            // the same.
            var sb = new StringBuilder();
            string mac = primaryMac ?? GetPrimaryNetworkMac();

            // 1. MAC address
            sb.Append("MAC:").Append(mac).Append(';');

            // 2. Motherboard Serial
            string mbSerial = GetMotherboardSerial();
            // The MAC and MB segments are always present because their getters never return empty.
            // The later segments are skipped when empty, and adding or losing one changes the
            // hash.
            sb.Append("MB:").Append(mbSerial).Append(';');

            // 3. BIOS UUID
            string biosUuid = GetBiosUuid();
            if (!string.IsNullOrEmpty(biosUuid))
                sb.Append("UUID:").Append(biosUuid).Append(';');

            // 4. CPU ID
            string cpuId = GetCpuId();
            if (!string.IsNullOrEmpty(cpuId))
                sb.Append("CPU:").Append(cpuId).Append(';');

            // 5. Alternative motherboard model registry lookup
            try
            {
                string? boardModel = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct", null) as string;
                if (!string.IsNullOrWhiteSpace(boardModel))
                    sb.Append("BOARD:").Append(boardModel.Trim()).Append(';');
            }
            catch { }

            // 6. Windows MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid) — the
            //    OS install identity.
            string machineGuid = GetWindowsMachineGuid();
            if (!string.IsNullOrEmpty(machineGuid))
                sb.Append("OSGUID:").Append(machineGuid).Append(';');

            string combined = sb.ToString();
            // The 32-byte SHA-256 is rendered as 64 lowercase hex characters.
            byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        /// <summary>
        /// Reads HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid (the Windows OS install GUID).
        /// Returns empty on non-Windows or on any read failure.
        /// </summary>
        public static string GetWindowsMachineGuid()
        {
            try
            {
                // Returns the trimmed value only when it is a non-blank string; a missing value,
                // another type or an exception gives empty.
                if (Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) is string s && !string.IsNullOrWhiteSpace(s))
                    return s.Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Deterministically derives a 9-digit numeric ID from the hardware fingerprint.
        /// </summary>
        public static string DeriveFallbackIdFromHwid(string hwid)
        {
            byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(hwid));
            // ToUInt32 reads the first four hash bytes in machine byte order. The remainder modulo
            // 899999999 falls in 0 to 899999998, and adding 100000001 gives 100000001 to
            // 999999999, always nine digits. For example, a word of 5 gives 100000006.
            return (BitConverter.ToUInt32(hashBytes, 0) % 899999999u + 100000001u).ToString();
        }

        public static string DeriveFallbackBackupIdFromHwid(string hwid)
        {
            // The 'BACKUP:' prefix makes this hash independent of the one used for the primary ID.
            byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes("BACKUP:" + hwid));
            uint v1 = BitConverter.ToUInt32(hashBytes, 0) % 900000u + 100000u;
            uint v2 = BitConverter.ToUInt32(hashBytes, 4) % 900000u + 100000u;
            // Each half is 100000 to 999999, so the result is always 12 digits; for example, v1 =
            // 123456 and v2 = 654321 give '123456654321'.
            return $"{v1}{v2}";
        }

        /// <summary>
        /// Derives a formatted 9-digit ID from the SHA-256 hash of the given key bytes.
        /// </summary>
        public static string GenerateReadableId(byte[] keyBytes)
        {
            // Uses the same range as DeriveFallbackIdFromHwid, but hashes the given bytes directly
            // and then formats them, so '100000006' becomes '100 000 006'.
            return FormatId((BitConverter.ToUInt32(SHA256.HashData(keyBytes), 0) % 899999999u + 100000001u).ToString());
        }

        /// <summary>
        /// Formats a raw numeric id for display: 9-digit ids render as three 3-digit groups,
        /// 12-digit ids as four 3-digit groups. Any other length is returned unchanged.
        /// </summary>
        public static string FormatId(string rawId)
        {
            // Empty and all-zero nine-digit IDs are shown as a placeholder.
            if (string.IsNullOrEmpty(rawId) || rawId == "000000000")
                return "--- --- ---";

            string clean = rawId.Replace(" ", "").Trim();
            if (clean.Length == 9)
                return $"{clean[..3]} {clean[3..6]} {clean[6..]}";

            if (clean.Length == 12)
                return $"{clean[..3]} {clean[3..6]} {clean[6..9]} {clean[9..]}";

            // Returns the original string, spaces included, rather than the cleaned form; for
            // example, '1234567' stays as is.
            return rawId;
        }

        // Formats a 12-digit id as four 3-digit groups; any other length is returned unchanged.
        public static string Format12Id(string rawId)
        {
            // Empty input gives a 4-4-4 placeholder, although real 12-digit IDs are grouped
            // 3-3-3-3.
            if (string.IsNullOrEmpty(rawId))
                return "---- ---- ----";

            string clean = rawId.Replace(" ", "").Trim();
            if (clean.Length == 12)
                return $"{clean[..3]} {clean[3..6]} {clean[6..9]} {clean[9..]}";

            return rawId;
        }
    }
}
