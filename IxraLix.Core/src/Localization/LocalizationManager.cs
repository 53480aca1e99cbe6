/*
 * Picks one of five interface languages and turns a text key into display text in that language,
 * optionally filling `{0}`-style placeholders. A static constructor chooses the starting language.
 * It uses a stored setting if that setting is supported, otherwise the installed or current UI
 * culture, otherwise English. `SetLanguage` switches the language later and raises
 * `LanguageChanged` so listeners can refresh their text. `Get` (and its `T` shortcut) reads
 * `CurrentLanguage` on every call. It looks the key up in that language's table, falls back to
 * English and then to the key itself, and formats the result only when arguments are supplied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxraLix.Core.Localization
{
    /// <summary>
    /// A static class, so all state lives in static fields shared by every caller. The static field
    /// initializers, including all the string tables, run before the static constructor body. That
    /// is why `InitializeLanguage` can already consult `SupportedLanguages` when the constructor
    /// calls it.
    /// </summary>
    public static class LocalizationManager
    {
        /// <summary>
        /// Uses a case-insensitive comparer, so a saved setting of "TR" or "De" counts as
        /// supported. `InitializeLanguage` then lowercases the accepted value before storing it, so
        /// `CurrentLanguage` itself stays lowercase. `SetLanguage` does not consult this set; it
        /// keeps its own hard-coded prefix checks.
        /// </summary>
        private static readonly HashSet<string> SupportedLanguages = new(StringComparer.OrdinalIgnoreCase) { "en", "tr", "de", "ru", "zh" };

        /// <summary>
        /// Always holds a lowercase two-letter code. `InitializeLanguage` lowercases what it stores
        /// and `SetLanguage` assigns literal codes. The "en" initializer is overwritten by the
        /// static constructor before any outside caller can read the property. The private setter
        /// limits changes to `InitializeLanguage` and `SetLanguage`.
        /// </summary>
        public static string CurrentLanguage { get; private set; } = "en";

        /// <summary>
        /// These flags use exact, case-sensitive string equality. They rely on `CurrentLanguage`
        /// always being stored lowercased; an upper-case code would make all of them false.
        /// </summary>
        public static bool IsTurkish => CurrentLanguage == "tr";
        public static bool IsGerman => CurrentLanguage == "de";
        public static bool IsRussian => CurrentLanguage == "ru";
        public static bool IsChinese => CurrentLanguage == "zh";

        /// <summary>
        /// Raised only by `SetLanguage`, and only when the language actually changes.
        /// `InitializeLanguage` assigns `CurrentLanguage` without raising it, including when it is
        /// called again later with a saved setting. Handlers run synchronously on the thread that
        /// called `SetLanguage`, after the new value is already stored. A handler that calls `Get`
        /// therefore receives text in the new language.
        /// </summary>
        public static event Action? LanguageChanged;

        /// <summary>
        /// The English table is the fallback for every other language. `Get` uses it whenever the
        /// selected language's table has no entry for a key, so a key added here appears in English
        /// until it is added to the other tables. Entries containing `{0}` expect one argument
        /// through `Get`'s `args`. Values ending in a space, such as "LastConnected" or the
        /// security footer, read as prefixes that callers append text to.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishStrings = new()
        {
            ["AppTitle"] = "IxraLix v1.2 Professional - Next-Gen Remote Desktop",
            ["BrandName"] = "IxraLix",
            ["BrandSubtitle"] = "Ultra Fast Remote Desktop",
            ["TopHeaderTitle"] = "Remote Desktop Connection Center",
            ["TopHeaderSubtitle"] = "Direct, secure peer-to-peer control with permanent 9 & 12 digit hardware ID",

            // Navigation
            ["NavConnect"] = "⚡  Connect & Work",
            ["NavAddressBook"] = "🖥️  Saved Devices",
            ["NavBlockedDevices"] = "🚫  Blocked Devices",
            ["NavSettings"] = "⚙️  Advanced Settings",
            ["NavActivityLog"] = "📜  Activity Log",

            // This Computer Card
            ["ThisComputerTitle"] = "THIS COMPUTER (HOST DEVICE)",
            ["MyPrimaryIdLabel"] = "Permanent 9-Digit Device ID",
            ["MyBackupIdLabel"] = "Backup Connection ID (12-Digit Global):",
            ["CopyButton"] = "Copy",
            ["Copied"] = "Copied!",
            ["StatusConnected"] = "Permanent ID Active (Connected to Central Server)",
            ["StatusOffline"] = "Offline Mode (Local ID Active)",
            ["StatusConnecting"] = "Connecting to Central Server...",
            ["DefaultPermissions"] = "Default Connection Permissions",
            ["PermInput"] = "Full Mouse & Keyboard Control",
            ["PermClipboard"] = "Clipboard Synchronization (Copy/Paste)",
            ["PermAudio"] = "Remote Audio Streaming (WASAPI)",
            ["PermBlockInput"] = "Allow Locking Local Input (Privacy Mode)",
            ["PasswordLabel"] = "Remote Password:",
            ["PasswordChange"] = "🔄 Change",
            ["PasswordHint"] = "Anyone with this password can start a session without waiting for confirmation.",

            // Connect Card
            ["ConnectTitle"] = "CONNECT TO REMOTE MACHINE",
            ["EnterTargetId"] = "Enter 9 or 12-Digit Device ID:",
            ["RemotePasswordPlaceholder"] = "Remote Password (Leave blank for prompted confirmation):",
            ["RemotePasswordLabel"] = "Remote Password:",
            ["ConnectButton"] = "Connect →",
            ["Connecting"] = "Connecting...",
            ["RecentChipsTitle"] = "Quick Access (Recent Devices)",
            ["NoRecentDevices"] = "No recent connections registered yet.",

            // Log
            ["LiveLogTitle"] = "Live System Activity Log",
            ["ListeningStatus"] = "Listening: {0}",
            ["SecurityFooter"] = "IxraLix Enterprise Security | 256-bit AES | Design: ",

            // Address Book
            ["AddressBookTitle"] = "Saved Devices",
            ["AddressBookSubtitle"] = "Save frequently accessed computers with ID and password for 1-click instant connection.",
            ["BtnNewDevice"] = "+ Add New Device",
            ["SearchDevicePlaceholder"] = "Search by ID, name, or alias...",
            ["NoSavedDevices"] = "No saved devices found. Click '+ Add New Device' to add one.",
            ["LastConnection"] = "Last Connected: ",
            ["NeverConnected"] = "Never",
            ["BtnConnect"] = "Connect →",
            ["BtnEdit"] = "Edit",
            ["BtnDelete"] = "Delete",

            // Blocked
            ["BlockedTitle"] = "Blocked Devices",
            ["BlockedSubtitle"] = "List of devices blocked from connecting. You can unblock them at any time.",
            ["NoBlockedDevices"] = "No blocked devices. Any incoming connection with valid credentials will be processed.",
            ["ColDeviceId"] = "Device ID",
            ["ColDeviceName"] = "Device Name",
            ["ColBlockedAt"] = "Blocked Date",
            ["ColActions"] = "Action",
            ["BtnUnblock"] = "Unblock",

            // Settings
            ["SettingsTitle"] = "Advanced Settings",
            ["SettingsSubtitle"] = "Language, network, visual quality, and display preferences",
            ["LanguageSettingTitle"] = "Interface Language",
            ["LanguageSettingSubtitle"] = "Select your preferred application language. Changes take effect instantly.",
            ["PortSettingTitle"] = "Custom Port Management (No RDP 3389 Conflict)",
            ["PortSettingSubtitle"] = "Configure TCP port for incoming connections. Default is 6565.",
            ["PortTestButton"] = "Test & Apply Port",
            ["ColorThemeTitle"] = "Interface Theme Color",
            ["ColorThemeSubtitle"] = "Instantly change accent color from 10 Metro color palettes.",
            ["PerformanceTitle"] = "Video Streaming & Performance",
            ["FpsLabel"] = "Target FPS (Frame Rate):",
            ["QualityLabel"] = "Image Compression Quality:",
            ["Fps30"] = "30 FPS (Low Bandwidth)",
            ["Fps60"] = "60 FPS (Standard Smooth)",
            ["Fps90"] = "90 FPS (High Refresh)",
            ["Fps120"] = "120 FPS (Ultra Smooth / Pro)",
            ["Fps144"] = "144 FPS (E-Sports / High Hz)",
            ["Fps240"] = "240 FPS (Gigabit Fiber / Max)",
            ["QualityStandard"] = "Standard (60% Quality)",
            ["QualityHigh"] = "High (75% Quality - Recommended)",
            ["QualityUltra"] = "Ultra (90% Quality)",
            ["AudioSettingTitle"] = "Input & Audio Management",
            ["KeyboardHookTitle"] = "Advanced Keyboard Shortcuts",
            ["AudioSettingCheck"] = "Remote System Audio Streaming (WASAPI Loopback)",
            ["KeyboardHookCheck"] = "Low-Level Keyboard Hook Mode (Capture Alt+Tab, Win keys)",

            // Logs
            ["LogsTitle"] = "Activity Log",
            ["LogsSubtitle"] = "History of connections, authorizations, and file transfers.",
            ["BtnClearLogs"] = "Clear Logs",
            ["ColTime"] = "Timestamp",
            ["ColType"] = "Type",
            ["ColDetails"] = "Event Details",

            // Dialogs & Prompts
            ["Yes"] = "Yes",
            ["No"] = "No",
            ["OK"] = "OK",
            ["Cancel"] = "Cancel",
            ["Save"] = "Save",
            ["Confirm"] = "Confirmation",
            ["InputPrompt"] = "Input",
            ["EnterNewPassword"] = "Enter new remote access password:",
            ["ChangePasswordTitle"] = "Change Remote Password",
            ["PasswordUpdated"] = "Remote password successfully updated.",
            ["InvalidId"] = "Please enter a valid 9 or 12 digit Device ID.",
            ["ConnectionFailed"] = "Connection Failed",
            ["DeviceNotFound"] = "No device found matching ID ({0}).",
            ["WrongPassword"] = "Incorrect remote password. Connection rejected by the target machine.",
            ["WrongPasswordTitle"] = "Password Authentication Failed",
            ["TargetOffline"] = "Target device ({0}) is currently offline.",
            ["DeleteConfirm"] = "Are you sure you want to delete device '{0}' from Saved Devices?",
            ["DeleteTitle"] = "Delete Device Confirmation",
            ["UnblockConfirm"] = "Unblock device '{0}'?",
            ["AddDeviceTitle"] = "Save New Device",
            ["EditDeviceTitle"] = "Edit Saved Device",
            ["DeviceDialogMessage"] = "Enter 9 or 12-digit Device ID, Remote Password, and Optional Name:",
            ["InputDeviceIdLabel"] = "Device ID (9 or 12 digits):",
            ["InputPasswordLabel"] = "Remote Password:",
            ["InputAliasLabel"] = "Device Name / Alias (e.g. Office PC):",
            ["IncomingConnection"] = "Incoming Connection Request",
            ["IncomingSubtext"] = "A remote computer wants to view and control your desktop.",
            ["RequesterDevice"] = "Requesting Device:",
            ["GrantedPermissions"] = "Permissions to Grant:",
            ["AllowMouseKeyboard"] = "Mouse and Keyboard Control",
            ["AllowClipboard"] = "Clipboard (Copy/Paste) Sync",
            ["AllowFileTransfer"] = "File Transfer Permission",
            ["AutoRejectTimer"] = "Auto reject in: {0}s",
            ["Accept"] = "Accept",
            ["Reject"] = "Reject",
            ["Block"] = "Block",
            ["SessionEnded"] = "Remote session ended.",
            ["CopiedToClipboard"] = "Copied to clipboard: {0}",
            ["ListeningOn"] = "Listening: {0} (Port)",
            ["PermanentHWID"] = "Permanent HWID / Standalone Exe",
            ["BtnCopyLogs"] = "Copy Log",
            ["ServiceSettingTitle"] = "Windows System Service (Lock Screen & UAC Support)",
            ["ServiceSettingSub"] = "Configure IxraLix as a system service to enable access when the computer is locked (Win+L) or signed out.",
            ["ServiceStatusReady"] = "Service Status: Ready (Auto-Start)",
            ["ServiceInstallBtn"] = "Install / Update Service",
            ["ServiceUninstallBtn"] = "Uninstall Service",
            ["Stopped"] = "Stopped",
            ["PasswordSaved"] = "🔒 Direct Password Saved",
            ["NoPasswordPrompt"] = "⚠️ No Password (Requires Confirmation)",
            ["ActiveSession"] = "Active Session: {0}"
        };

        /// <summary>
        /// The Turkish table plays a second role beyond normal lookups. When a key is missing from
        /// both the selected language's table and the English table, `Get` tries this table before
        /// falling back to the key itself. A key that exists only here is therefore returned in
        /// Turkish whatever language is selected. Keys must match the English keys exactly, because
        /// lookup uses the dictionary's default ordinal, case-sensitive comparison.
        /// </summary>
        private static readonly Dictionary<string, string> TurkishStrings = new()
        {
            ["AppTitle"] = "IxraLix v1.2 Professional - Yeni Nesil Uzak Masaüstü",
            ["BrandName"] = "IxraLix",
            ["BrandSubtitle"] = "Ultra Hızlı Uzak Masaüstü",
            ["TopHeaderTitle"] = "Uzak Masaüstü Bağlantı Merkezi",
            ["TopHeaderSubtitle"] = "Doğrudan 9 ve 12 haneli kalıcı donanım kimliğiyle güvenli eşler arası kontrol",

            // Navigation
            ["NavConnect"] = "⚡  Bağlantı & Çalışma",
            ["NavAddressBook"] = "🖥️  Kayıtlı Cihazlar",
            ["NavBlockedDevices"] = "🚫  Engellenen Cihazlar",
            ["NavSettings"] = "⚙️  Gelişmiş Ayarlar",
            ["NavActivityLog"] = "📜  Etkinlik Günlüğü",

            // This Computer Card
            ["ThisComputerTitle"] = "BU BİLGİSAYAR (SABİT DİNLENEN CİHAZ)",
            ["MyPrimaryIdLabel"] = "Kalıcı 9 Haneli Cihaz Kimliğiniz",
            ["MyBackupIdLabel"] = "Yedek Bağlantı Kimliği (12 Haneli Küresel):",
            ["CopyButton"] = "Kopyala",
            ["Copied"] = "Kopyalandı!",
            ["StatusConnected"] = "Kalıcı ID Aktif (Merkezi Sunucuya Bağlı)",
            ["StatusOffline"] = "Çevrimdışı Mod (Yerel ID Aktif)",
            ["StatusConnecting"] = "Merkezi Sunucuya Bağlanılıyor...",
            ["DefaultPermissions"] = "Varsayılan Bağlantı İzinleri",
            ["PermInput"] = "Fare ve Klavye Tam Kontrolü",
            ["PermClipboard"] = "Pano Senkronizasyonu (Metin kopyalama)",
            ["PermAudio"] = "Uzak Sistem Sesi Aktarımı (WASAPI)",
            ["PermBlockInput"] = "Girişleri Kilitlemeye İzin Ver (Gizlilik Modu)",
            ["PasswordLabel"] = "Uzak Şifre:",
            ["PasswordChange"] = "🔄 Değiştir",
            ["PasswordHint"] = "Bu şifreyi bilenler karşı taraftan onay kutusu beklemeden doğrudan oturum açabilir.",

            // Connect Card
            ["ConnectTitle"] = "UZAK MAKİNEYE BAĞLAN",
            ["EnterTargetId"] = "9 veya 12 Haneli Cihaz ID'si Girin:",
            ["RemotePasswordPlaceholder"] = "Uzak Şifre (Onaylı bağlantı için boş bırakın):",
            ["RemotePasswordLabel"] = "Uzak Şifre:",
            ["ConnectButton"] = "Bağlan →",
            ["Connecting"] = "Bağlanıyor...",
            ["RecentChipsTitle"] = "Hızlı Erişim (Son Bağlanılanlar)",
            ["NoRecentDevices"] = "Henüz son bağlanılan veya kayıtlı bir cihaz yok.",

            // Logs
            ["LiveLogTitle"] = "Canlı Sistem Günlüğü",
            ["ListeningStatus"] = "Dinleniyor: {0}",
            ["SecurityFooter"] = "IxraLix Enterprise Security | 256-bit AES | Tasarım: ",

            // Address Book
            ["AddressBookTitle"] = "Kayıtlı Cihazlar",
            ["AddressBookSubtitle"] = "Sık bağlandığınız cihazları ID ve şifresiyle kaydedin, onay beklemeden tek tıkla bağlanın.",
            ["BtnNewDevice"] = "+ Yeni Cihaz Kaydet",
            ["SearchDevicePlaceholder"] = "Cihaz ID, isim veya etiket ile ara...",
            ["NoSavedDevices"] = "Henüz kayıtlı bir cihaz bulunamadı. '+ Yeni Cihaz Kaydet' butonuna basarak ekleyebilirsiniz.",
            ["LastConnection"] = "Son Bağlantı: ",
            ["NeverConnected"] = "Hiç bağlanılmadı",
            ["BtnConnect"] = "Bağlan →",
            ["BtnEdit"] = "Düzenle",
            ["BtnDelete"] = "Sil",

            // Blocked
            ["BlockedTitle"] = "Engellenen Cihazlar",
            ["BlockedSubtitle"] = "Bu bilgisayara bağlanması engellenen cihazların listesi. Engeli kaldırarak tekrar izin verebilirsiniz.",
            ["NoBlockedDevices"] = "Henüz engellenen cihaz bulunmuyor.",
            ["ColDeviceId"] = "Cihaz ID",
            ["ColDeviceName"] = "Cihaz Adı",
            ["ColBlockedAt"] = "Engellenme Tarihi",
            ["ColActions"] = "İşlem",
            ["BtnUnblock"] = "Engeli Kaldır",

            // Settings
            ["SettingsTitle"] = "Gelişmiş Ayarlar",
            ["SettingsSubtitle"] = "Dil, ağ, güvenlik, görüntü kalitesi ve sistem tercihleri",
            ["LanguageSettingTitle"] = "Uygulama Dili (Language)",
            ["LanguageSettingSubtitle"] = "Kullanmak istediğiniz dili seçin. Dil anında değişir, programı yeniden başlatmak gerekmez.",
            ["PortSettingTitle"] = "Özel Port Yönetimi (Windows 3389 RDP Çakışmasız)",
            ["PortSettingSubtitle"] = "IxraLix'in bağlantı kabul edeceği TCP portunu belirleyin. Varsayılan port 6565'tir.",
            ["PortTestButton"] = "Portu Test Et & Uygula",
            ["ColorThemeTitle"] = "Arayüz Tema Rengi",
            ["ColorThemeSubtitle"] = "Arayüzün vurgu rengini 10 klasik Metro renk şemasından biriyle değiştirin.",
            ["PerformanceTitle"] = "Görüntü Akışı ve Performans",
            ["FpsLabel"] = "Hedef FPS (Yenileme Hızı):",
            ["QualityLabel"] = "Görüntü Sıkıştırma Kalitesi:",
            ["Fps30"] = "30 FPS (Düşük Bant Genişliği)",
            ["Fps60"] = "60 FPS (Standart Akıcı)",
            ["Fps90"] = "90 FPS (Yüksek Akıcılık)",
            ["Fps120"] = "120 FPS (Ultra Akıcı / Pro)",
            ["Fps144"] = "144 FPS (E-Spor / Yüksek Hz)",
            ["Fps240"] = "240 FPS (Gigabit Fiber / Maksimum)",
            ["QualityStandard"] = "Standart (%60 Kalite)",
            ["QualityHigh"] = "Yüksek (%75 Kalite - Önerilen)",
            ["QualityUltra"] = "Ultra (%90 Kalite)",
            ["AudioSettingTitle"] = "Girdi ve Ses Özellikleri",
            ["KeyboardHookTitle"] = "Gelişmiş Klavye Kısayolları",
            ["AudioSettingCheck"] = "Uzak Sistem Sesi Aktarımı (WASAPI Loopback)",
            ["KeyboardHookCheck"] = "Klavye Kısayolları Modu (Alt+Tab, Win tuşlarını yakala)",

            // Logs
            ["LogsTitle"] = "Etkinlik Günlüğü",
            ["LogsSubtitle"] = "Bağlantı denetimleri, dosya transferleri ve yetkilendirme geçmişi.",
            ["BtnClearLogs"] = "Günlüğü Temizle",
            ["ColTime"] = "Zaman Damgası",
            ["ColType"] = "İşlem Türü",
            ["ColDetails"] = "Detay",

            // Dialogs & Prompts
            ["Yes"] = "Evet",
            ["No"] = "Hayır",
            ["OK"] = "Tamam",
            ["Cancel"] = "İptal",
            ["Save"] = "Kaydet",
            ["Confirm"] = "Onay",
            ["InputPrompt"] = "Girdi",
            ["EnterNewPassword"] = "Yeni uzak erişim şifresini girin:",
            ["ChangePasswordTitle"] = "Uzak Şifre Değiştir",
            ["PasswordUpdated"] = "Uzak şifreniz başarıyla güncellendi.",
            ["InvalidId"] = "Lütfen geçerli 9 veya 12 haneli bir Cihaz ID girin.",
            ["ConnectionFailed"] = "Bağlantı Hatası",
            ["DeviceNotFound"] = "ID ({0}) ile eşleşen bir cihaz bulunamadı.",
            ["WrongPassword"] = "Uzak şifre hatalı! Karşı cihaz şifre uyuşmazlığı nedeniyle bağlantıyı reddetti.",
            ["WrongPasswordTitle"] = "Şifre Doğrulama Başarısız",
            ["TargetOffline"] = "Hedef cihaz ({0}) şu anda çevrimdışı.",
            ["DeleteConfirm"] = "'{0}' cihazını Kayıtlı Cihazlar listesinden silmek istediğinize emin misiniz?",
            ["DeleteTitle"] = "Cihazı Silme Onayı",
            ["UnblockConfirm"] = "'{0}' cihazının engelini kaldırmak istiyor musunuz?",
            ["AddDeviceTitle"] = "Yeni Cihaz Kaydet",
            ["EditDeviceTitle"] = "Kayıtlı Cihazı Düzenle",
            ["DeviceDialogMessage"] = "9 veya 12 haneli Cihaz ID, Uzak Şifre ve İsteğe Bağlı Takma Ad girin:",
            ["InputDeviceIdLabel"] = "Cihaz ID (9 veya 12 hane):",
            ["InputPasswordLabel"] = "Uzak Şifre:",
            ["InputAliasLabel"] = "Cihaz Adı / Etiket (Örn: Ofis PC):",
            ["IncomingConnection"] = "Gelen Uzak Bağlantı İsteği",
            ["IncomingSubtext"] = "Bir bilgisayar ekranınızı görüp kontrol etmek istiyor.",
            ["RequesterDevice"] = "İsteyen Cihaz:",
            ["GrantedPermissions"] = "Tanınacak Yetkiler:",
            ["AllowMouseKeyboard"] = "Fare ve Klavye ile Kontrol Etme",
            ["AllowClipboard"] = "Pano (Kopyala/Yapıştır) Senkronizasyonu",
            ["AllowFileTransfer"] = "Dosya Gönderme / Alma Yetkisi",
            ["AutoRejectTimer"] = "Otomatik ret: {0} sn",
            ["Accept"] = "Kabul Et",
            ["Reject"] = "Reddet",
            ["Block"] = "Engelle",
            ["SessionEnded"] = "Uzak masaüstü bağlantısı sonlandırıldı.",
            ["CopiedToClipboard"] = "Panoya kopyalandı: {0}",
            ["ListeningOn"] = "Dinleniyor: {0} (Port)",
            ["PermanentHWID"] = "Kalıcı HWID / Tek Dosya (exe)",
            ["BtnCopyLogs"] = "Günlüğü Kopyala",
            ["ServiceSettingTitle"] = "Windows Sistem Servisi (Kilit Ekranı & UAC Desteği)",
            ["ServiceSettingSub"] = "Bilgisayar kilitlendiğinde (Win+L) veya oturum kapalıyken de erişebilmek için IxraLix'i sistem servisi olarak yapılandırın.",
            ["ServiceStatusReady"] = "Servis Durumu: Hazır (Otomatik Başlatma)",
            ["ServiceInstallBtn"] = "Servisi Kur / Güncelle",
            ["ServiceUninstallBtn"] = "Servisi Kaldır",
            ["Stopped"] = "Durduruldu",
            ["PasswordSaved"] = "🔒 Doğrudan Bağlantı Şifresi Kayıtlı",
            ["NoPasswordPrompt"] = "⚠️ Şifre Yok (Onay İster)",
            ["ActiveSession"] = "Aktif Oturum: {0}"
        };

        /// <summary>
        /// The German table is consulted only while `CurrentLanguage` is "de". Any key missing here
        /// resolves to the English text rather than failing. For example, `Get("NoSuchKey")` under
        /// German checks this table, misses, and falls through to the English branch of the same
        /// if/else chain in `Get`.
        /// </summary>
        private static readonly Dictionary<string, string> GermanStrings = new()
        {
            ["AppTitle"] = "IxraLix v1.2 Professional - Remote Desktop der nächsten Generation",
            ["BrandName"] = "IxraLix",
            ["BrandSubtitle"] = "Ultraschneller Remote-Desktop",
            ["TopHeaderTitle"] = "Remote-Desktop Verbindungszentrum",
            ["TopHeaderSubtitle"] = "Direkte, sichere Peer-to-Peer-Steuerung mit permanenter 9- und 12-stelliger Hardware-ID",
            ["NavConnect"] = "⚡  Verbindung & Arbeit",
            ["NavAddressBook"] = "🖥️  Gespeicherte Geräte",
            ["NavBlockedDevices"] = "🚫  Blockierte Geräte",
            ["NavSettings"] = "⚙️  Erweiterte Einstellungen",
            ["NavActivityLog"] = "📜  Aktivitätsprotokoll",
            ["ThisComputerTitle"] = "DIESER COMPUTER (HOST-GERÄT)",
            ["MyPrimaryIdLabel"] = "Permanente 9-stellige Geräte-ID",
            ["MyBackupIdLabel"] = "Globale Backup-ID (12-stellig):",
            ["CopyButton"] = "Kopieren",
            ["Copied"] = "Kopiert!",
            ["StatusConnected"] = "Permanente ID Aktiv (Mit zentralem Server verbunden)",
            ["StatusOffline"] = "Offline-Modus (Lokale ID aktiv)",
            ["StatusConnecting"] = "Verbindung zum zentralen Server...",
            ["DefaultPermissions"] = "Standard-Verbindungsberechtigungen",
            ["PermInput"] = "Vollständige Maus- und Tastatursteuerung",
            ["PermClipboard"] = "Zwischenablage-Synchronisierung (Kopieren/Einfügen)",
            ["PermAudio"] = "Audioübertragung (WASAPI)",
            ["PermBlockInput"] = "Lokale Eingaben sperren (Privatsphärenmodus)",
            ["PasswordLabel"] = "Remote-Passwort:",
            ["PasswordChange"] = "🔄 Ändern",
            ["PasswordHint"] = "Jeder mit diesem Passwort kann eine Verbindung ohne Bestätigung herstellen.",
            ["ConnectTitle"] = "MIT REMOTE-GERÄT VERBINDEN",
            ["EnterTargetId"] = "9- oder 12-stellige Geräte-ID eingeben:",
            ["RemotePasswordPlaceholder"] = "Remote-Passwort (für bestätigte Verbindung leer lassen):",
            ["RemotePasswordLabel"] = "Remote-Passwort:",
            ["ConnectButton"] = "Verbinden →",
            ["Connecting"] = "Verbindung wird hergestellt...",
            ["RecentChipsTitle"] = "Schnellzugriff (Zuletzt verwendet)",
            ["NoRecentDevices"] = "Noch keine kürzlich verwendeten Geräte.",
            ["LiveLogTitle"] = "Live-Systemprotokoll",
            ["ListeningStatus"] = "Lauscht: {0}",
            ["SecurityFooter"] = "IxraLix Enterprise Security | 256-bit AES | Design: ",
            ["AddressBookTitle"] = "Gespeicherte Geräte",
            ["AddressBookSubtitle"] = "Speichern Sie häufig verwendete Geräte mit ID und Passwort für 1-Klick-Zugriff.",
            ["BtnNewDevice"] = "+ Neues Gerät speichern",
            ["SearchDevicePlaceholder"] = "Nach ID, Name oder Alias suchen...",
            ["NoSavedDevices"] = "Keine gespeicherten Geräte vorhanden.",
            ["LastConnection"] = "Letzte Verbindung: ",
            ["NeverConnected"] = "Nie",
            ["BtnConnect"] = "Verbinden →",
            ["BtnEdit"] = "Bearbeiten",
            ["BtnDelete"] = "Löschen",
            ["BlockedTitle"] = "Blockierte Geräte",
            ["BlockedSubtitle"] = "Geräte, die für Verbindungen gesperrt sind.",
            ["NoBlockedDevices"] = "Keine blockierten Geräte.",
            ["ColDeviceId"] = "Geräte-ID",
            ["ColDeviceName"] = "Gerätename",
            ["ColBlockedAt"] = "Blockiert am",
            ["ColActions"] = "Aktion",
            ["BtnUnblock"] = "Entsperren",
            ["SettingsTitle"] = "Erweiterte Einstellungen",
            ["SettingsSubtitle"] = "Sprache, Netzwerk, Qualität und Anzeigeeinstellungen",
            ["LanguageSettingTitle"] = "Programmsprache (Language)",
            ["LanguageSettingSubtitle"] = "Wählen Sie Ihre Sprache. Die Änderung wird sofort wirksam.",
            ["PortSettingTitle"] = "Portverwaltung (Kein RDP 3389 Konflikt)",
            ["PortSettingSubtitle"] = "TCP-Port für eingehende Verbindungen. Standard ist 6565.",
            ["PortTestButton"] = "Port testen & anwenden",
            ["ColorThemeTitle"] = "Design-Farbschema",
            ["ColorThemeSubtitle"] = "Wählen Sie eine aus 10 Metro-Farbpaletten.",
            ["PerformanceTitle"] = "Video-Streaming & Leistung",
            ["FpsLabel"] = "Ziel-FPS (Bildwiederholrate):",
            ["QualityLabel"] = "Bildkomprimierungsqualität:",
            ["Fps30"] = "30 FPS (Niedrige Bandbreite)",
            ["Fps60"] = "60 FPS (Standard Flüssig)",
            ["Fps90"] = "90 FPS (Hohe Bildrate)",
            ["Fps120"] = "120 FPS (Ultra Flüssig / Pro)",
            ["Fps144"] = "144 FPS (E-Sport / Hohe Hz)",
            ["Fps240"] = "240 FPS (Gigabit Glasfaser / Max)",
            ["QualityStandard"] = "Standard (60% Qualität)",
            ["QualityHigh"] = "Hoch (75% Qualität - Empfohlen)",
            ["QualityUltra"] = "Ultra (90% Qualität)",
            ["AudioSettingTitle"] = "Audio & Eingabefunktionen",
            ["KeyboardHookTitle"] = "Erweiterte Tastenkombinationen",
            ["AudioSettingCheck"] = "System-Audioübertragung (WASAPI)",
            ["KeyboardHookCheck"] = "Low-Level-Tastatur-Hook (Alt+Tab, Win-Tasten erfassen)",
            ["LogsTitle"] = "Aktivitätsprotokoll",
            ["LogsSubtitle"] = "Verbindungs- und Dateiübertragungsverlauf.",
            ["BtnClearLogs"] = "Protokoll löschen",
            ["ColTime"] = "Zeitstempel",
            ["ColType"] = "Ereignisart",
            ["ColDetails"] = "Details",
            ["Yes"] = "Ja",
            ["No"] = "Nein",
            ["OK"] = "OK",
            ["Cancel"] = "Abbrechen",
            ["Save"] = "Speichern",
            ["Confirm"] = "Bestätigung",
            ["InputPrompt"] = "Eingabe",
            ["EnterNewPassword"] = "Neues Remote-Passwort eingeben:",
            ["ChangePasswordTitle"] = "Remote-Passwort ändern",
            ["PasswordUpdated"] = "Passwort erfolgreich aktualisiert.",
            ["InvalidId"] = "Bitte geben Sie eine gültige 9- oder 12-stellige Geräte-ID ein.",
            ["ConnectionFailed"] = "Verbindung fehlgeschlagen",
            ["DeviceNotFound"] = "Kein Gerät mit ID ({0}) gefunden.",
            ["WrongPassword"] = "Falsches Remote-Passwort! Verbindung abgewiesen.",
            ["WrongPasswordTitle"] = "Passwort-Authentifizierung fehlgeschlagen",
            ["TargetOffline"] = "Zielgerät ({0}) ist offline.",
            ["DeleteConfirm"] = "Möchten Sie Gerät '{0}' wirklich löschen?",
            ["DeleteTitle"] = "Gerät löschen",
            ["UnblockConfirm"] = "Gerät '{0}' entsperren?",
            ["AddDeviceTitle"] = "Neues Gerät hinzufügen",
            ["EditDeviceTitle"] = "Gerät bearbeiten",
            ["DeviceDialogMessage"] = "Geben Sie Geräte-ID, Passwort und Alias ein:",
            ["InputDeviceIdLabel"] = "Geräte-ID (9 oder 12 Stellen):",
            ["InputPasswordLabel"] = "Remote-Passwort:",
            ["InputAliasLabel"] = "Gerätename / Alias (z.B. Büro PC):",
            ["IncomingConnection"] = "Eingehende Verbindungsanfrage",
            ["IncomingSubtext"] = "Ein entfernter Computer möchte auf Ihren Desktop zugreifen.",
            ["RequesterDevice"] = "Anforderndes Gerät:",
            ["GrantedPermissions"] = "Berechtigungen:",
            ["AllowMouseKeyboard"] = "Maus- und Tastatursteuerung",
            ["AllowClipboard"] = "Zwischenablage synchronisieren",
            ["AllowFileTransfer"] = "Dateiübertragung erlauben",
            ["AutoRejectTimer"] = "Automatische Ablehnung in: {0}s",
            ["Accept"] = "Akzeptieren",
            ["Reject"] = "Ablehnen",
            ["Block"] = "Blockieren",
            ["SessionEnded"] = "Remote-Sitzung beendet.",
            ["CopiedToClipboard"] = "In Zwischenablage kopiert: {0}",
            ["ListeningOn"] = "Lauscht: {0} (Port)",
            ["PermanentHWID"] = "Permanente HWID / Portable Exe",
            ["BtnCopyLogs"] = "Protokoll kopieren",
            ["ServiceSettingTitle"] = "Windows-Systemdienst (Sperrbildschirm & UAC)",
            ["ServiceSettingSub"] = "Konfigurieren Sie IxraLix als Systemdienst, um den Zugriff bei gesperrtem PC (Win+L) oder Abmeldung zu ermöglichen.",
            ["ServiceStatusReady"] = "Dienststatus: Bereit (Autostart)",
            ["ServiceInstallBtn"] = "Dienst installieren / aktualisieren",
            ["ServiceUninstallBtn"] = "Dienst deinstallieren",
            ["Stopped"] = "Angehalten",
            ["PasswordSaved"] = "🔒 Direktpasswort gespeichert",
            ["NoPasswordPrompt"] = "⚠️ Kein Passwort (Bestätigung erforderlich)",
            ["ActiveSession"] = "Aktive Sitzung: {0}"
        };

        /// <summary>
        /// The Russian table is used only when `CurrentLanguage` is "ru". Placeholders such as
        /// `{0}` in "DeviceNotFound" or "AutoRejectTimer" sit in different positions than in
        /// English. `string.Format` handles that, so callers pass the same argument list regardless
        /// of language.
        /// </summary>
        private static readonly Dictionary<string, string> RussianStrings = new()
        {
            ["AppTitle"] = "IxraLix v1.2 Professional - Удаленный рабочий стол нового поколения",
            ["BrandName"] = "IxraLix",
            ["BrandSubtitle"] = "Сверхбыстрый удаленный рабочий стол",
            ["TopHeaderTitle"] = "Центр удаленного подключения",
            ["TopHeaderSubtitle"] = "Прямое и безопасное P2P управление с постоянным 9 и 12-значным аппаратным ID",
            ["NavConnect"] = "⚡  Подключение и работа",
            ["NavAddressBook"] = "🖥️  Сохраненные устройства",
            ["NavBlockedDevices"] = "🚫  Заблокированные устройства",
            ["NavSettings"] = "⚙️  Расширенные настройки",
            ["NavActivityLog"] = "📜  Журнал активности",
            ["ThisComputerTitle"] = "ЭТОТ КОМПЬЮТЕР (ХОСТ)",
            ["MyPrimaryIdLabel"] = "Постоянный 9-значный ID устройства",
            ["MyBackupIdLabel"] = "Глобальный резервный ID (12 цифр):",
            ["CopyButton"] = "Копировать",
            ["Copied"] = "Скопировано!",
            ["StatusConnected"] = "Постоянный ID активен (Подключено к серверу)",
            ["StatusOffline"] = "Автономный режим (Локальный ID активен)",
            ["StatusConnecting"] = "Подключение к центральному серверу...",
            ["DefaultPermissions"] = "Разрешения по умолчанию",
            ["PermInput"] = "Полный контроль мыши и клавиатуры",
            ["PermClipboard"] = "Синхронизация буфера обмена (Ctrl+C / Ctrl+V)",
            ["PermAudio"] = "Передача системного звука (WASAPI)",
            ["PermBlockInput"] = "Блокировка локального ввода (Режим конфиденциальности)",
            ["PasswordLabel"] = "Пароль доступа:",
            ["PasswordChange"] = "🔄 Изменить",
            ["PasswordHint"] = "Любой, кто знает этот пароль, может подключиться напрямую без подтверждения.",
            ["ConnectTitle"] = "ПОДКЛЮЧИТЬСЯ К УДАЛЕННОМУ ПК",
            ["EnterTargetId"] = "Введите 9 или 12-значный ID устройства:",
            ["RemotePasswordPlaceholder"] = "Пароль (оставьте пустым для запроса подтверждения):",
            ["RemotePasswordLabel"] = "Пароль доступа:",
            ["ConnectButton"] = "Подключиться →",
            ["Connecting"] = "Подключение...",
            ["RecentChipsTitle"] = "Быстрый доступ (Недавние)",
            ["NoRecentDevices"] = "Нет недавних подключений.",
            ["LiveLogTitle"] = "Журнал событий",
            ["ListeningStatus"] = "Прослушивание: {0}",
            ["SecurityFooter"] = "IxraLix Enterprise Security | 256-bit AES | Дизайн: ",
            ["AddressBookTitle"] = "Сохраненные устройства",
            ["AddressBookSubtitle"] = "Сохраняйте компьютеры с ID и паролем для мгновенного подключения в один клик.",
            ["BtnNewDevice"] = "+ Добавить устройство",
            ["SearchDevicePlaceholder"] = "Поиск по ID, имени или метке...",
            ["NoSavedDevices"] = "Нет сохраненных устройств.",
            ["LastConnection"] = "Последнее подключение: ",
            ["NeverConnected"] = "Никогда",
            ["BtnConnect"] = "Подключиться →",
            ["BtnEdit"] = "Редактировать",
            ["BtnDelete"] = "Удалить",
            ["BlockedTitle"] = "Заблокированные устройства",
            ["BlockedSubtitle"] = "Устройства, которым запрещен доступ к этому компьютеру.",
            ["NoBlockedDevices"] = "Нет заблокированных устройств.",
            ["ColDeviceId"] = "ID устройства",
            ["ColDeviceName"] = "Имя ПК",
            ["ColBlockedAt"] = "Дата блокировки",
            ["ColActions"] = "Действие",
            ["BtnUnblock"] = "Разблокировать",
            ["SettingsTitle"] = "Расширенные настройки",
            ["SettingsSubtitle"] = "Язык, сеть, качество видео и параметры ввода",
            ["LanguageSettingTitle"] = "Язык интерфейса (Language)",
            ["LanguageSettingSubtitle"] = "Выберите удобный язык. Изменение применяется мгновенно без перезапуска.",
            ["PortSettingTitle"] = "Пользовательский порт (Без конфликта с RDP 3389)",
            ["PortSettingSubtitle"] = "TCP-порт для входящих подключений. По умолчанию: 6565.",
            ["PortTestButton"] = "Проверить и применить порт",
            ["ColorThemeTitle"] = "Цветовая тема интерфейса",
            ["ColorThemeSubtitle"] = "Выберите одну из 10 цветовых палитр Metro.",
            ["PerformanceTitle"] = "Видеопоток и производительность",
            ["FpsLabel"] = "Целевой FPS (Частота кадров):",
            ["QualityLabel"] = "Качество сжатия изображения:",
            ["Fps30"] = "30 FPS (Низкая пропускная способность)",
            ["Fps60"] = "60 FPS (Стандартная плавность)",
            ["Fps90"] = "90 FPS (Высокая плавность)",
            ["Fps120"] = "120 FPS (Ультра плавность / Pro)",
            ["Fps144"] = "144 FPS (Киберспорт / Высокая частота)",
            ["Fps240"] = "240 FPS (Гигабитный интернет / Максимум)",
            ["QualityStandard"] = "Стандартное (60% качества)",
            ["QualityHigh"] = "Высокое (75% качества - Рекомендуется)",
            ["QualityUltra"] = "Ультра (90% качества)",
            ["AudioSettingTitle"] = "Параметры звука и ввода",
            ["KeyboardHookTitle"] = "Системные сочетания клавиш",
            ["AudioSettingCheck"] = "Передача системного звука (WASAPI)",
            ["KeyboardHookCheck"] = "Захват системных клавиш (Alt+Tab, Win клавиши)",
            ["LogsTitle"] = "Журнал активности",
            ["LogsSubtitle"] = "История подключений, передачи файлов и событий безопасности.",
            ["BtnClearLogs"] = "Очистить журнал",
            ["ColTime"] = "Время",
            ["ColType"] = "Тип события",
            ["ColDetails"] = "Детали",
            ["Yes"] = "Да",
            ["No"] = "Нет",
            ["OK"] = "ОК",
            ["Cancel"] = "Отмена",
            ["Save"] = "Сохранить",
            ["Confirm"] = "Подтверждение",
            ["InputPrompt"] = "Ввод",
            ["EnterNewPassword"] = "Введите новый пароль удаленного доступа:",
            ["ChangePasswordTitle"] = "Изменение пароля",
            ["PasswordUpdated"] = "Пароль успешно обновлен.",
            ["InvalidId"] = "Пожалуйста, введите корректный 9 или 12-значный ID.",
            ["ConnectionFailed"] = "Ошибка подключения",
            ["DeviceNotFound"] = "Устройство с ID ({0}) не найдено.",
            ["WrongPassword"] = "Неверный пароль доступа! Подключение отклонено целевым ПК.",
            ["WrongPasswordTitle"] = "Ошибка аутентификации",
            ["TargetOffline"] = "Целевое устройство ({0}) сейчас не в сети.",
            ["DeleteConfirm"] = "Вы уверены, что хотите удалить устройство '{0}'?",
            ["DeleteTitle"] = "Удаление устройства",
            ["UnblockConfirm"] = "Разблокировать устройство '{0}'?",
            ["AddDeviceTitle"] = "Добавить устройство",
            ["EditDeviceTitle"] = "Редактировать устройство",
            ["DeviceDialogMessage"] = "Введите ID устройства, пароль и имя (метку):",
            ["InputDeviceIdLabel"] = "ID устройства (9 или 12 цифр):",
            ["InputPasswordLabel"] = "Пароль доступа:",
            ["InputAliasLabel"] = "Имя / Метка (например, Офисный ПК):",
            ["IncomingConnection"] = "Входящий запрос на подключение",
            ["IncomingSubtext"] = "Удаленный компьютер запрашивает управление вашим экраном.",
            ["RequesterDevice"] = "Запрашивающее устройство:",
            ["GrantedPermissions"] = "Предоставляемые права:",
            ["AllowMouseKeyboard"] = "Управление мышью и клавиатурой",
            ["AllowClipboard"] = "Синхронизация буфера обмена",
            ["AllowFileTransfer"] = "Разрешить передачу файлов",
            ["AutoRejectTimer"] = "Автоматический отказ через: {0} сек",
            ["Accept"] = "Принять",
            ["Reject"] = "Отклонить",
            ["Block"] = "Заблокировать",
            ["SessionEnded"] = "Сеанс удаленного рабочего стола завершен.",
            ["CopiedToClipboard"] = "Скопировано в буфер: {0}",
            ["ListeningOn"] = "Порт прослушивания: {0}",
            ["PermanentHWID"] = "Постоянный HWID / Portable Exe",
            ["BtnCopyLogs"] = "Копировать журнал",
            ["ServiceSettingTitle"] = "Служба Windows (Экран блокировки и UAC)",
            ["ServiceSettingSub"] = "Настройте IxraLix как службу Windows для удаленного доступа при заблокированном ПК.",
            ["ServiceStatusReady"] = "Статус службы: Готово (Автозапуск)",
            ["ServiceInstallBtn"] = "Установить / Обновить службу",
            ["ServiceUninstallBtn"] = "Удалить службу",
            ["Stopped"] = "Остановлено",
            ["PasswordSaved"] = "🔒 Пароль прямого доступа сохранен",
            ["NoPasswordPrompt"] = "⚠️ Без пароля (Требуется подтверждение)",
            ["ActiveSession"] = "Активная сессия: {0}"
        };

        /// <summary>
        /// The Chinese table is selected when `CurrentLanguage` is "zh". Detection reaches that
        /// code for any Chinese culture, because `TwoLetterISOLanguageName` reports "zh" for
        /// Chinese cultures and `SetLanguage` maps any input beginning with "zh" to it. Keys absent
        /// here fall back to English like the other non-English tables.
        /// </summary>
        private static readonly Dictionary<string, string> ChineseStrings = new()
        {
            ["AppTitle"] = "IxraLix v1.2 专业版 - 新一代远程桌面",
            ["BrandName"] = "IxraLix",
            ["BrandSubtitle"] = "超高速免安装远程桌面",
            ["TopHeaderTitle"] = "远程桌面连接中心",
            ["TopHeaderSubtitle"] = "基于永久硬件指纹(HWID)的直接点对点(P2P)安全控制",
            ["NavConnect"] = "⚡  连接与控制",
            ["NavAddressBook"] = "🖥️  已存设备",
            ["NavBlockedDevices"] = "🚫  已黑名单设备",
            ["NavSettings"] = "⚙️  高级设置",
            ["NavActivityLog"] = "📜  活动日志",
            ["ThisComputerTitle"] = "此计算机 (受控端)",
            ["MyPrimaryIdLabel"] = "永久 9 位设备识别码 (ID)",
            ["MyBackupIdLabel"] = "全局备用 ID (12 位):",
            ["CopyButton"] = "复制",
            ["Copied"] = "已复制!",
            ["StatusConnected"] = "永久 ID 已激活 (已连接到中央服务器)",
            ["StatusOffline"] = "离线模式 (局域网 ID 有效)",
            ["StatusConnecting"] = "正在连接中央服务器...",
            ["DefaultPermissions"] = "默认连接权限",
            ["PermInput"] = "允许完全控制鼠标和键盘",
            ["PermClipboard"] = "剪贴板同步 (文字复制/粘贴)",
            ["PermAudio"] = "远程系统音频传输 (WASAPI)",
            ["PermBlockInput"] = "启用隐私屏模式 (黑屏并锁定本地输入)",
            ["PasswordLabel"] = "无人在值守密码:",
            ["PasswordChange"] = "🔄 修改密码",
            ["PasswordHint"] = "拥有此密码的用户无需等待受控端点击确认即可直接连接。",
            ["ConnectTitle"] = "连接到远程计算机",
            ["EnterTargetId"] = "输入对方 9 位或 12 位设备 ID:",
            ["RemotePasswordPlaceholder"] = "远程密码 (留空则向对方发送交互式确认窗口):",
            ["RemotePasswordLabel"] = "远程密码:",
            ["ConnectButton"] = "发起连接 →",
            ["Connecting"] = "正在建立连接...",
            ["RecentChipsTitle"] = "快速访问 (最近连接)",
            ["NoRecentDevices"] = "暂无最近连接记录。",
            ["LiveLogTitle"] = "实时系统日志",
            ["ListeningStatus"] = "正在监听: {0}",
            ["SecurityFooter"] = "IxraLix 企业级安全 | 256位 AES 加密 | 设计: ",
            ["AddressBookTitle"] = "已保存的设备列表",
            ["AddressBookSubtitle"] = "保存常用计算机的 ID 和密码，无需每次输入即可一键直连。",
            ["BtnNewDevice"] = "+ 添加新设备",
            ["SearchDevicePlaceholder"] = "搜索设备 ID、计算机名或备注...",
            ["NoSavedDevices"] = "暂无已保存的设备，点击上方按钮即可添加。",
            ["LastConnection"] = "上次连接: ",
            ["NeverConnected"] = "从未使用",
            ["BtnConnect"] = "连接 →",
            ["BtnEdit"] = "编辑",
            ["BtnDelete"] = "删除",
            ["BlockedTitle"] = "已屏蔽黑名单设备",
            ["BlockedSubtitle"] = "被禁止连接到此计算机的设备列表。您可以随时解除限制。",
            ["NoBlockedDevices"] = "目前没有被屏蔽的设备。",
            ["ColDeviceId"] = "设备 ID",
            ["ColDeviceName"] = "计算机名称",
            ["ColBlockedAt"] = "屏蔽时间",
            ["ColActions"] = "操作",
            ["BtnUnblock"] = "解除屏蔽",
            ["SettingsTitle"] = "高级参数设置",
            ["SettingsSubtitle"] = "界面语言、网络端口、画质流畅度及输入偏好",
            ["LanguageSettingTitle"] = "程序语言 (Language)",
            ["LanguageSettingSubtitle"] = "选择您偏好的语言。修改后无需重启软件即可即时生效。",
            ["PortSettingTitle"] = "自定义连接端口 (避免 3389 RDP 端口冲突)",
            ["PortSettingSubtitle"] = "设置接收远程连接的本地 TCP 端口，默认端口为 6565。",
            ["PortTestButton"] = "测试并应用端口",
            ["ColorThemeTitle"] = "Metro 强调主题色",
            ["ColorThemeSubtitle"] = "从 10 种经典 Metro 配色方案中自由选择。",
            ["PerformanceTitle"] = "屏幕视频流与画质",
            ["FpsLabel"] = "目标帧率 (FPS):",
            ["QualityLabel"] = "图像压缩质量:",
            ["Fps30"] = "30 FPS (低带宽优化)",
            ["Fps60"] = "60 FPS (标准流畅)",
            ["Fps90"] = "90 FPS (高刷新流畅)",
            ["Fps120"] = "120 FPS (超流畅 / 专业级)",
            ["Fps144"] = "144 FPS (电竞级 / 高刷屏)",
            ["Fps240"] = "240 FPS (千兆光纤 / 极速)",
            ["QualityStandard"] = "标准画质 (60%)",
            ["QualityHigh"] = "高清画质 (75% - 推荐)",
            ["QualityUltra"] = "超高清画质 (90%)",
            ["AudioSettingTitle"] = "音频与输入捕获",
            ["KeyboardHookTitle"] = "高级键盘快捷键",
            ["AudioSettingCheck"] = "传输远程桌面系统声音 (WASAPI 环回)",
            ["KeyboardHookCheck"] = "低级键盘钩子模式 (完整捕获 Alt+Tab、Win 键)",
            ["LogsTitle"] = "活动审计日志",
            ["LogsSubtitle"] = "所有连接授权与文件传输的历史事件记录。",
            ["BtnClearLogs"] = "清空日志",
            ["ColTime"] = "时间戳",
            ["ColType"] = "事件类型",
            ["ColDetails"] = "详细信息",
            ["Yes"] = "确定",
            ["No"] = "取消",
            ["OK"] = "确定",
            ["Cancel"] = "取消",
            ["Save"] = "保存",
            ["Confirm"] = "确认操作",
            ["InputPrompt"] = "输入",
            ["EnterNewPassword"] = "请输入新的远程访问密码:",
            ["ChangePasswordTitle"] = "修改访问密码",
            ["PasswordUpdated"] = "远程密码已成功更新。",
            ["InvalidId"] = "请输入有效的 9 位或 12 位设备 ID。",
            ["ConnectionFailed"] = "连接失败",
            ["DeviceNotFound"] = "未找到匹配 ID ({0}) 的在线设备。",
            ["WrongPassword"] = "远程密码错误！目标设备拒绝了此次连接请求。",
            ["WrongPasswordTitle"] = "密码验证未通过",
            ["TargetOffline"] = "目标设备 ({0}) 当前处于离线状态。",
            ["DeleteConfirm"] = "确定要从已保存设备中删除 '{0}' 吗？",
            ["DeleteTitle"] = "删除设备确认",
            ["UnblockConfirm"] = "确定解除对设备 '{0}' 的阻止吗？",
            ["AddDeviceTitle"] = "保存新设备",
            ["EditDeviceTitle"] = "编辑设备信息",
            ["DeviceDialogMessage"] = "请输入设备 ID、密码及便于识别的别名:",
            ["InputDeviceIdLabel"] = "设备 ID (9 或 12 位):",
            ["InputPasswordLabel"] = "远程密码:",
            ["InputAliasLabel"] = "设备备注名 (例如: 办公室电脑):",
            ["IncomingConnection"] = "收到远程桌面连接请求",
            ["IncomingSubtext"] = "远程计算机正在尝试查看并控制您的屏幕。",
            ["RequesterDevice"] = "发起设备:",
            ["GrantedPermissions"] = "赋予该会话的权限:",
            ["AllowMouseKeyboard"] = "允许控制鼠标和键盘",
            ["AllowClipboard"] = "允许剪贴板(复制粘贴)同步",
            ["AllowFileTransfer"] = "允许传输文件",
            ["AutoRejectTimer"] = "倒计时自动拒绝: {0} 秒",
            ["Accept"] = "接受",
            ["Reject"] = "拒绝",
            ["Block"] = "加入黑名单",
            ["SessionEnded"] = "远程桌面会话已断开。",
            ["CopiedToClipboard"] = "已复制到剪贴板: {0}",
            ["ListeningOn"] = "监听端口: {0}",
            ["PermanentHWID"] = "永久 HWID / 单文件免安装",
            ["BtnCopyLogs"] = "复制日志",
            ["ServiceSettingTitle"] = "Windows 系统服务（锁屏与 UAC 支持）",
            ["ServiceSettingSub"] = "将 IxraLix 配置为后台系统服务，在锁屏或注销时仍可远程连接。",
            ["ServiceStatusReady"] = "服务状态：就绪（自动运行）",
            ["ServiceInstallBtn"] = "安装 / 更新服务",
            ["ServiceUninstallBtn"] = "卸载服务",
            ["Stopped"] = "已停止",
            ["PasswordSaved"] = "🔒 已保存无人值守密码",
            ["NoPasswordPrompt"] = "⚠️ 无密码（需要对方手动确认）",
            ["ActiveSession"] = "当前会话：{0}"
        };

        /// <summary>
        /// Runs once, before the first access to any static member of the class. With no argument
        /// it skips the saved-setting branch and goes straight to culture detection. A host that
        /// persisted a user choice must call `InitializeLanguage(saved)` again afterwards to apply
        /// it.
        /// </summary>
        static LocalizationManager()
        {
            // Initialize with system default language
            InitializeLanguage();
        }

        /// <summary>
        /// This method can be called again after startup to apply a saved preference. Candidates
        /// are tried in a fixed order: the saved setting, then the OS installed UI culture, then
        /// the current thread's UI culture, then English. The first supported candidate wins and
        /// the method returns at once. It never raises `LanguageChanged`, so UI already built keeps
        /// its old text unless something refreshes it.
        /// </summary>
        public static void InitializeLanguage(string? savedSetting = null)
        {
            // Membership is case-insensitive but not whitespace-tolerant, and no prefix matching
            // is done here. A saved "TR" is accepted, but " tr" or "tr-TR" is not in the set. Such
            // values skip this branch and the language is re-detected from the culture, unlike
            // `SetLanguage`, which would map "tr-TR" to "tr".
            if (!string.IsNullOrWhiteSpace(savedSetting) && SupportedLanguages.Contains(savedSetting))
            {
                // Lowercasing here keeps `CurrentLanguage` exact-match comparable. Without it, a
                // saved "TR" would be stored as "TR". The `IsTurkish` check and the
                // `CurrentLanguage == "tr"` test in `Get` would then fail, and every lookup would
                // silently fall back to English.
                CurrentLanguage = savedSetting.ToLowerInvariant();
                // Returning here keeps the culture-detection code below from overriding an
                // explicit, valid saved choice.
                return;
            }

            // Auto-detect system language
            try
            {
                // `InstalledUICulture` reflects the language the operating system was installed
                // with. It is checked first, so it takes priority over the thread's UI culture.
                // For example, on an OS installed in German where the current UI culture is
                // Turkish, the language becomes "de". The invariant culture reports "iv", which is
                // not supported, so detection moves on to the next candidate.
                var systemCulture = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                // Read before either check, so an exception from this property also lands in the
                // catch below, even when the installed culture alone would have matched.
                var currentCulture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

                // A regional culture such as "de-AT" still matches here, because
                // `TwoLetterISOLanguageName` reduces it to "de", which the set contains.
                if (SupportedLanguages.Contains(systemCulture))
                {
                    // `systemCulture` was already lowercased, so it can be stored as-is and still
                    // satisfy the exact comparisons elsewhere.
                    CurrentLanguage = systemCulture;
                    return;
                }
                // Used only when the installed culture is unsupported. An English-installed OS
                // (code "en") matches the check above first, so this branch is never reached in
                // that case.
                if (SupportedLanguages.Contains(currentCulture))
                {
                    // As above, the value is already lowercase.
                    CurrentLanguage = currentCulture;
                    return;
                }
            }
            catch { }

            // This line is reached when the saved setting is absent or unsupported and neither
            // culture matches, or when reading either culture throws and the empty catch swallows
            // the error. English is the guaranteed default here.
            CurrentLanguage = "en";
        }

        /// <summary>
        /// This is the runtime switch, typically called from a language picker. Unlike
        /// `InitializeLanguage`, it accepts loose input and maps any value onto one of the five
        /// codes, so an unrecognized value selects English rather than being rejected. `lang` must
        /// not be null, because `Trim` is called on it directly.
        /// </summary>
        public static void SetLanguage(string lang)
        {
            // Trimming and lowercasing first lets inputs like " DE " or "Zh-CN" reach the prefix
            // checks below in a comparable form.
            var normalized = lang.Trim().ToLowerInvariant();
            // Matching is by prefix, so full culture names collapse to their language. "tr-TR"
            // becomes "tr", "zh-hans" becomes "zh" and "de-ch" becomes "de". Any input whose text
            // does not start with one of the four prefixes, such as "fr" or "", becomes "en".
            // Prefixes are tested in the order Turkish, German, Russian, Chinese.
            if (normalized.StartsWith("tr")) normalized = "tr";
            else if (normalized.StartsWith("de")) normalized = "de";
            else if (normalized.StartsWith("ru")) normalized = "ru";
            else if (normalized.StartsWith("zh")) normalized = "zh";
            else normalized = "en";

            // Comparing before assigning suppresses the event when the language does not change.
            // Selecting "de" twice refreshes listeners only once, and selecting "de-DE" while
            // already on "de" does nothing.
            if (CurrentLanguage != normalized)
            {
                // The value is stored before the event fires, so handlers that call `Get` or read
                // the `Is*` flags see the new language.
                CurrentLanguage = normalized;
                // The null-conditional invoke skips the call when no handler is subscribed. If a
                // handler throws, the exception surfaces in the `SetLanguage` caller, but
                // `CurrentLanguage` has already changed by then.
                LanguageChanged?.Invoke();
            }
        }

        /// <summary>
        /// Resolution runs in three stages. First the selected language's table, or English via the
        /// final else-if. Then, if nothing was found, English again, then Turkish, then the raw
        /// key. Finally optional formatting. The method never returns null: an unknown key comes
        /// back as its own name. For example, `Get("Foo")` returns "Foo". The key must not be null,
        /// since the dictionary lookups reject a null key.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            // Stays null until one of the lookups below succeeds. The check after the chain relies
            // on that to detect a complete miss.
            string? format = null;

            // Each branch requires both a matching language and a hit in that table. When the
            // selected table lacks the key, control continues down the chain rather than stopping.
            // The later language tests fail, so the final English branch supplies the text. For
            // example, with "tr" selected and a key missing from Turkish, the English value is
            // used.
            if (CurrentLanguage == "tr" && TurkishStrings.TryGetValue(key, out var tr))
            {
                format = tr;
            }
            else if (CurrentLanguage == "de" && GermanStrings.TryGetValue(key, out var de))
            {
                format = de;
            }
            else if (CurrentLanguage == "ru" && RussianStrings.TryGetValue(key, out var ru))
            {
                format = ru;
            }
            else if (CurrentLanguage == "zh" && ChineseStrings.TryGetValue(key, out var zh))
            {
                format = zh;
            }
            else if (EnglishStrings.TryGetValue(key, out var en))
            {
                format = en;
            }

            // Reached when the chain above found nothing, which happens only if the English table
            // also lacks the key. The English retry then misses again. The Turkish lookup matters
            // only for keys that exist in Turkish but not English. Otherwise the key text itself
            // becomes the result, so a missing translation shows up visibly in the UI instead of
            // throwing.
            if (string.IsNullOrEmpty(format))
            {
                // On this path the key is already known to be absent from English, except in the
                // case where a found value counted as empty above.
                if (EnglishStrings.TryGetValue(key, out var enFound))
                    format = enFound;
                else if (TurkishStrings.TryGetValue(key, out var trFound))
                    format = trFound;
                else
                    format = key;
            }

            // Formatting is skipped when no arguments are passed. The format string is then
            // returned verbatim, placeholders included. For example, under English,
            // `Get("ListeningStatus")` returns "Listening: {0}", while `Get("ListeningStatus",
            // 6565)` returns "Listening: 6565". A caller passing an explicit null array also gets
            // the unformatted text.
            if (args != null && args.Length > 0)
            {
                // Any formatting failure is caught. This covers a placeholder index beyond the
                // supplied arguments, such as `{1}` with one argument, and malformed braces, which
                // can reach this point when the key text itself is used as the format.
                try
                {
                    // Formatting follows the thread's current culture, not `CurrentLanguage`.
                    // Numbers and dates inside the arguments are rendered by the culture settings,
                    // even when the surrounding text is in another language.
                    return string.Format(format, args);
                }
                catch
                {
                    // On a formatting error, the unformatted template, placeholders included, is
                    // returned instead of propagating the exception, so a bad translation cannot
                    // crash the caller's UI code.
                    return format;
                }
            }
            // Reached only when no arguments were supplied. `format` is non-null here, because the
            // fallback above ends with the key itself.
            return format;
        }

        // Convenience shortcut alias
        public static string T(string key, params object[] args) => Get(key, args);
    }
}
