/*
 * Shows the message in a fixed-size dialog that stays on top. Each button closes it through its
 * DialogResult, Yes or No, and only "Restart now" also launches shutdown.exe. A launch failure is
 * logged and never thrown, so the caller only sees the dialog result.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WinSystemUI
{
    /// <summary>
    /// Asks to restart the computer: "Restart now" restarts at once with shutdown /r /t 0, as
    /// GpuUpdateRebootWindow does; "Later" just closes.
    /// </summary>
    public class DialogReboot : Form
    {
        /// <summary>
        /// Uses the same "GpuUpdate" logger name as GpuDriverRepairPipeClient, so both write under
        /// one logger.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("GpuUpdate");

        public DialogReboot(string title, string message)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ClientSize = new Size(400, 130);

            var messageLabel = new Label
            {
                Text = message,
                Location = new Point(16, 16),
                Size = new Size(368, 60)
            };
            var restartButton = new Button
            {
                Text = "Restart now",
                Location = new Point(188, 88),
                Size = new Size(100, 28),
                DialogResult = DialogResult.Yes
            };
            var laterButton = new Button
            {
                Text = "Later",
                Location = new Point(296, 88),
                Size = new Size(88, 28),
                DialogResult = DialogResult.No
            };
            // ShowDialog returns Yes whether or not shutdown.exe starts, because the button's
            // DialogResult does not depend on this handler.
            restartButton.Click += (s, e) => Reboot();
            Controls.AddRange(new Control[] { messageLabel, restartButton, laterButton });
            // Enter presses "Restart now" and Esc presses "Later", so Esc answers No.
            AcceptButton = restartButton;
            CancelButton = laterButton;
        }

        private static void Reboot()
        {
            _log.Info("DialogReboot: issuing shutdown /r /t 0");
            try
            {
                // UseShellExecute false together with CreateNoWindow starts shutdown.exe without
                // showing a console window.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/r /t 0",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch (Exception ex)
            {
                _log.Error($"DialogReboot: shutdown.exe failed: {ex.Message}");
            }
        }
    }
}
