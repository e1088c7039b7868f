using System.Windows;

namespace WinSystemUI
{
    /// <summary>
    /// The reminder popup: "Graphic driver out of date. Please update before starting Jalrira.". The
    /// user installs the driver update now, or skips it for now. Either way the popup closes.
    /// </summary>
    public partial class GpuUpdateNowWindow : Window
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("GpuUpdate");
        private const string Screen = "4_now";

        /// <summary>
        /// Each screen reports "shown" from Loaded, so the event fires only once the window is
        /// actually on screen, not merely constructed.
        /// </summary>
        public GpuUpdateNowWindow()
        {
            InitializeComponent();
            // Screen tags all events from this popup as "4_now", distinct from 2_progress,
            // 3_success and 1_reboot.
            Loaded += (s, e) => GpuDriverRepairPipeClient.ReportUiEvent(Screen, "shown");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            GpuDriverRepairPipeClient.ReportUiEvent(Screen, "dismissed");
            Close();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            GpuDriverRepairPipeClient.ReportUiEvent(Screen, "skipped");
            Close();
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // The click is reported before StartRepair so it is recorded even when the pipe call
            // fails or blocks.
            GpuDriverRepairPipeClient.ReportUiEvent(Screen, "install_clicked");
            var startResult = GpuDriverRepairPipeClient.StartRepair();
            _log.Info($"GpuUpdateNowWindow: StartGpuDriverRepair -> {startResult}");
            if (startResult == GpuDriverRepairPipeClient.StartResult.Started ||
                startResult == GpuDriverRepairPipeClient.StartResult.NoDriverUpdate)
            {
                // The repair is under way (or there is nothing left to do), so hand off to the progress
                // popup, which polls Spacedog's status and reports whatever happens. LaunchedFromReminder
                // tags this hand-off 4_now -> 2_progress.
                GpuDriverRepairPipeClient.ReportUiEvent(Screen, "handoff_to_progress", startResult.ToString());
                // Must be set before the progress window is constructed and loaded, since its
                // Loaded handler reads this static to pick launchedBy.
                GpuUpdateProgressWindow.LaunchedFromReminder = true;
                new GpuUpdateProgressWindow().Show();
            }
            else if (startResult == GpuDriverRepairPipeClient.StartResult.JalriraRunning)
            {
                GpuDriverRepairPipeClient.ReportUiEvent(Screen, "blocked_jalrira_running");
                MessageBox.Show(
                    "Please close Jalrira first, then try again.",
                    "System update", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Could not ask Spacedog to start it.
                _log.Warn($"GpuUpdateNowWindow: could not start the repair ({startResult})");
                GpuDriverRepairPipeClient.ReportUiEvent(Screen, "start_failed", startResult.ToString());
                MessageBox.Show(
                    "Could not reach Spacedog to start the driver update. Please contact support@helpdesk.example or your IT department.",
                    "System update", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Every branch closes the reminder; the message boxes above are modal, so it closes
            // only after the user acknowledges them.
            Close();
        }
    }
}
