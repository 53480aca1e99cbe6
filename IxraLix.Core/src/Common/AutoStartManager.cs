/*
 * Controls whether the program starts at Windows sign-in through a value named by AppName under
 * the Run key. Enabling writes only to the current-user hive, after clearing the machine-wide Run
 * value and the Startup-folder shortcuts, so one entry is left. Disabling deletes the current-user
 * value and then runs the same cleanup. IsAutoStartEnabled reports an entry in either hive. Every
 * registry and file error is swallowed, so callers get no signal of failure.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace IxraLix.Core.Common
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class AutoStartManager
    {
        private const string AppName = "IxraLix";
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Three sources are tried in order, and a candidate is returned only if it names a file
        /// that exists; each source has its own catch so one failure moves on to the next.
        /// </summary>
        public static string GetExecutablePath()
        {
            try
            {
                string? path = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return path;
            }
            catch { }

            try
            {
                string? path = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return path;
            }
            catch { }

            try
            {
                string? path = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return path;
            }
            catch { }

            // An empty string means no path was found; EnableAutoStart treats it as a reason to
            // write nothing.
            return "";
        }

        /// <summary>
        /// Only the presence of the value is checked, not its content, so an entry pointing at
        /// another executable still reports true.
        /// </summary>
        public static bool IsAutoStartEnabled()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
                if (key?.GetValue(AppName) != null) return true;
            }
            catch { }

            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RunKeyPath, false);
                if (key?.GetValue(AppName) != null) return true;
            }
            catch { }

            return false;
        }

        public static void EnableAutoStart()
        {
            // Cleanup runs first so that a machine-wide value or a shortcut cannot launch a second
            // copy beside the user entry. Deleting the machine-wide value usually needs elevation,
            // and its failure is ignored.
            CleanDuplicateEntries();
            string path = GetExecutablePath();
            if (string.IsNullOrEmpty(path)) return;

            // Quoting keeps a path with spaces as one argument; for example, C:\Program
            // Files\IxraLix\IxraLix.exe is written as "C:\Program Files\IxraLix\IxraLix.exe"
            // --autostart --minimized.
            string cmd = "\"" + path + "\" --autostart --minimized";

            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
                // If the Run key can't be opened, key is null and nothing is written, without an
                // error.
                key?.SetValue(AppName, cmd);
            }
            catch { }
        }

        public static void DisableAutoStart()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
                // With throwOnMissingValue set to false, disabling when nothing is registered is a
                // no-op.
                key?.DeleteValue(AppName, throwOnMissingValue: false);
            }
            catch { }

            // Without this cleanup, a machine-wide entry would keep IsAutoStartEnabled returning
            // true after disabling.
            CleanDuplicateEntries();
        }

        /// <summary>
        /// Each of the three removals has its own try, so a failure in one does not skip the
        /// others.
        /// </summary>
        public static void CleanDuplicateEntries()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(RunKeyPath, true);
                key?.DeleteValue(AppName, throwOnMissingValue: false);
            }
            catch { }

            try
            {
                string userStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "IxraLix.lnk");
                if (File.Exists(userStartup))
                    File.Delete(userStartup);
            }
            catch { }

            try
            {
                string commonStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "IxraLix.lnk");
                if (File.Exists(commonStartup))
                    File.Delete(commonStartup);
            }
            catch { }
        }
    }
}
