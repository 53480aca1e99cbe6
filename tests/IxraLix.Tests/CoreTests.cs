/*
 * xUnit tests for the core services: settings persistence and password migration, the address
 * book, blocked devices, localization, and the AppPaths, DpapiProtector and SingleInstanceGuard
 * helpers. The settings tests and one address-book test work in throwaway temp folders. The
 * address book, blocked-device and localization tests use process-wide static services and the
 * real data paths, so they restore the state they change: they save an empty book first, put back
 * the blocked-devices file and its cache, and switch back to English in Dispose.
 */
using System.Globalization;
using System.Text.Json;
using IxraLix.Core.Common;
using IxraLix.Core.Configuration;
using IxraLix.Core.Localization;
using IxraLix.Core.Models;

namespace IxraLix.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so every test gets its own temp folder, and Dispose
/// removes that folder recursively.
/// </summary>
public class SettingsServiceTests : IDisposable
{
    private readonly string _dir = TestSupport.NewTempDir();
    private string SettingsPath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SavedSettingsLoadBackWithThePasswordProtected()
    {
        var settings = new AppSettings { ListenPort = 7100, AllowedIpList = "10.0.0.*", UnattendedPasswordPlain = "Gizli-Sifre", SelectedMonitorIndex = 1 };
        SettingsService.SaveSettingsToPath(settings, SettingsPath);

        string json = File.ReadAllText(SettingsPath);
        // The plain password property must not be serialized, and the secret text must not appear
        // anywhere in the file, so it is stored only in protected form.
        Assert.DoesNotContain("\"UnattendedPasswordPlain\"", json);
        Assert.DoesNotContain("Gizli-Sifre", json);

        var loaded = SettingsService.LoadSettingsFromPath(SettingsPath);
        Assert.Equal((7100, "10.0.0.*", "Gizli-Sifre", 1), (loaded.ListenPort, loaded.AllowedIpList, loaded.UnattendedPasswordPlain, loaded.SelectedMonitorIndex));
        // After loading, the protected form is still present next to the decrypted plain value.
        Assert.True(DpapiProtector.IsProtected(loaded.UnattendedPasswordEncrypted));
    }

    [Fact]
    public void LegacyPlainPasswordIsMigratedAndLocalhostUrlReset()
    {
        // Writes the legacy layout: a plain password property and a localhost signaling URL.
        File.WriteAllText(SettingsPath, """{ "UnattendedPasswordPlain": "Eski-Sifre", "SignalingServerUrl": "http://localhost:8080", "ListenPort": 7200 }""");

        var loaded = SettingsService.LoadSettingsFromPath(SettingsPath);

        // Loading yields the old password and port, and the localhost URL is replaced by the value
        // this test expects.
        Assert.Equal(("Eski-Sifre", 7200, "https://signal.example/api"), (loaded.UnattendedPasswordPlain, loaded.ListenPort, loaded.SignalingServerUrl));
        // Loading also rewrote the file: the plain property is gone, and the encrypted property
        // decrypts back to the old password.
        var stored = JsonDocument.Parse(File.ReadAllText(SettingsPath)).RootElement;
        Assert.False(stored.TryGetProperty("UnattendedPasswordPlain", out _));
        Assert.Equal("Eski-Sifre", DpapiProtector.UnprotectString(stored.GetProperty("UnattendedPasswordEncrypted").GetString()));
        Assert.Equal("https://signal.example/api", stored.GetProperty("SignalingServerUrl").GetString());
        // A second load of the migrated file must still give the password, which shows the
        // rewritten file is readable.
        Assert.Equal("Eski-Sifre", SettingsService.LoadSettingsFromPath(SettingsPath).UnattendedPasswordPlain);
    }

    [Fact]
    public void UnreadableFileGivesTheDefaults()
    {
        // Malformed JSON that cannot be parsed.
        File.WriteAllText(SettingsPath, "{ bozuk");

        var loaded = SettingsService.LoadSettingsFromPath(SettingsPath);

        var defaults = new AppSettings();
        // A freshly constructed AppSettings supplies the expected defaults.
        Assert.Equal((defaults.ListenPort, defaults.SignalingServerUrl, defaults.UnattendedPasswordPlain), (loaded.ListenPort, loaded.SignalingServerUrl, loaded.UnattendedPasswordPlain));
        Assert.Equal(defaults.ListenPort, SettingsService.LoadSettingsFromPath(SettingsPath).ListenPort);
        // The unreadable file is left exactly as it was and is not overwritten with defaults.
        Assert.Equal("{ bozuk", File.ReadAllText(SettingsPath));
    }
}

