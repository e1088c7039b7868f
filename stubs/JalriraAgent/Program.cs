// Stand-in for the running Jalrira app's agent (the real one can't be had here). It serves the
// agent's three named pipes in byte mode with the program's protocol: one JSON message per line,
// {"Type":"<request type name>","Body":{...}}, answered on the same connection by one line
// {"Type":"Jalrira.Core.Communication.Response+<SuccessResponse|SuccessWithPayload|ErrorResponse>","Body":{...}}.
// It keeps the state the requests set, prints every request, and answers an error for a request
// it doesn't know (or for every request when started with --refuse).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalriraAgent
{
    internal static class Program
    {
        private const string ReplyPrefix = "Jalrira.Core.Communication.Response+";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly object Lock = new object();
        private static bool _refuse;

        // What the requests set.
        private static readonly Dictionary<int, string> NativeApps = new Dictionary<int, string>();
        private static readonly List<string> UIWindows = new List<string>();
        private static readonly Dictionary<string, object> Settings = new Dictionary<string, object>();

        private static readonly Dictionary<string, Func<Dictionary<string, object>, (string type, object body)>> NativeUIRequests =
            new Dictionary<string, Func<Dictionary<string, object>, (string, object)>>
            {
                ["RegisterNativeAppRequest"] = b =>
                {
                    NativeApps[(int)b["ProcessId"]] = (string)b["AppName"];
                    return Success();
                },
                ["RegisterUIWindowRequest"] = b =>
                {
                    var pid = (int)b["ParentAppProcessId"];
                    if (!NativeApps.ContainsKey(pid)) return Error($"No native app registered with process id {pid}");
                    UIWindows.Add($"{NativeApps[pid]}: {b["WindowTitle"]}");
                    return Success();
                },
                ["SetTrackingModeRequest"] = b => Set("6dof", b["Enable6Dof"]),
                ["SetWindowsScalingRequest"] = b => Set("WindowsScaling", b["Scaling"]),
                ["SetJalriraLayoutsRequest"] = b => Set("LayoutsEnabled", b["Enabled"]),
                ["OpenLayoutEditorRequest"] = b => Set("LayoutEditorOpened", DateTime.Now.ToString("T")),
            };

        private static readonly Dictionary<string, Func<Dictionary<string, object>, (string type, object body)>> LoginRequests =
            new Dictionary<string, Func<Dictionary<string, object>, (string, object)>>
            {
                ["LoginIsOver"] = b => Set("LoginSuccessful", b["IsLoginSuccessful"]),
                ["CheckLoginRequest"] = b => Set("LoggedIn", b["IsLoggedIn"]),
            };

        private static void Main(string[] args)
        {
            _refuse = args.Contains("--refuse");
            Serve("JalriraNativeUIPipe", NativeUIRequests);
            Serve("JalriraLoginPipe", LoginRequests);
            // The program opens a client on the command pipe but sends it nothing known here.
            Serve("JalriraCommandPipe", new Dictionary<string, Func<Dictionary<string, object>, (string, object)>>());
            Console.WriteLine($"Jalrira agent stand-in running{(_refuse ? ", refusing every request" : "")}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        private static (string, object) Success() => ("SuccessResponse", new { });

        private static (string, object) Error(string message) => ("ErrorResponse", new { ErrorMessage = message });

        private static (string, object) Set(string name, object value)
        {
            Settings[name] = value;
            return Success();
        }

        private static void Serve(string pipeName, Dictionary<string, Func<Dictionary<string, object>, (string, object)>> handlers)
        {
            new Thread(() =>
            {
                while (true)
                {
                    var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    server.WaitForConnection();
                    Task.Run(() => Handle(pipeName, server, handlers));
                }
            }) { IsBackground = true }.Start();
        }

        private static void Handle(string pipeName, NamedPipeServerStream server,
            Dictionary<string, Func<Dictionary<string, object>, (string, object)>> handlers)
        {
            using (server)
            using (var reader = new StreamReader(server, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var (type, body) = Answer(pipeName, line, handlers);
                        writer.WriteLine(Json.Serialize(new Dictionary<string, object> { ["Type"] = ReplyPrefix + type, ["Body"] = body }));
                    }
                }
                catch (IOException e)
                {
                    Console.WriteLine($"[{pipeName}] connection lost: {e.Message}");
                }
            }
        }

        private static (string, object) Answer(string pipeName, string line,
            Dictionary<string, Func<Dictionary<string, object>, (string, object)>> handlers)
        {
            lock (Lock)
            {
                (string type, object body) reply;
                string typeName = null;
                try
                {
                    var message = Json.Deserialize<Dictionary<string, object>>(line);
                    typeName = message.TryGetValue("Type", out var t) ? t as string : null;
                    var body = message.TryGetValue("Body", out var b) ? b as Dictionary<string, object> : null;
                    // The sender names its own type; the agent knows a request by its class name.
                    var shortName = typeName?.Split('.', '+').Last();
                    if (shortName == null || !handlers.TryGetValue(shortName, out var handler))
                        reply = Error($"Unknown request type '{typeName}' on {pipeName}");
                    else if (_refuse)
                        reply = Error($"{shortName} refused");
                    else
                        reply = handler(body ?? new Dictionary<string, object>());
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is KeyNotFoundException || e is InvalidCastException)
                {
                    reply = Error($"Malformed request: {e.Message}");
                }
                Console.WriteLine($"[{pipeName}] {line}");
                Console.WriteLine($"    -> {reply.type} {Json.Serialize(reply.body)}");
                if (reply.type != "ErrorResponse")
                {
                    Console.WriteLine($"    state: {Json.Serialize(Settings)} apps: {Json.Serialize(NativeApps.Select(a => $"{a.Key}={a.Value}"))} windows: {Json.Serialize(UIWindows)}");
                }
                return reply;
            }
        }
    }
}
