/*
 * Tests for the security helpers: password hashing and generation, the host TLS certificate and
 * the rules for accepting one, device ID derivation, formatting and replacement, the audit log
 * line, the trusted host pin store and the remote path guard. Several tests work on shared on-disk
 * state under AppPaths. The device identity test puts back the IDs it changes in a finally block.
 * The pin store tests give each test instance its own temporary folder, which xUnit removes
 * through Dispose after that test. CertificateHelperTests.SelfSigned also supplies certificates to
 * the pin store tests and to the session tests.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IxraLix.Core.Common;
using IxraLix.Security;

namespace IxraLix.Tests;

public class PasswordHasherTests
{
    [Fact]
    public void VerifyAcceptsOnlyThePasswordItWasMadeFrom()
    {
        // Hashing the same password twice must give different strings, so each hash carries its
        // own randomness, and VerifyPassword must take that from the stored hash instead of
        // hashing again blindly.
        string hash = PasswordHasher.HashPassword("Gizli-123");

        Assert.True(PasswordHasher.VerifyPassword("Gizli-123", hash));
        // Verification is case-sensitive: changing only the first letter's case must fail.
        Assert.False(PasswordHasher.VerifyPassword("gizli-123", hash));
        Assert.False(PasswordHasher.VerifyPassword("", hash));
        // A stored hash that is not valid Base64 must make VerifyPassword return false rather than
        // throw.
        Assert.False(PasswordHasher.VerifyPassword("Gizli-123", "bozuk-hash!"));
        // Input that decodes as Base64 but has no valid hash inside must also be refused without
        // an exception.
        Assert.False(PasswordHasher.VerifyPassword("Gizli-123", Convert.ToBase64String(new byte[20])));
        Assert.NotEqual(hash, PasswordHasher.HashPassword("Gizli-123"));
        // An empty password gives an empty string, not a hash of the empty string.
        Assert.Equal("", PasswordHasher.HashPassword(""));
    }

    [Fact]
    public void GeneratedPasswordHoldsEveryClassAndAtLeastTwelveCharacters()
    {
        // A requested length below twelve is raised to twelve, so 4 yields exactly 12 characters,
        // while 20 is honoured as given.
        string password = PasswordHasher.GenerateStrongPassword(4);

        Assert.Equal(12, password.Length);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsDigit);
        // At least one character must come from this symbol set, alongside the upper-case,
        // lower-case and digit checks above.
        Assert.Contains(password, c => "!@#$%*?+-=".Contains(c));
        Assert.Equal(20, PasswordHasher.GenerateStrongPassword(20).Length);
    }
}

public class CertificateHelperTests
{
    /// <summary>
    /// Builds an RSA certificate valid from two days ago until daysLeft days from now, so a
    /// negative daysLeft gives one that has already expired.
    /// </summary>
    internal static X509Certificate2 SelfSigned(int rsaBits = 2048, int daysLeft = 30)
    {
        using var rsa = RSA.Create(rsaBits);
        return new CertificateRequest("CN=Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddDays(daysLeft));
    }

    [Fact]
    public void HostCertificateIsMadeStoredAndReused()
    {
        // A second call must return the same instance, so the first certificate is cached for the
        // rest of the process.
        var cert = CertificateHelper.GetOrCreateHostCertificate();

        Assert.True(cert.HasPrivateKey);
        Assert.True(CertificateHelper.IsAcceptableHostCertificate(cert));
        Assert.Same(cert, CertificateHelper.GetOrCreateHostCertificate());

        // Stored beside the machine-wide identity file, else in the data folder (the helper's own order).
        string stored = new[] { Path.GetDirectoryName(AppPaths.GlobalIdentityFilePath)!, AppPaths.BaseDataDirectory }
            .Select(dir => Path.Combine(dir, "host_tls.pfx.dat")).First(File.Exists);
        // The stored file holds the PKCS#12 export wrapped by DpapiProtector, so loading it means
        // unwrapping first and then opening it with the fixed export password; the reloaded copy
        // must keep the same thumbprint and public key pin.
        using var reloaded = X509CertificateLoader.LoadPkcs12(DpapiProtector.UnprotectBytes(File.ReadAllBytes(stored)), "landenia");
        Assert.Equal(cert.Thumbprint, reloaded.Thumbprint);
        Assert.Equal(CertificateHelper.GetPublicKeyPin(cert), CertificateHelper.GetPublicKeyPin(reloaded));
        // 64 characters is a SHA-256 digest (32 bytes) written as hex.
        Assert.Equal(64, CertificateHelper.GetCertificateFingerprintSha256(cert).Length);
        // The fingerprint depends only on the raw certificate bytes, so a plain X509Certificate
        // built from RawData gives the same value.
        Assert.Equal(CertificateHelper.GetCertificateFingerprintSha256(cert), CertificateHelper.GetCertificateFingerprintSha256(new X509Certificate(cert.RawData)));
    }

    [Fact]
    public void WeakOrExpiredCertificatesAreNotAcceptable()
    {
        // Acceptance refuses a 1024-bit RSA key and an expired certificate, but accepts an ECDSA
        // P-256 key, so non-RSA keys are allowed.
        using var weak = SelfSigned(rsaBits: 1024);
        using var expired = SelfSigned(daysLeft: -1);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var ecCert = new CertificateRequest("CN=Ec", ecdsa, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        Assert.False(CertificateHelper.IsAcceptableHostCertificate(weak));
        Assert.False(CertificateHelper.IsAcceptableHostCertificate(expired));
        Assert.True(CertificateHelper.IsAcceptableHostCertificate(ecCert));
    }
}

public class DeviceIdentityTests
{
    [Fact]
    public void IdsDerivedFromAFingerprintAreNineAndTwelveDigitsAndStable()
    {
        // Derivation is deterministic: the same fingerprint always yields the same 9-digit ID and
        // 12-digit backup ID, neither starting with zero, and another fingerprint yields another
        // ID.
        string id = DeviceIdentity.DeriveFallbackIdFromHwid("hwid-a");
        string backup = DeviceIdentity.DeriveFallbackBackupIdFromHwid("hwid-a");

        Assert.Matches("^[1-9][0-9]{8}$", id);
        Assert.Matches("^[1-9][0-9]{11}$", backup);
        Assert.Equal(id, DeviceIdentity.DeriveFallbackIdFromHwid("hwid-a"));
        Assert.Equal(backup, DeviceIdentity.DeriveFallbackBackupIdFromHwid("hwid-a"));
        Assert.NotEqual(id, DeviceIdentity.DeriveFallbackIdFromHwid("hwid-b"));
        // GenerateReadableId turns bytes into three groups of three digits.
        Assert.Matches("^[0-9]{3} [0-9]{3} [0-9]{3}$", DeviceIdentity.GenerateReadableId([1, 2, 3]));
    }

    [Fact]
    public void IdsAreFormattedInGroupsOfThree()
    {
        // Only 9- and 12-digit IDs are split into threes; other lengths such as "12345" come back
        // unchanged, and empty input gives a dash placeholder.
        Assert.Equal("123 456 789", DeviceIdentity.FormatId("123456789"));
        Assert.Equal("123 456 789 012", DeviceIdentity.FormatId("123456789012"));
        Assert.Equal("12345", DeviceIdentity.FormatId("12345"));
        Assert.Equal("--- --- ---", DeviceIdentity.FormatId(""));
        // Format12Id leaves an already grouped ID as it is, returns short input unchanged, and on
        // empty input gives a placeholder of three groups of four dashes.
        Assert.Equal("123 456 789 012", DeviceIdentity.Format12Id("123 456 789 012"));
        Assert.Equal("1234", DeviceIdentity.Format12Id("1234"));
        Assert.Equal("---- ---- ----", DeviceIdentity.Format12Id(""));
    }

    [Fact]
    public void ServerAssignedIdReplacesTheStoredOneOnlyWhenValid()
    {
        // DeviceIdentity.Current is shared by the process and written to disk, so the old IDs are
        // saved here and put back in the finally block.
        var identity = DeviceIdentity.Current;
        var (oldId, oldBackup) = (identity.RawDeviceId, identity.RawBackupDeviceId);
        try
        {
            // A 5-digit ID with a non-digit backup, and an ID containing a letter, must both be
            // ignored entirely and leave the stored IDs as they were.
            identity.SetServerAssignedId("12345", "abc");
            identity.SetServerAssignedId("12a456789");
            Assert.Equal((oldId, oldBackup), (identity.RawDeviceId, identity.RawBackupDeviceId));

            // Spaces are removed before storing: RawDeviceId holds "987654321", DeviceId regroups
            // it, and the backup is shown in groups of three.
            identity.SetServerAssignedId("987 654 321", "111222333444");
            Assert.Equal(("987654321", "987 654 321", "111 222 333 444"), (identity.RawDeviceId, identity.DeviceId, identity.FormattedBackupDeviceId));
            // The identity file starts with the raw ID and the raw backup ID, each followed by a
            // colon, before any further fields.
            Assert.StartsWith("987654321:111222333444:", File.ReadAllText(AppPaths.IdentityFilePath));

            // A fresh load must bring back both IDs and the same hardware fingerprint.
            var reloaded = DeviceIdentity.LoadOrGenerate();
            Assert.Equal(("987654321", "111222333444", identity.HardwareFingerprint), (reloaded.RawDeviceId, reloaded.RawBackupDeviceId, reloaded.HardwareFingerprint));

            // A machine-wide file that can't be written (here: held by another program) is not read back over the newer one.
            using (new FileStream(AppPaths.GlobalIdentityFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                identity.SetServerAssignedId("876543219");
            Assert.Equal("876543219", DeviceIdentity.LoadOrGenerate().RawDeviceId);
        }
        finally
        {
            // Puts back the IDs that were in place before the test.
            identity.SetServerAssignedId(oldId, oldBackup);
        }
    }
}

public class AuditLoggerTests
{
    [Fact]
    public void SessionLineIsAppendedToAuditLog()
    {
        string marker = Guid.NewGuid().ToString("N");
        // The random marker makes the appended line unique, so the last line of audit.log can be
        // matched to this call.
        AuditLogger.LogSession("Viewer PC", marker, "127.0.0.1:5000", "ViewOnly", "Connected");

        string line = File.ReadAllLines(Path.Combine(AppPaths.BaseDataDirectory, "audit.log")).Last();
        Assert.Contains($"Client: Viewer PC | DeviceID: {marker} | Endpoint: 127.0.0.1:5000 | Perms: ViewOnly | Status: Connected", line);
    }
}

public class TrustedHostPinStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so stored pins never carry over between tests.
    /// </summary>
    private readonly string _dir = TestSupport.NewTempDir();
    private readonly X509Certificate2 _hostA = CertificateHelperTests.SelfSigned();
    private readonly X509Certificate2 _hostB = CertificateHelperTests.SelfSigned();
    private string PinFile => Path.Combine(_dir, "trusted_devices.json");

    public void Dispose()
    {
        _hostA.Dispose();
        _hostB.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void PinIsLearnedMatchedAndMismatchedAndKeptAcrossInstances()
    {
        var store = new TrustedHostPinStore(PinFile);
        string pinA = CertificateHelper.GetPublicKeyPin(_hostA);
        string pinB = CertificateHelper.GetPublicKeyPin(_hostB);

        // An unknown host gives NewPinLearned with the presented pin and no pinned pin, but does
        // not write the file; only TrustPin stores a pin.
        Assert.Equal(PinVerificationStatus.NewPinLearned, store.VerifyCertificate("123 456 789", _hostA, null, out var presented, out var pinned));
        Assert.Equal((pinA, (string?)null), (presented, pinned));
        Assert.False(File.Exists(PinFile));

        // The pin is stored under "123456789" and then found under "123 456 789", so host keys are
        // normalized by removing spaces.
        store.TrustPin("123456789", _hostA);
        Assert.Equal(PinVerificationStatus.ValidMatch, store.VerifyCertificate("123 456 789", _hostA, null, out _, out _));
        // Another certificate under the same key gives PinMismatch, reporting host B's pin as
        // presented and host A's pin as pinned.
        Assert.Equal(PinVerificationStatus.PinMismatch, store.VerifyCertificate("123456789", _hostB, null, out presented, out pinned));
        Assert.Equal((pinB, pinA), (presented, pinned));

        // A new store on the same file must load the saved pin, while a different key is still
        // unknown.
        var again = new TrustedHostPinStore(PinFile);
        Assert.Equal(PinVerificationStatus.ValidMatch, again.VerifyCertificate("123456789", _hostA, null, out _, out _));
        Assert.Equal(PinVerificationStatus.NewPinLearned, again.VerifyCertificate("987654321", _hostA, null, out _, out _));
    }

    [Fact]
    public void ExpectedPinWinsOverTheStoredOneAndBadCertificatesAreRefused()
    {
        var store = new TrustedHostPinStore(PinFile);
        store.TrustPin("host:6565", _hostA);
        string pinB = CertificateHelper.GetPublicKeyPin(_hostB);

        // A non-null expected pin replaces the stored one: host B passes although host A is
        // stored, and host A fails with the expected pin reported as pinned.
        Assert.Equal(PinVerificationStatus.ValidMatch, store.VerifyCertificate("host:6565", _hostB, pinB, out _, out _));
        Assert.Equal(PinVerificationStatus.PinMismatch, store.VerifyCertificate("host:6565", _hostA, pinB, out _, out var pinned));
        Assert.Equal(pinB, pinned);

        using var expired = CertificateHelperTests.SelfSigned(daysLeft: -1);
        // The expired certificate gets UnacceptableCertificate rather than PinMismatch, so the
        // certificate is checked before any pin comparison.
        Assert.Equal(PinVerificationStatus.UnacceptableCertificate, store.VerifyCertificate("host:6565", expired, null, out _, out _));
    }
}

public class RemotePathGuardTests
{
    /// <summary>
    /// Root is the root of the temp path's volume, the path that delete and rename must refuse.
    /// </summary>
    private static readonly string Dir = Path.Combine(Path.GetTempPath(), "guard");
    private static readonly string Root = Path.GetPathRoot(Path.GetTempPath())!;

    [Fact]
    public void PathsMustBeAbsoluteAndAreMadeFull()
    {
        // Given "Dir/a/../b/", the ".." is collapsed and the trailing separator dropped, giving
        // "Dir/b".
        Assert.True(RemotePathGuard.TryValidateBrowseDirectory(Path.Combine(Dir, "a", "..", "b") + Path.DirectorySeparatorChar, out var full, out _));
        Assert.Equal(Path.Combine(Dir, "b"), full);
        Assert.True(RemotePathGuard.TryValidateDownloadFile(Path.Combine(Dir, "f.txt"), out full, out _));
        Assert.Equal(Path.Combine(Dir, "f.txt"), full);

        // A relative path is refused with a null full path and a non-empty reason; an empty
        // download path is refused as well.
        Assert.False(RemotePathGuard.TryValidateBrowseDirectory(Path.Combine("..", "etc"), out full, out var reason));
        Assert.Null(full);
        Assert.False(string.IsNullOrEmpty(reason));
        Assert.False(RemotePathGuard.TryValidateDownloadFile("", out _, out reason));
        Assert.False(string.IsNullOrEmpty(reason));
    }

    [Fact]
    public void UploadsAndNewFoldersTakeOnlyPlainNames()
    {
        // An empty target folder falls back to AppPaths.DownloadsDirectory, while a relative
        // folder is refused.
        Assert.True(RemotePathGuard.TryValidateUploadTarget("", "rapor.pdf", out var target, out var name, out _));
        Assert.Equal((AppPaths.DownloadsDirectory, "rapor.pdf"), (target, name));
        Assert.True(RemotePathGuard.TryValidateUploadTarget(Dir, "rapor.pdf", out target, out _, out _));
        Assert.Equal(Dir, target);
        Assert.False(RemotePathGuard.TryValidateUploadTarget("goreli", "rapor.pdf", out _, out _, out _));

        // Upload names and new folder names must be plain: empty, whitespace, "." and "..", either
        // separator, and an embedded NUL are each refused.
        foreach (var bad in new[] { "", " ", ".", "..", "a/b", @"a\b", "a\0b" })
        {
            Assert.False(RemotePathGuard.TryValidateUploadTarget(Dir, bad, out _, out _, out var reason), bad);
            Assert.False(string.IsNullOrEmpty(reason));
            Assert.False(RemotePathGuard.TryValidateCreateDirectory(Dir, bad, out _, out _), bad);
        }

        // Spaces and non-ASCII letters are allowed in a folder name.
        Assert.True(RemotePathGuard.TryValidateCreateDirectory(Dir, "yeni klasör", out var created, out _));
        Assert.Equal(Path.Combine(Dir, "yeni klasör"), created);
        Assert.False(RemotePathGuard.TryValidateCreateDirectory("goreli", "yeni", out _, out _));
    }

    [Fact]
    public void DeleteAndRenameStayOffRootsAndRenameStaysInItsFolder()
    {
        // Deleting a file inside a folder is allowed, but a volume root is refused with a null
        // path and a reason.
        Assert.True(RemotePathGuard.TryValidateDelete(Path.Combine(Dir, "x.txt"), out var deleted, out _));
        Assert.Equal(Path.Combine(Dir, "x.txt"), deleted);
        Assert.False(RemotePathGuard.TryValidateDelete(Root, out deleted, out var reason));
        Assert.Null(deleted);
        Assert.False(string.IsNullOrEmpty(reason));

        // Rename keeps the file in its own folder; a new name containing "..", a root source and a
        // relative source are each refused.
        Assert.True(RemotePathGuard.TryValidateRename(Path.Combine(Dir, "x.txt"), "y.txt", out var oldPath, out var newPath, out _));
        Assert.Equal((Path.Combine(Dir, "x.txt"), Path.Combine(Dir, "y.txt")), (oldPath, newPath));
        Assert.False(RemotePathGuard.TryValidateRename(Path.Combine(Dir, "x.txt"), Path.Combine("..", "y.txt"), out _, out _, out _));
        Assert.False(RemotePathGuard.TryValidateRename(Root, "y", out _, out _, out _));
        Assert.False(RemotePathGuard.TryValidateRename("x.txt", "y.txt", out _, out _, out _));
    }
}
