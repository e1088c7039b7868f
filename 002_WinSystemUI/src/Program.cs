using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using log4net.Appender;
using log4net.Layout;
using NativeCode;

namespace WinSystemUI
{
    public static class Program
    {
        /// <summary>
        /// The web UI's pages that the program opens in a Container: Main at start, Launcher
        /// through SystemUIManager.
        /// </summary>
        public enum RouteEnum
        {
            Main,
            Launcher
        }

        /// <summary>
        /// How long a start with a jalrira: URL waits for the running instance's listener.
        /// </summary>
        private const int ForwardTimeoutMs = 5000;

        /// <summary>
        /// The WinSystemUI log, in the folder where the feedback form collects it.
        /// </summary>
        public static readonly string LogFilePath = Path.Combine(
            Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            "LocalLow", "Melvodex", "Jalrira", "WinSystemUI.log");

        /// <summary>
        /// The first argument picks what this process does. Options that open WPF windows keep
        /// those calls in their own methods: Mono fails on any method that names a WPF type.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            string option = args.Length > 0 ? args[0] : "";

            // The OS starts the program with a jalrira: URL when the browser returns from sign-in
            // or a registration link: the running instance is waiting for it.
            if (option.StartsWith(SpaceOsLoginService.customProtocolScheme + ":", StringComparison.OrdinalIgnoreCase))
            {
                if (!ForwardArguments(args, ForwardTimeoutMs))
                {
                    Environment.ExitCode = 1;
                }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            switch (option)
            {
                case "--splash":
                    Application.Run(new Splash(ArgAt(args, 1)));
                    break;
                case "--toast":
                    Application.Run(new NotificationToast(ArgAt(args, 1), ArgAt(args, 2)));
                    break;
                case "--gpu-update" when Array.IndexOf(GpuUpdateWindowNames, ArgAt(args, 1)) < 0:
                    Console.Error.WriteLine($"--gpu-update takes reboot, now or progress, not '{ArgAt(args, 1)}'");
                    Environment.ExitCode = 2;
                    break;
                case "--gpu-update":
                    ConfigureLogging();
                    ShowGpuUpdateWindow(ArgAt(args, 1));
                    break;
                default:
                    ConfigureLogging();
                    JalriraNativeUIService.Initialize();
                    Application.Run(new Container(RouteEnum.Main, 800, 600, true, 5));
                    break;
            }
        }

        /// <summary>
        /// The names that --gpu-update takes, checked in Main, where Mono can run the check.
        /// </summary>
        private static readonly string[] GpuUpdateWindowNames = { "reboot", "now", "progress" };

        /// <summary>
        /// Opens the GPU driver update popup that Spacedog or the reminder asks for in a WPF
        /// Application, which ends when its last window closes. WPF only runs on Windows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowGpuUpdateWindow(string which)
        {
            System.Windows.Window window;
            switch (which)
            {
                case "reboot":
                    window = new GpuUpdateRebootWindow();
                    break;
                case "now":
                    window = new GpuUpdateNowWindow();
                    break;
                default: // "progress"
                    window = new GpuUpdateProgressWindow();
                    break;
            }
            new System.Windows.Application().Run(window);
        }

        private static string ArgAt(string[] args, int index)
        {
            return index < args.Length ? args[index] : "";
        }

        /// <summary>
        /// Sends the arguments to SpaceOsLoginService's listener in the running instance, as one
        /// JSON string array on one line. False when no listener takes them in time.
        /// </summary>
        public static bool ForwardArguments(string[] args, int timeoutMs)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", SpaceOsLoginService.ArgsPipeName, PipeDirection.InOut);
                pipe.Connect(timeoutMs);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
                writer.WriteLine(JsonSerializer.Serialize(args));
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                Console.Error.WriteLine("No running WinSystemUI took the arguments: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends the process's log to LogFilePath, the file the feedback form collects.
        /// </summary>
        public static void ConfigureLogging()
        {
            var appender = new FileAppender
            {
                File = LogFilePath,
                AppendToFile = true,
                Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
            };
            appender.ActivateOptions();
            log4net.Config.BasicConfigurator.Configure(appender);
        }
    }
}
