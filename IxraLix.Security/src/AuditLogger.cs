/*
 * Appends one pipe-separated, UTC-stamped line per session event to audit.log in the base data
 * directory. Failures to write are silently dropped.
 */
using System;
using System.IO;
using IxraLix.Core.Common;

namespace IxraLix.Security
{
    public static class AuditLogger
    {
        private static readonly object FileLock = new object();

        public static void LogSession(string clientName, string deviceId, string endpoint, string permissions, string status)
        {
            string logPath = Path.Combine(AppPaths.BaseDataDirectory, "audit.log");
            string entry = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC | Client: {clientName} | DeviceID: {deviceId} | Endpoint: {endpoint} | Perms: {permissions} | Status: {status}\n";
            
            try
            {
                // Serializes appends only among callers within this process.
                lock (FileLock)
                {
                    File.AppendAllText(logPath, entry);
                }
            }
            catch { }
        }
    }
}
