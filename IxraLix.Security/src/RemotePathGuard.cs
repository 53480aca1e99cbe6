using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using IxraLix.Core.Common;

namespace IxraLix.Security
{
    /// <summary>
    /// Checks the paths and names that a remote viewer sends for the host's file jobs.
    /// Paths must be absolute and are made full; names must be plain file or folder names.
    /// </summary>
    public static class RemotePathGuard
    {
        public static bool TryValidateBrowseDirectory(string path, [NotNullWhen(true)] out string? fullPath, [NotNullWhen(false)] out string? denyReason)
        {
            return TryGetFullPath(path, out fullPath, out denyReason);
        }

        public static bool TryValidateDownloadFile(string path, [NotNullWhen(true)] out string? fullPath, [NotNullWhen(false)] out string? denyReason)
        {
            return TryGetFullPath(path, out fullPath, out denyReason);
        }

        public static bool TryValidateUploadTarget(string targetDir, string fileName, [NotNullWhen(true)] out string? targetPath, [NotNullWhen(true)] out string? safeFileName, [NotNullWhen(false)] out string? denyReason)
        {
            targetPath = null;
            safeFileName = null;
            if (!IsPlainName(fileName, out denyReason))
                return false;

            if (string.IsNullOrWhiteSpace(targetDir))
                targetPath = AppPaths.DownloadsDirectory;
            else if (!TryGetFullPath(targetDir, out targetPath, out denyReason))
                return false;

            safeFileName = fileName;
            return true;
        }

        public static bool TryValidateCreateDirectory(string parentPath, string name, [NotNullWhen(true)] out string? fullPath, [NotNullWhen(false)] out string? denyReason)
        {
            fullPath = null;
            if (!TryGetFullPath(parentPath, out var parent, out denyReason) || !IsPlainName(name, out denyReason))
                return false;

            fullPath = Path.Combine(parent, name);
            return true;
        }

        public static bool TryValidateDelete(string path, [NotNullWhen(true)] out string? fullPath, [NotNullWhen(false)] out string? denyReason)
        {
            if (!TryGetFullPath(path, out fullPath, out denyReason))
                return false;

            if (string.Equals(fullPath, Path.GetPathRoot(fullPath), StringComparison.OrdinalIgnoreCase))
            {
                fullPath = null;
                denyReason = "Sürücü veya dosya sistemi kökü silinemez ya da yeniden adlandırılamaz.";
                return false;
            }
            return true;
        }

        public static bool TryValidateRename(string path, string newName, [NotNullWhen(true)] out string? oldPath, [NotNullWhen(true)] out string? newPath, [NotNullWhen(false)] out string? denyReason)
        {
            newPath = null;
            if (!TryValidateDelete(path, out oldPath, out denyReason) || !IsPlainName(newName, out denyReason))
                return false;

            newPath = Path.Combine(Path.GetDirectoryName(oldPath)!, newName);
            return true;
        }

        private static bool TryGetFullPath(string path, [NotNullWhen(true)] out string? fullPath, [NotNullWhen(false)] out string? denyReason)
        {
            fullPath = null;
            denyReason = null;
            if (string.IsNullOrWhiteSpace(path))
                denyReason = "Yol boş olamaz.";
            else if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(path))
                denyReason = "Yol mutlak ve geçerli olmalı.";
            else
                fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

            return fullPath != null;
        }

        private static bool IsPlainName(string name, [NotNullWhen(false)] out string? denyReason)
        {
            denyReason = null;
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
                denyReason = "Geçersiz ad.";
            else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
                denyReason = "Ad klasör yolu veya geçersiz karakter içeremez.";

            return denyReason == null;
        }
    }
}
