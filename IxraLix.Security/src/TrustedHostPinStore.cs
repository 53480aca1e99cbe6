/*
 * Checks a host certificate's public-key pin against a known pin and records pins on first use in
 * a JSON file. VerifyCertificate first lets CertificateHelper reject the certificate, then
 * compares the presented pin with a caller-supplied pin or, if none is given, with the pin stored
 * under the normalized host key. An unknown host yields NewPinLearned without saving anything, so
 * the caller must call TrustPin to keep it. Both methods share one lazily loaded dictionary under
 * one lock, and Default hands out a single shared instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using IxraLix.Core.Common;

namespace IxraLix.Security
{
    /// <summary>
    /// NewPinLearned only reports that no pin was stored for the host; nothing is written until
    /// TrustPin is called.
    /// </summary>
    public enum PinVerificationStatus
    {
        ValidMatch,
        NewPinLearned,
        PinMismatch,
        UnacceptableCertificate
    }

    /// <summary>
    /// Trust-on-first-use store of host public key pins (SHA-256 of SubjectPublicKeyInfo), keyed by device ID or host:port.
    /// </summary>
    public class TrustedHostPinStore
    {
        private static TrustedHostPinStore? _default;
        private static readonly object _defaultLock = new();
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        private readonly string _filePath;
        private readonly object _lock = new();
        /// <summary>
        /// Stays null until the first LoadPins call, then is kept for the life of the instance, so
        /// later changes to the file by anything else are not seen.
        /// </summary>
        private Dictionary<string, string>? _pins;

        public static TrustedHostPinStore Default
        {
            get
            {
                lock (_defaultLock)
                {
                    // The lock makes concurrent first calls get the same instance, built with the
                    // path from AppPaths.
                    return _default ??= new TrustedHostPinStore(AppPaths.TrustedDevicesFilePath);
                }
            }
        }

        public TrustedHostPinStore(string filePath)
        {
            _filePath = filePath;
        }

        public static string NormalizeHostKey(string hostKey)
        {
            // Every space is removed, not just outer ones, so " 123 456 789 " becomes "123456789";
            // a null key becomes an empty key.
            return (hostKey ?? "").Replace(" ", "").Trim();
        }

        public PinVerificationStatus VerifyCertificate(string hostKey, X509Certificate certificate, string? expectedPin, out string presentedPin, out string? pinnedPin)
        {
            presentedPin = "";
            pinnedPin = null;
            if (!CertificateHelper.IsAcceptableHostCertificate(certificate))
                return PinVerificationStatus.UnacceptableCertificate;

            presentedPin = CertificateHelper.GetPublicKeyPin(certificate);
            // A caller-supplied pin takes precedence and the stored pins are not read; it is only
            // trimmed, and the ordinal comparison below makes case significant.
            if (!string.IsNullOrWhiteSpace(expectedPin))
            {
                pinnedPin = expectedPin.Trim();
            }
            else
            {
                lock (_lock)
                {
                    // On a miss TryGetValue leaves pinnedPin null.
                    if (!LoadPins().TryGetValue(NormalizeHostKey(hostKey), out pinnedPin))
                        return PinVerificationStatus.NewPinLearned;
                }
            }

            return string.Equals(pinnedPin, presentedPin, StringComparison.Ordinal)
                ? PinVerificationStatus.ValidMatch
                : PinVerificationStatus.PinMismatch;
        }

        public void TrustPin(string hostKey, X509Certificate certificate)
        {
            string pin = CertificateHelper.GetPublicKeyPin(certificate);
            lock (_lock)
            {
                var pins = LoadPins();
                // Replaces any earlier pin for the host, so trusting again after a PinMismatch
                // overwrites the old pin.
                pins[NormalizeHostKey(hostKey)] = pin;
                try
                {
                    // If the write fails, the pin is still trusted by this instance through the
                    // in-memory dictionary, but it is gone after a restart.
                    File.WriteAllText(_filePath, JsonSerializer.Serialize(pins, JsonOptions));
                }
                catch { }
            }
        }

        private Dictionary<string, string> LoadPins()
        {
            if (_pins != null)
                return _pins;

            try
            {
                if (File.Exists(_filePath))
                    _pins = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_filePath), JsonOptions);
            }
            catch { }

            return _pins ??= new Dictionary<string, string>();
        }
    }
}
