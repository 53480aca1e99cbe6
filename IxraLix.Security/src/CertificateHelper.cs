/*
 * Supplies the host's TLS certificate, plus helpers that check and identify peer certificates.
 * GetOrCreateHostCertificate runs under one lock and returns the cached certificate while it stays
 * usable. Otherwise it tries two stored PFX files in order. If neither yields a usable
 * certificate, it creates a self-signed 2048-bit RSA certificate, writes it to both paths through
 * SaveProtectedPfx, and caches it. The pin, fingerprint and acceptance helpers take any
 * X509Certificate, rebuild an X509Certificate2 from raw data when needed, and dispose only what
 * they built.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IxraLix.Core.Common;

namespace IxraLix.Security
{
    public static class CertificateHelper
    {
        // Cached after first successful load or generation.
        private static X509Certificate2? _cachedCert;
        /// <summary>
        /// Covers the cache check, the file reads and generation, so concurrent callers cannot each
        /// generate and write a certificate.
        /// </summary>
        private static readonly object _lock = new();

        // Stored beside the global identity file. Falls back to the base data
        // directory if that path has no directory part.
        private static string GetPrimaryCertPath()
        {
            string globalDir = Path.GetDirectoryName(AppPaths.GlobalIdentityFilePath)!;
            return Path.Combine(!string.IsNullOrEmpty(globalDir) ? globalDir : AppPaths.BaseDataDirectory, "host_tls.pfx.dat");
        }

        /// <summary>
        /// Uses the same file name as the primary path; when the primary resolves to the base data
        /// directory too, both candidates and both saves use one file.
        /// </summary>
        private static string GetFallbackCertPath()
        {
            return Path.Combine(AppPaths.BaseDataDirectory, "host_tls.pfx.dat");
        }

        public static X509Certificate2 GetOrCreateHostCertificate()
        {
            lock (_lock)
            {
                // A cached certificate that has come within 30 days of expiry is not returned, and
                // the files are consulted again.
                if (_cachedCert != null && IsCertStillUsable(_cachedCert))
                    return _cachedCert;

                // Primary is tried before fallback, and the first file that loads and passes
                // IsCertStillUsable wins.
                string[] candidatePaths = [GetPrimaryCertPath(), GetFallbackCertPath()];

                foreach (string path in candidatePaths)
                {
                    try
                    {
                        if (!File.Exists(path))
                            continue;

                        byte[] encryptedBytes = File.ReadAllBytes(path);
                        byte[] pfxBytes = DpapiProtector.UnprotectBytes(encryptedBytes);
                        // An empty result means nothing was recovered from this file, so the next
                        // path is tried.
                        if (pfxBytes.Length == 0)
                            continue;

                        // Platform-aware key storage:
                        //   Windows → MachineKeySet (UserKeySet on failure), exportable.
                        //   Other   → DefaultKeySet.
                        X509Certificate2 existingCert = LoadPfxWithBestFlags(pfxBytes, "landenia");
                        Array.Clear(pfxBytes, 0, pfxBytes.Length);

                        if (IsCertStillUsable(existingCert))
                        {
                            _cachedCert = existingCert;
                            return _cachedCert;
                        }

                        // An unusable certificate is released before moving on; any exception in
                        // this block, including a failed load, also moves to the next path.
                        existingCert.Dispose();
                    }
                    catch
                    {
                        // Try next candidate path
                    }
                }

                // Generate new self-signed certificate if all candidate paths are missing, empty, or expired/expires-soon
                using RSA rsa = RSA.Create(2048);
                CertificateRequest req = new("CN=IxraLix-Host", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the certificate as not a certificate authority, and flags this extension
                // critical.
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));

                // Backdating by one day means NotBefore has already passed, which
                // IsCertStillUsable requires. With the 30-day window, the ten-year certificate is
                // reused until about a month before it ends.
                var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                // The same PFX bytes are saved and then reloaded; the finally clears them
                // whichever branch returns.
                byte[] pfx = cert.Export(X509ContentType.Pfx, "landenia");
                
                try
                {
                    // SaveProtectedPfx swallows its own errors, so a failed write never reaches
                    // the catch below; that catch only sees a failed reload.
                    SaveProtectedPfx(pfx, GetPrimaryCertPath());
                    SaveProtectedPfx(pfx, GetFallbackCertPath());

                    // Ensure platform-appropriate key storage on the generated certificate instance
                    _cachedCert = LoadPfxWithBestFlags(pfx, "landenia");
                    return _cachedCert;
                }
                catch
                {
                    // Falls back to the instance from CreateSelfSigned, which already carries the
                    // private key.
                    _cachedCert = cert;
                    return _cachedCert;
                }
                finally
                {
                    Array.Clear(pfx, 0, pfx.Length);
                }
            }
        }

        /// <summary>
        /// Base64 of the SHA-256 over the DER SubjectPublicKeyInfo, so the pin tracks the key and
        /// survives reissue with the same key pair.
        /// </summary>
        public static string GetPublicKeyPin(X509Certificate cert)
        {
            // Dispose the X509Certificate2 loaded from raw data after use.
            X509Certificate2? loaded = null;
            X509Certificate2 x2 = cert as X509Certificate2 ?? (loaded = X509CertificateLoader.LoadCertificate(cert.GetRawCertData()));
            try
            {
                return Convert.ToBase64String(SHA256.HashData(x2.PublicKey.ExportSubjectPublicKeyInfo()));
            }
            finally
            {
                loaded?.Dispose();
            }
        }

        /// <summary>
        /// Uppercase hex of the SHA-256 over the whole encoded certificate, so unlike the pin it
        /// changes on any reissue.
        /// </summary>
        public static string GetCertificateFingerprintSha256(X509Certificate cert)
        {
            X509Certificate2? loaded = null;
            X509Certificate2 x2 = cert as X509Certificate2 ?? (loaded = X509CertificateLoader.LoadCertificate(cert.GetRawCertData()));
            try
            {
                return Convert.ToHexString(x2.GetCertHash(HashAlgorithmName.SHA256));
            }
            finally
            {
                loaded?.Dispose();
            }
        }

        /// <summary>
        /// Strict supplemental validation for SslStream server certificates (validity start/end, key strength).
        /// </summary>
        public static bool IsAcceptableHostCertificate(X509Certificate cert)
        {
            X509Certificate2? loaded = null;
            try
            {
                X509Certificate2 x2 = cert as X509Certificate2 ?? (loaded = X509CertificateLoader.LoadCertificate(cert.GetRawCertData()));
                DateTime now = DateTime.UtcNow;
                // A NotBefore up to five minutes ahead is tolerated, but an expired certificate is
                // refused with no grace period.
                if (x2.NotBefore.ToUniversalTime() > now.AddMinutes(5) || x2.NotAfter.ToUniversalTime() < now)
                    return false;

                // Key strength guard (>= 2048 bits RSA or >= 256 bits ECDsa)
                using RSA? rsa = x2.GetRSAPublicKey();
                // Only RSA and ECDSA keys are recognised, and any other key type reaches the final
                // false. For example, a 1024-bit RSA key returns false before the ECDSA check
                // runs.
                if (rsa != null)
                    return rsa.KeySize >= 2048;

                using ECDsa? ecdsa = x2.GetECDsaPublicKey();
                if (ecdsa != null)
                    return ecdsa.KeySize >= 256;

                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                loaded?.Dispose();
            }
        }

        /// <summary>
        /// For example, a certificate ending in 20 days fails this check and gets replaced instead
        /// of being used until expiry.
        /// </summary>
        private static bool IsCertStillUsable(X509Certificate2 cert)
        {
            DateTime now = DateTime.UtcNow;

            // A host cert may only be reused if it really carries a private key.
            if (!cert.HasPrivateKey)
                return false;

            return cert.NotBefore.ToUniversalTime() <= now && cert.NotAfter.ToUniversalTime() > now.AddDays(30);
        }

        /// <summary>
        /// The same password is used in every attempt. The second Windows attempt runs after any
        /// exception from the first, and a failure there propagates to the caller.
        /// </summary>
        private static X509Certificate2 LoadPfxWithBestFlags(byte[] pfx, string password)
        {
            if (OperatingSystem.IsWindows())
            {
                // Windows: MachineKeySet first.
                // Falls back to UserKeySet on failure.
                try
                {
                    return X509CertificateLoader.LoadPkcs12(pfx, password,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                }
                catch
                {
                    return X509CertificateLoader.LoadPkcs12(pfx, password,
                        X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
                }
            }
            else
            {
                return X509CertificateLoader.LoadPkcs12(pfx, password, X509KeyStorageFlags.DefaultKeySet);
            }
        }

        private static void SaveProtectedPfx(byte[] pfxBytes, string targetPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(targetPath)!;
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                byte[] encryptedBytes = DpapiProtector.ProtectBytes(pfxBytes);
                // Writing a sibling .tmp file first means a failed write leaves any existing
                // target file untouched.
                string tmpPath = targetPath + ".tmp";
                File.WriteAllBytes(tmpPath, encryptedBytes);
                File.Move(tmpPath, targetPath, overwrite: true);
            }
            catch
            {
                // Best-effort persistence
            }
        }
    }
}
