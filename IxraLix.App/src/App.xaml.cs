using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using IxraLix.Core.Common;
using IxraLix.Core.Configuration;
using IxraLix.Core.Localization;
using IxraLix.Input;
using IxraLix.Media;
using IxraLix.Network;
using IxraLix.Security;

namespace IxraLix.App
{
    /// <summary>
    /// The host, with no main window: listener, signaling registration, IPC server, theme, autostart,
    /// approval dialog and clipboard.
    /// </summary>
    public partial class App : Application
    {
        private static readonly object LogLock = new();
        private SingleInstanceGuard? _guard;
        private LandeniaHostListener? _listener;
        private SignalingClient? _signaling;
        private CancellationTokenSource? _ipcCts;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _guard = new SingleInstanceGuard();
            if (!_guard.IsOnlyInstance)
            {
                Shutdown();
                return;
            }

            AppSettings settings = SettingsService.Current;
            if (!string.IsNullOrEmpty(settings.UnattendedPasswordPlain) &&
                !PasswordHasher.VerifyPassword(settings.UnattendedPasswordPlain, settings.UnattendedPasswordHash))
            {
                settings.UnattendedPasswordHash = PasswordHasher.HashPassword(settings.UnattendedPasswordPlain);
                SettingsService.SaveSettings(settings);
            }

            MetroThemeManager.ApplyScheme(settings.MetroColorScheme);
            if (settings.StartWithWindows)
                AutoStartManager.EnableAutoStart();
            else
                AutoStartManager.DisableAutoStart();

            var capture = new DesktopCaptureService();
            capture.SelectMonitor(settings.SelectedMonitorIndex);
            _listener = new LandeniaHostListener(capture, new InputInjector());
            _listener.ConnectionRequested += OnConnectionRequested;
            _listener.ClipboardTextReceived = text => Dispatcher.BeginInvoke(() =>
            {
                try { Clipboard.SetText(text); }
                catch (Exception ex) { Log("Pano yazılamadı: " + ex.Message); }
            });
            _listener.StatusMessage += (_, message) => Log(message);
            _listener.ClientConnected += (_, client) => Log("Bağlandı: " + client);
            _listener.ClientDisconnected += (_, client) => Log("Bağlantı kesildi: " + client);
            try
            {
                _listener.Start(settings.ListenPort);
            }
            catch (Exception ex)
            {
                Log($"Port {settings.ListenPort} dinlenemedi: {ex.Message}");
            }

            _signaling = new SignalingClient();
            _ = RegisterAsync(_signaling, settings.ListenPort);

            _ipcCts = new CancellationTokenSource();
            _ = ServiceIpcBridge.RunServerLoopAsync(
                GetStatus,
                () => SettingsService.ReloadSettings(),
                () => Dispatcher.BeginInvoke(() => Shutdown()),
                _ipcCts.Token);
        }

        private static async Task RegisterAsync(SignalingClient signaling, int listenPort)
        {
            try
            {
                string id = await signaling.RegisterAsync(listenPort).ConfigureAwait(false);
                Log("Sunucuya kayıt olundu, ID: " + DeviceIdentity.FormatId(id));
            }
            catch (Exception ex)
            {
                // Offline is no failure: the local ID stays in use.
                Log(ex.Message);
            }
        }

        private string GetStatus()
        {
            var listener = _listener;
            string state = listener != null && listener.IsListening
                ? LocalizationManager.Get("ListeningOn", listener.Port)
                : LocalizationManager.Get("Stopped");
            return $"{DeviceIdentity.Current.FormattedDeviceId} | {state}";
        }

        private void OnConnectionRequested(object? sender, IncomingConnectionEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                var dialog = new IncomingRequestDialog(e.DeviceName, e.DeviceId, e.RemoteEndPoint);
                dialog.ShowDialog();
                e.Approved = dialog.IsAccepted;
                e.GrantedPermissions = dialog.ResultPermissions;
                if (dialog.IsBlocked)
                    BlockedDevicesService.BlockDevice(e.DeviceId, e.DeviceName);
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _ipcCts?.Cancel();
            _listener?.Dispose();
            _signaling?.Stop();
            _guard?.Dispose();
            base.OnExit(e);
        }

        private static void Log(string message)
        {
            try
            {
                lock (LogLock)
                {
                    File.AppendAllText(Path.Combine(AppPaths.LogsDirectory, "host.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
                }
            }
            catch { }
        }
    }
}
