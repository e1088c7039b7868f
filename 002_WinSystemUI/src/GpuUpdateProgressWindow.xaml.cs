using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace WinSystemUI
{
    /// <summary>
    /// Shows the graphic-driver repair progress, polled over the pipe 1/sec from Spacedog. The repair
    /// itself runs in Spacedog; this popup only makes the wait visible.
    /// </summary>
    public partial class GpuUpdateProgressWindow : Window
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("GpuUpdate");
        private const string Screen = "2_progress";
        private const string SuccessScreen = "3_success";

        /// <summary>
        /// 15 polls with no sign of a repair (about 15 seconds) before giving up.
        /// </summary>
        private const int MaxPollsWithoutStarting = 15;

        private readonly DispatcherTimer _pollTimer;
        private readonly DispatcherTimer _jalriraWatch;
        /// <summary>
        /// Stays false until a status reports RepairInProgress; while false, an idle status means
        /// the repair has not started yet rather than finished.
        /// </summary>
        private bool _sawInProgress;
        /// <summary>
        /// Shared by both give-up paths: polls with no reply and idle polls before any repair both
        /// count toward MaxPollsWithoutStarting.
        /// </summary>
        private int _pollsWithoutStarting;

        private int _polls;

        /// <summary>
        /// Set true just before this popup is launched from the "Update your graphic driver" reminder
        /// popup; left false when Spacedog launches it. Reported as launchedBy when the popup is shown.
        /// </summary>
        public static bool LaunchedFromReminder { get; set; }
        private string _lastPhase;
        private string _lastResult;

        public GpuUpdateProgressWindow()
        {
            InitializeComponent();
            // One-shot in practice: Poll stops the timer on entry and restarts it only when
            // another poll is wanted, so a slow GetStatus never overlaps the next tick.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _pollTimer.Tick += (s, e) => Poll();
            // Started only when the success panel is shown; it then checks every 2 seconds whether
            // Jalrira has come up.
            _jalriraWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _jalriraWatch.Tick += (s, e) => CloseOnceJalriraIsRunning();
            Loaded += (s, e) =>
            {
                string launchedBy = LaunchedFromReminder ? "reminder" : "spacedog";
                _log.Info($"GpuUpdateProgressWindow: shown (launchedBy={launchedBy})");
                GpuDriverRepairPipeClient.ReportUiEvent(Screen, "shown", extra: launchedBy);
                // The first poll runs immediately on load instead of waiting a full second for the
                // first tick.
                Poll();
            };
            Closed += (s, e) =>
            {
                // Both timers are stopped on close so no Tick fires Poll or Close against a closed
                // window.
                _pollTimer.Stop();
                _jalriraWatch.Stop();
                _log.Info($"GpuUpdateProgressWindow: closed after {_polls} polls " +
                          $"(last phase {_lastPhase ?? "none"}, last result {_lastResult ?? "none"})");
            };
        }

        /// <summary>
        /// The success screen closes itself once Jalrira is running.
        /// </summary>
        private void CloseOnceJalriraIsRunning()
        {
            if (IsJalriraRunning())
            {
                _log.Info("GpuUpdateProgressWindow: Jalrira is running, closing the success screen");
                GpuDriverRepairPipeClient.ReportUiEvent(SuccessScreen, "auto_closed");
                Close();
            }
        }

        private static bool IsJalriraRunning()
        {
            bool running = false;
            foreach (var p in Process.GetProcesses())
            {
                string name = p.ProcessName;
                // The name is read before disposing, since ProcessName is not available after the
                // Process is disposed.
                p.Dispose();
                // Matches a process named exactly Jalrira, or any name starting with jalrira-,
                // case-insensitively. The loop goes on, so every Process is disposed.
                if (name.Equals("Jalrira", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("jalrira-", StringComparison.OrdinalIgnoreCase))
                {
                    running = true;
                }
            }
            return running;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // A close after success or already_up_to_date is reported against the success screen;
            // anything else counts as closing the progress screen.
            string screen = _lastResult == "success" || _lastResult == "already_up_to_date"
                ? SuccessScreen
                : Screen;
            // Falls back from the final result to the last phase, so the report says how far the
            // repair had got when the user closed.
            string at = _lastResult ?? _lastPhase ?? "before any status";
            _log.Warn($"GpuUpdateProgressWindow: closed by the user ({at}); the repair continues in Spacedog");
            GpuDriverRepairPipeClient.ReportUiEvent(screen, "dismissed", extra: at);
            Close();
        }

        private static string MessageFor(string phase, int progress)
        {
            switch (phase)
            {
                case "downloading":
                    return $"Downloading update... {progress}%";
                case "verifying":
                    return "Verifying update...";
                case "installing":
                    return "Installing update... this can take a few minutes.";
                default:
                    return "Starting...";
            }
        }

        private void ShowPhase(string phase, int progress)
        {
            // The installing phase has no percentage, so the bar runs indeterminate and Value is
            // left as it was.
            bool indeterminate = phase == "installing";
            Progress.IsIndeterminate = indeterminate;
            if (!indeterminate)
            {
                Progress.Value = progress;
            }
            ProgressText.Text = MessageFor(phase, progress);
            // Only phase changes are logged, so the once-a-second poll does not flood the log.
            if (phase != _lastPhase)
            {
                _log.Info($"GpuUpdateProgressWindow: phase {phase} ({progress}%)");
                _lastPhase = phase;
            }
        }

        private void Poll()
        {
            // Stopping first guarantees no tick fires while this poll runs; each path below either
            // restarts the timer or ends the window.
            _pollTimer.Stop();
            _polls++;

            GpuDriverRepairPipeClient.Status status = GpuDriverRepairPipeClient.GetStatus();
            if (status == null)
            {
                // Spacedog is not answering right now; keep trying a while.
                _pollsWithoutStarting++;
                _log.Warn($"GpuUpdateProgressWindow: status poll got no reply " +
                          $"({_pollsWithoutStarting}/{MaxPollsWithoutStarting})");
                // The check is strictly greater, so it gives up on the 16th failing poll, e.g.
                // count reaches 16 > 15 after about 16 seconds.
                if (_pollsWithoutStarting > MaxPollsWithoutStarting)
                {
                    ShowFailureAndClose(
                        "Could not reach Spacedog to check on the update. Please contact support@helpdesk.example or your IT department.",
                        uiEvent: "gave_up_no_spacedog");
                    return;
                }
                _pollTimer.Start();
                return;
            }

            if (status.RepairInProgress)
            {
                if (!_sawInProgress)
                {
                    _log.Info($"GpuUpdateProgressWindow: repair observed in progress after {_polls} polls " +
                              $"(phase {status.Phase}, target {status.TargetDriverVersion})");
                }
                _sawInProgress = true;
                ShowPhase(status.Phase, status.Progress);
                _pollTimer.Start();
                return;
            }

            // Idle. Before any repair was seen, only an untainted already_up_to_date counts as done;
            // otherwise keep waiting for the repair to start, up to MaxPollsWithoutStarting polls.
            if (!_sawInProgress && status.LastRepairResult == "already_up_to_date" && !status.Tainted)
            {
                ShowCompletion(status.LastRepairResult);
                return;
            }
            if (!_sawInProgress)
            {
                _pollsWithoutStarting++;
                if (_pollsWithoutStarting > MaxPollsWithoutStarting)
                {
                    ShowFailureAndClose(
                        "The update did not start. Please contact support@helpdesk.example or your IT department.",
                        uiEvent: "gave_up_not_started");
                    return;
                }
                _pollTimer.Start();
                return;
            }
            // Reached only when idle after a repair was seen in progress, so LastRepairResult
            // belongs to this repair.
            ShowCompletion(status.LastRepairResult);
        }

        private void ShowCompletion(string result)
        {
            // Recorded first so a later close reports the final result and the close button picks
            // the success screen.
            _lastResult = result;
            _log.Info($"GpuUpdateProgressWindow: repair finished, result={result}");
            GpuDriverRepairPipeClient.ReportUiEvent(Screen, "completed", extra: result);
            switch (result)
            {
                case "success":
                case "already_up_to_date":
                    ProgressPanel.Visibility = Visibility.Collapsed;
                    SuccessPanel.Visibility = Visibility.Visible;
                    GpuDriverRepairPipeClient.ReportUiEvent(SuccessScreen, "shown");
                    // The success path returns instead of closing; the window stays up until
                    // Jalrira runs or the user closes it.
                    _jalriraWatch.Start();
                    return;
                case "success_reboot_required":
                    using (var reboot = new DialogReboot("System update", "Updates installed. Restart your computer to finish."))
                    {
                        reboot.ShowDialog();
                    }
                    break;
                case "success_shutdown_required":
                    MessageBox.Show(
                        "Updates installed. Please shut down your computer completely and power it back on to finish.",
                        "System update", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case "user_closed":
                    // The installer was closed or stopped early; close without a popup.
                    _log.Info("GpuUpdateProgressWindow: the installer reported user_closed; closing without a popup");
                    break;
                case "reboot_first":
                    ShowFailure("Please restart your computer, then try again.");
                    break;
                case "close_processes":
                    ShowFailure("Please close other applications, then try again.");
                    break;
                case "another_install":
                    ShowFailure("Another installation is already in progress. Please try again in a few minutes.");
                    break;
                case "insufficient_disk":
                    ShowFailure("Not enough free disk space to install the update. Please free up space and try again.");
                    break;
                case "jalrira_running":
                    ShowFailure("Please close Jalrira first, then try again.");
                    break;
                case "no_matching_driver":
                    // The package carries no driver for this GPU and the block was lifted, so the next
                    // plug-in starts Jalrira again. Say so, rather than a raw error code.
                    _log.Info("GpuUpdateProgressWindow: no driver for this GPU in the package; the block was lifted");
                    MessageBox.Show(
                        "No graphics driver update is available for this computer. Plug in your glasses to start Jalrira again. If it still doesn't start, please contact support@helpdesk.example or your IT department.",
                        "System update", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                default:
                    ShowFailure($"The update did not complete ({result}). Please contact support@helpdesk.example or your IT department.");
                    break;
            }
            // All non-success results close the window after their modal dialog is acknowledged.
            Close();
        }

        private void ShowFailure(string message)
        {
            _log.Warn($"GpuUpdateProgressWindow: {message}");
            MessageBox.Show(message, "System update", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void ShowFailureAndClose(string message, string uiEvent)
        {
            GpuDriverRepairPipeClient.ReportUiEvent(Screen, uiEvent);
            ShowFailure(message);
            Close();
        }
    }
}
