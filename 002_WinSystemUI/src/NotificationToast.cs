using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using log4net;
using Microsoft.Win32;

namespace WinSystemUI
{
    /// <summary>
    /// A toast-style notification using the legacy Win32 notification-icon (NotifyIcon) balloon API.
    /// The balloon is anchored to the system tray so it appears near the clock, with the logo as its
    /// icon. After the balloon times out the form closes and tears down the tray icon.
    /// </summary>
    public class NotificationToast : Form
    {
        // Time the balloon tip stays up before it is dismissed.
        private const int BalloonTimeoutMs = 5000;
        // Time the form lingers before it closes, so the tip can finish animating.
        private const int ProcessLingerMs = 6000;

        // Logo, used as the balloon icon. Resolved at runtime next to the executable.
        private const string LogoRelativePath = @"Resources\melvodex-logo.png";

        // Identity shown on the balloon and in the registry registration.
        private const string AppUserModelId = "Melvodex.Jalrira";
        private const string AppDisplayName = "Jalrira";

        private readonly NotifyIcon _notifyIcon;
        private readonly Timer _lifetimeTimer;

        // Owns an HICON allocated from the logo PNG; released again on Dispose.
        private IntPtr _logoIconHandle = IntPtr.Zero;

        [DllImport("shell32.dll", PreserveSig = false)]
        private static extern void SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string appId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        public NotificationToast(string title, string message)
        {
            // Minimized, borderless, transparent and zero-sized: the form exists only to host the
            // tray icon and its message loop.
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            Opacity = 0;
            Size = new Size(0, 0);

            Load += OnLoad;

            string logoPath = ResolveLogoPath();
            // Done before the NotifyIcon is made visible, so the identity is in place when the
            // balloon appears.
            RegisterAppIdentity(logoPath);

            // Accept either real newlines or literal "\n" / "\r\n" escapes in the message text, so
            // callers that don't pass actual control characters still get a multi-line balloon.
            string displayMessage = (message ?? string.Empty)
                .Replace("\\r\\n", "\n")
                .Replace("\\n", "\n");

            _notifyIcon = new NotifyIcon
            {
                Icon = LoadLogoIcon(logoPath),
                Visible = true,
                BalloonTipTitle = title,
                BalloonTipText = displayMessage,
                BalloonTipIcon = ToolTipIcon.None
            };

            // ProcessLingerMs is longer than BalloonTimeoutMs, so the form outlives the balloon by
            // about one second before closing.
            _lifetimeTimer = new Timer { Interval = ProcessLingerMs };
            _lifetimeTimer.Tick += (s, e) => Close();
        }

        private void OnLoad(object sender, EventArgs e)
        {
            // Hide in Load keeps the host form off screen; only the tray balloon is shown.
            Hide();
            _notifyIcon.ShowBalloonTip(BalloonTimeoutMs);
            _lifetimeTimer.Start();
        }

        private static string ResolveLogoPath()
        {
            // Falls back to an empty directory, giving a path relative to the current directory.
            string appDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty;
            return System.IO.Path.Combine(appDir, LogoRelativePath);
        }

        /// <summary>
        /// Registers a human-readable name and icon for AppUserModelId under HKCU, so the OS can resolve
        /// the sender when it shows balloons and notifications. Best effort: a failure here only affects
        /// attribution, never the balloon itself.
        /// </summary>
        private static void RegisterAppIdentity(string logoPath)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    @"Software\Classes\AppUserModelId\" + AppUserModelId))
                {
                    // CreateSubKey may return null; the identity is then left unregistered.
                    if (key != null)
                    {
                        key.SetValue("DisplayName", AppDisplayName, RegistryValueKind.String);
                        // IconUri is written only when the logo file exists.
                        if (!string.IsNullOrEmpty(logoPath) && System.IO.File.Exists(logoPath))
                        {
                            key.SetValue("IconUri", logoPath, RegistryValueKind.String);
                        }
                    }
                }
            }
            catch
            {
                // Registration is cosmetic; swallow failures (read-only profile, policy, etc.).
            }

            try
            {
                // PreserveSig = false turns a failing HRESULT into an exception, which is why this
                // is wrapped in try.
                SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            }
            catch
            {
                // Cosmetic only; a failure here just leaves the app attributed normally.
            }
        }

        /// <summary>
        /// Loads the tray/balloon icon from the logo PNG, falling back to the host executable's
        /// own icon and finally the stock application icon if the PNG cannot be read.
        /// </summary>
        private Icon LoadLogoIcon(string logoPath)
        {
            try
            {
                if (System.IO.File.Exists(logoPath))
                {
                    using (Bitmap bitmap = new Bitmap(logoPath))
                    {
                        // GetHicon creates an unmanaged icon handle that the Bitmap does not own,
                        // so it outlives the using block.
                        _logoIconHandle = bitmap.GetHicon();
                        // FromHandle borrows rather than copies, so _logoIconHandle must survive as
                        // long as the NotifyIcon uses the icon it returned. It is destroyed in Dispose.
                        return Icon.FromHandle(_logoIconHandle);
                    }
                }
            }
            catch
            {
                // Fall through to the executable icon below.
            }

            try
            {
                // ExtractAssociatedIcon can return null, hence the stock icon fallback.
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _lifetimeTimer?.Stop();
                _lifetimeTimer?.Dispose();

                if (_notifyIcon != null)
                {
                    // Hidden before Dispose so the icon leaves the tray at once.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }

                // The handle is destroyed only after the NotifyIcon is disposed, since its icon
                // borrows this handle.
                if (_logoIconHandle != IntPtr.Zero)
                {
                    DestroyIcon(_logoIconHandle);
                    _logoIconHandle = IntPtr.Zero;
                }
            }
            base.Dispose(disposing);
        }
    }
}
