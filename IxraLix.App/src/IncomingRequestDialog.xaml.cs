/*
 * A WPF window that asks the local user whether to let a remote device connect, and shows that
 * device's name, id and IP address. The constructor fills the labels and starts a one-second
 * countdown timer. Once the window loads, it plays a sound and takes focus. The user can accept
 * with chosen permissions, reject, or block. If the user does nothing, the window closes as a
 * rejection after fifteen ticks. Callers read IsAccepted, IsBlocked and ResultPermissions once the
 * window has closed.
 */
using System;
using System.CodeDom.Compiler;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxraLix.Core.Localization;
using IxraLix.Protocol;

namespace IxraLix.App
{
    public partial class IncomingRequestDialog : Window
    {
        private readonly DispatcherTimer _timer;

        public bool IsAccepted { get; private set; }
        public bool IsBlocked { get; private set; }
        /// <summary>
        /// Only the Accept button sets this, so after a reject, block or timeout it keeps its
        /// default value.
        /// </summary>
        public Permissions ResultPermissions { get; private set; }

        private int _remainingSeconds = 15;

        public IncomingRequestDialog(string deviceName, string deviceId, string ipAddress)
        {
            InitializeComponent();
            ApplyLocalization();

            TxtDeviceName.Text = string.IsNullOrEmpty(deviceName) ? "Unknown Device" : deviceName;
            TxtDeviceId.Text = string.IsNullOrEmpty(deviceId) ? "Unknown" : deviceId;
            TxtIpAddress.Text = ipAddress;

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += Timer_Tick;
            _timer.Start();

            // Any exception from the sound, activation or focus calls is swallowed, so the dialog
            // still opens and counts down.
            Loaded += (s, e) =>
            {
                try
                {
                    SystemSounds.Asterisk.Play();
                    Activate();
                    Focus();
                }
                catch { }
            };
        }

        private void ApplyLocalization()
        {
            Title = "IxraLix - " + LocalizationManager.Get("IncomingConnection");
            TxtHeaderTitle.Text = LocalizationManager.Get("IncomingConnection");
            TxtHeaderSubtitle.Text = LocalizationManager.Get("IncomingSubtext");
            LblReqDevice.Text = LocalizationManager.Get("RequesterDevice");
            LblReqId.Text = LocalizationManager.Get("ColDeviceId") + ":";
            LblReqIp.Text = "IP:";
            LblPermissions.Text = LocalizationManager.Get("GrantedPermissions");

            ChkAllowInput.Content = LocalizationManager.Get("AllowMouseKeyboard");
            ChkAllowClipboard.Content = LocalizationManager.Get("AllowClipboard");
            ChkAllowFileTransfer.Content = LocalizationManager.Get("AllowFileTransfer");

            BtnBlock.Content = LocalizationManager.Get("Block");
            BtnReject.Content = LocalizationManager.Get("Reject");
            BtnAccept.Content = LocalizationManager.Get("Accept");

            // This shows the starting value of 15 before the first tick, which comes one second
            // after the timer starts.
            TxtCountdown.Text = LocalizationManager.Get("AutoRejectTimer", _remainingSeconds);
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            _remainingSeconds--;
            TxtCountdown.Text = LocalizationManager.Get("AutoRejectTimer", _remainingSeconds);

            // Starting from 15, the fifteenth tick brings the count to 0, which closes the window
            // with IsAccepted false, the same result as Reject.
            if (_remainingSeconds <= 0)
            {
                _timer.Stop();
                IsAccepted = false;
                Close();
            }
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            // The countdown is stopped first so that no later tick can overwrite the result or
            // call Close again.
            _timer.Stop();
            IsAccepted = true;

            // ViewOnly is always the base, and each checked box adds its flag; for example,
            // checking input and clipboard gives ViewOnly | Input | Clipboard.
            Permissions p = Permissions.ViewOnly;
            if (ChkAllowInput.IsChecked == true) p |= Permissions.Input;
            if (ChkAllowClipboard.IsChecked == true) p |= Permissions.Clipboard;
            if (ChkAllowFileTransfer.IsChecked == true) p |= Permissions.FileTransfer;

            ResultPermissions = p;
            Close();
        }

        private void BtnReject_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            IsAccepted = false;
            Close();
        }

        private void BtnBlock_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            IsAccepted = false;
            // Block also sets IsAccepted to false, so a caller checking only IsAccepted treats a
            // block as a rejection.
            IsBlocked = true;
            Close();
        }
    }
}