public class AddressBookServiceTests
{
    [Fact]
    public void AddUpdateFavouriteAndRemoveWithPasswordsProtectedAtRest()
    {
        // The service is static and works on AppPaths.AddressBookFilePath, so the test starts from
        // an empty book instead of whatever an earlier run left behind.
        AddressBookService.SaveAll(new List<AddressBookEntry>());
        AddressBookService.AddOrUpdate("123 456 789", "Ofis", "ilk-sifre", "not 1");
        AddressBookService.AddOrUpdate("123456789", "", "", "");
        var entry = Assert.Single(AddressBookService.GetAll());
        Assert.Equal(("123456789", "Ofis", "ilk-sifre", "not 1"), (entry.DeviceId, entry.Alias, entry.Password, entry.Notes));

        // Non-empty values do replace the stored ones.
        AddressBookService.AddOrUpdate("123456789", "Ev", "yeni-sifre", "not 2");
        AddressBookService.ToggleFavorite("123 456 789");
        // Reading through LoadFromPath checks what actually reached the file, not just the
        // service's view.
        entry = Assert.Single(AddressBookService.LoadFromPath(AppPaths.AddressBookFilePath));
        Assert.Equal(("Ev", "yeni-sifre", "not 2", true), (entry.Alias, entry.Password, entry.Notes, entry.IsFavorite));
        // Plain deserialization skips the service's decryption, so Password here is the stored
        // form.
        var atRest = JsonSerializer.Deserialize<List<AddressBookEntry>>(File.ReadAllText(AppPaths.AddressBookFilePath))!;
        Assert.True(DpapiProtector.IsProtected(atRest[0].Password));

        // Adding with only an ID gives an alias that the test expects to end with the ID's last
        // three digits.
        AddressBookService.AddOrUpdate("987654321");
        Assert.Equal("Cihaz-321", AddressBookService.GetAll()[0].Alias);
        // Removal also accepts the spaced form, and after both removals the book is empty.
        AddressBookService.Remove("123 456 789");
        AddressBookService.Remove("987654321");
        Assert.Empty(AddressBookService.GetAll());
    }

    [Fact]
    public void PlainPasswordInTheFileIsMigratedAndAnUnreadableFileIsKept()
    {
        string dir = TestSupport.NewTempDir();
        string path = Path.Combine(dir, "address_book.json");
        // A legacy file whose password is plain text.
        File.WriteAllText(path, """[{ "DeviceId": "555666777", "Alias": "Eski", "Password": "duz-sifre" }]""");

        // Loading returns the plain password and, as the next two lines check, rewrites the file
        // with it protected.
        Assert.Equal("duz-sifre", Assert.Single(AddressBookService.LoadFromPath(path)).Password);
        var atRest = JsonSerializer.Deserialize<List<AddressBookEntry>>(File.ReadAllText(path))!;
        Assert.True(DpapiProtector.IsProtected(atRest[0].Password));
        Assert.Equal("duz-sifre", AddressBookService.LoadFromPath(path)[0].Password);

        File.WriteAllText(path, "[ bozuk");
        // Unlike the settings service, a malformed address book throws JsonException, and the file
        // is left untouched.
        Assert.ThrowsAny<JsonException>(() => AddressBookService.LoadFromPath(path));
        Assert.Equal("[ bozuk", File.ReadAllText(path));
        Directory.Delete(dir, true);
    }
}

public class BlockedDevicesServiceTests
{
    [Fact]
    public void BlockIsBlockedAndUnblockAndAnUnreadableListIsKept()
    {
        BlockedDevicesService.BlockDevice("555 666 777", "Yabancı PC");

        Assert.True(BlockedDevicesService.IsBlocked("555666777"));
        // Outer and inner spaces are ignored, and an empty ID is never reported as blocked.
        Assert.True(BlockedDevicesService.IsBlocked(" 555 666 777 "));
        Assert.False(BlockedDevicesService.IsBlocked(""));
        var entry = BlockedDevicesService.GetAll().Single(e => e.DeviceId == "555666777");
        Assert.Equal("Yabancı PC", entry.DeviceName);
        // The ID is written to disk in its normalized form.
        Assert.Contains("555666777", File.ReadAllText(AppPaths.BlockedDevicesFilePath));

        BlockedDevicesService.UnblockDevice("555 666 777");
        Assert.False(BlockedDevicesService.IsBlocked("555666777"));

        // An unreadable list is not taken for an empty one and saved over.
        string path = AppPaths.BlockedDevicesFilePath;
        // Relies on the private static field name "_cachedEntries"; if that name changes, GetField
        // returns null and SetValue throws NullReferenceException.
        var cache = typeof(BlockedDevicesService).GetField("_cachedEntries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        string saved = File.ReadAllText(path);
        File.WriteAllText(path, "[ bozuk");
        // Clearing the cache forces the next call to read the damaged file.
        cache.SetValue(null, null); // as at a start: nothing read yet
        try
        {
            // Blocking must throw instead of treating the unreadable list as empty and saving over
            // it.
            Assert.ThrowsAny<JsonException>(() => BlockedDevicesService.BlockDevice("123456789"));
            Assert.Equal("[ bozuk", File.ReadAllText(path));
        }
        finally
        {
            // Restores the file and clears the cache again, so later code reads the restored list.
            File.WriteAllText(path, saved);
            cache.SetValue(null, null);
        }
    }
}

public class LocalizationManagerTests : IDisposable
{
    /// <summary>
    /// The language is static state shared across tests, so English is set back after each one.
    /// </summary>
    public void Dispose() => LocalizationManager.InitializeLanguage("en");

