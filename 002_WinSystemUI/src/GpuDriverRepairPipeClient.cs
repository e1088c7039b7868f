using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WinSystemUI
{
    /// <summary>
    /// Talks to Spacedog's graphics-driver repair over a local named pipe in byte mode: each call
    /// opens its own connection, writes one JSON request line ({"Command":"..."} plus its fields) and
    /// reads one JSON reply line. The windows call it on the UI thread, so every call gives up after a
    /// short timeout and none throws.
    /// </summary>
    public static class GpuDriverRepairPipeClient
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("GpuUpdate");
        public const string PipeName = "SpacedogGpuDriverRepair";

        private const int UiEventTimeoutMs = 1000;
        private const int StatusTimeoutMs = 1000;
        private const int CommandTimeoutMs = 3000;

        public enum StartResult
        {
            Started,
            NoDriverUpdate,
            JalriraRunning,
            /// <summary>No connection or no reply within the timeout.</summary>
            Unreachable,
            /// <summary>Spacedog answered, but not with a result this client knows.</summary>
            Error
        }

        public class Status
        {
            public bool RepairInProgress { get; set; }
            /// <summary>downloading, verifying or installing while a repair runs.</summary>
            public string Phase { get; set; }
            /// <summary>Percentage of the current phase (downloading only).</summary>
            public int Progress { get; set; }
            public string TargetDriverVersion { get; set; }
            /// <summary>The last finished repair's result, e.g. success or no_matching_driver.</summary>
            public string LastRepairResult { get; set; }
            /// <summary>LastRepairResult may no longer describe the installed driver.</summary>
            public bool Tainted { get; set; }
        }

        public static void ReportUiEvent(string screen, string uiEvent, string extra = null)
        {
            Send(new JObject { ["Command"] = "ReportUiEvent", ["Screen"] = screen, ["Event"] = uiEvent, ["Extra"] = extra },
                 UiEventTimeoutMs);
        }

        public static StartResult StartRepair()
        {
            JObject reply = Send(new JObject { ["Command"] = "StartRepair" }, CommandTimeoutMs);
            if (reply == null)
            {
                return StartResult.Unreachable;
            }
            return Enum.TryParse((string)reply["Result"], out StartResult result) && result <= StartResult.JalriraRunning
                ? result
                : StartResult.Error;
        }

        /// <summary>Spacedog's repair state, or null when it does not answer.</summary>
        public static Status GetStatus()
        {
            JObject reply = Send(new JObject { ["Command"] = "GetStatus" }, StatusTimeoutMs);
            try
            {
                return reply?.ToObject<Status>();
            }
            catch (JsonException ex)
            {
                _log.Warn($"GpuDriverRepairPipeClient: unreadable status: {ex.Message}");
                return null;
            }
        }

        /// <summary>Asks Spacedog to run the repair on the next boot; true once it confirms.</summary>
        public static bool ArmForReboot()
        {
            JObject reply = Send(new JObject { ["Command"] = "ArmForReboot" }, CommandTimeoutMs);
            return reply?["Armed"]?.Type == JTokenType.Boolean && (bool)reply["Armed"];
        }

        /// <summary>
        /// One request line out, one reply line back, all within timeoutMs; null on any failure. The
        /// exchange runs on a pool thread, so a silent or stuck Spacedog never holds the caller longer.
        /// </summary>
        private static JObject Send(JObject request, int timeoutMs)
        {
            string command = (string)request["Command"];
            var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
            Task<string> exchange = Task.Run(() =>
            {
                pipe.Connect(timeoutMs);
                var utf8 = new UTF8Encoding(false);
                var writer = new StreamWriter(pipe, utf8) { AutoFlush = true };
                writer.WriteLine(request.ToString(Formatting.None));
                return new StreamReader(pipe, utf8).ReadLine();
            });
            try
            {
                if (!exchange.Wait(timeoutMs))
                {
                    _log.Warn($"GpuDriverRepairPipeClient: {command}: no reply within {timeoutMs} ms");
                    return null;
                }
                if (exchange.Result == null)
                {
                    _log.Warn($"GpuDriverRepairPipeClient: {command}: Spacedog closed the pipe without a reply");
                    return null;
                }
                return JObject.Parse(exchange.Result);
            }
            catch (Exception ex)
            {
                Exception cause = ex is AggregateException agg ? agg.GetBaseException() : ex;
                _log.Warn($"GpuDriverRepairPipeClient: {command} failed: {cause.GetType().Name}: {cause.Message}");
                return null;
            }
            finally
            {
                // Ends a read still waiting after the timeout.
                pipe.Dispose();
            }
        }
    }
}
