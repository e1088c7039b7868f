using System.Diagnostics;
using System.Windows;

namespace WinSystemUI
{
    /// <summary>
    /// Restart and Install Graphic Drivers popup. "Restart and Install" arms the repair for the next
    /// boot and then reboots; "Restart" just reboots. If arming fails the restart still happens.
    /// </summary>
    public partial class GpuUpdateRebootWindow : Window
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("GpuUpdate");
        private const string Screen = "1_reboot";

        public GpuUpdateRebootWindow()
        {
            InitializeComponent();
            Loaded += (s, e) => GpuDriverRepairPipeClient.ReportUiEvent(Screen, "shown");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            GpuDriverRepairPipeClient.ReportUiEvent(Screen, "dismissed");
            Close();
        }

        private void RestartAndInstallButton_Click(object sender, RoutedEventArgs e)
        {
            GpuDriverRepairPipeClient.ReportUiEvent(Screen, "restart_and_install");
            // The click is reported before arming so the intent is recorded even if ArmForReboot
            // fails.
            if (!GpuDriverRepairPipeClient.ArmForReboot())
            {
                // Still restart, even though the repair will not run on its own afterwards.
                _log.Warn("GpuUpdateRebootWindow: arm failed; rebooting anyway, the repair will NOT auto-run after the reboot");
                GpuDriverRepairPipeClient.ReportUiEvent(Screen, "arm_failed");
            }
            // Reboot runs whether or not arming succeeded; an arm failure is only logged and
            // reported.
            Reboot();
            // Close still runs if shutdown.exe could not be started, since Reboot catches and
            // reports its own failure.
            Close();
        }

        private void RestartOnlyButton_Click(object sender, RoutedEventArgs e)
        {
            GpuDriverRepairPipeClient.ReportUiEvent(Screen, "restart_without_update");
            Reboot();
            Close();
        }

        private static void Reboot()
        {
            _log.Info("GpuUpdateRebootWindow: issuing shutdown /r /t 0");
            try
            {
                // /r /t 0 restarts immediately with no countdown; the window is hidden so no
                // console flashes.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "shutdown.exe",
                    Arguments = "/r /t 0",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            }
            catch (System.Exception ex)
            {
                // A reboot that never happens is reported, so it can be seen.
                _log.Error($"GpuUpdateRebootWindow: shutdown.exe failed: {ex.Message}");
                // Only the exception type name is sent, not the message.
                GpuDriverRepairPipeClient.ReportUiEvent(Screen, "reboot_failed", ex.GetType().Name);
            }
        }
    }
}