    [Fact]
    public void SetLanguageIsUsedAndRaisesLanguageChangedOnlyOnARealChange()
    {
        LocalizationManager.InitializeLanguage("en");
        int changes = 0;
        Action onChange = () => changes++;
        LocalizationManager.LanguageChanged += onChange;
        try
        {
            // "de-DE" is reduced to "de", and setting "de" again is not a change, so the count
            // stays at 1.
            LocalizationManager.SetLanguage("de-DE");
            LocalizationManager.SetLanguage("de");
            Assert.Equal(("de", "Akzeptieren", 1), (LocalizationManager.CurrentLanguage, LocalizationManager.Get("Accept"), changes));

            // An unsupported code falls back to "en", which is a real change and brings the count
            // to 2.
            LocalizationManager.SetLanguage("xx");
            Assert.Equal(("en", "Accept", 2), (LocalizationManager.CurrentLanguage, LocalizationManager.Get("Accept"), changes));
        }
        finally
        {
            LocalizationManager.LanguageChanged -= onChange;
        }
    }

    [Fact]
    public void GetFallsBackToTheKeyAndFormatsItsArguments()
    {
        // An upper-case code is stored lower-cased.
        LocalizationManager.InitializeLanguage("TR");
        Assert.Equal("tr", LocalizationManager.CurrentLanguage);
        Assert.Equal("Dinleniyor: 6565 (Port)", LocalizationManager.Get("ListeningOn", 6565));
        // A missing key comes back as the key itself.
        Assert.Equal("NoSuchKey", LocalizationManager.Get("NoSuchKey"));
        // A key whose placeholder index has no matching argument is returned unformatted instead
        // of throwing FormatException.
        Assert.Equal("Bad {1} format", LocalizationManager.Get("Bad {1} format", "only one"));
        // With no arguments, the stored template keeps its placeholder.
        Assert.Equal("Otomatik ret: {0} sn", LocalizationManager.Get("AutoRejectTimer"));
    }

    [Fact]
    public void UnsupportedSavedLanguageIsDetectedFromTheCulture()
    {
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
            string installed = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            LocalizationManager.InitializeLanguage("xx");
            // The expected result depends on the machine: the installed UI language if it is one
            // of the five supported codes, otherwise "ru" from the current UI culture set above.
            Assert.Equal(new[] { "en", "tr", "de", "ru", "zh" }.Contains(installed) ? installed : "ru", LocalizationManager.CurrentLanguage);
        }
        finally
        {
            CultureInfo.CurrentUICulture = saved;
        }
    }
}

public class CommonTests
{
    [Fact]
    public void DataFilesLiveInTheProgramsDataFolder()
    {
        // Data lives in a "data" folder next to the test binaries, and the logs folder must
        // already exist after AppPaths is used.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "data"), AppPaths.BaseDataDirectory);
        Assert.True(Directory.Exists(AppPaths.LogsDirectory));
        Assert.Equal(AppPaths.BaseDataDirectory, Path.GetDirectoryName(AppPaths.SettingsFilePath));
    }

    [Fact]
    public void DpapiProtectorRoundTrips()
    {
        string protectedText = DpapiProtector.ProtectString("gizli ✓");
        Assert.True(DpapiProtector.IsProtected(protectedText));
        // Protecting text that is already protected returns it unchanged instead of wrapping it
        // twice.
        Assert.Equal(protectedText, DpapiProtector.ProtectString(protectedText));
        Assert.Equal("gizli ✓", DpapiProtector.UnprotectString(protectedText));
        // Text without the protected form passes through UnprotectString unchanged.
        Assert.Equal("düz", DpapiProtector.UnprotectString("düz"));
        // The prefix followed by an invalid body gives an empty string instead of an exception.
        Assert.Equal("", DpapiProtector.UnprotectString(DpapiProtector.Prefix + "%%%"));
        Assert.Equal("", DpapiProtector.ProtectString(null));
        Assert.Equal(new byte[] { 1, 2, 3 }, DpapiProtector.UnprotectBytes(DpapiProtector.ProtectBytes([1, 2, 3])));
    }

    [Fact]
    public void OnlyOneInstanceHoldsTheGuard()
    {
        // While the first guard is alive a second one is refused; both are disposed at the end of
        // the block, so a third guard made afterwards gets the slot again.
        using (var first = new SingleInstanceGuard())
        {
            Assert.True(first.IsOnlyInstance);
            using var second = new SingleInstanceGuard();
            Assert.False(second.IsOnlyInstance);
        }

        using var afterRelease = new SingleInstanceGuard();
        Assert.True(afterRelease.IsOnlyInstance);
    }
}
