// Stand-in for Spacedog, the Windows service that repairs the graphics driver. It serves the pipe
// that WinSystemUI's GpuDriverRepairPipeClient calls and simulates a repair; no driver is touched.
//
// Pipe "SpacedogGpuDriverRepair", byte mode, one connection per call: the client writes one JSON
// line, the server answers one JSON line and closes.
//   {"Command":"StartRepair"}   -> {"Result":"Started"|"NoDriverUpdate"|"JalriraRunning"}
//   {"Command":"GetStatus"}     -> {"RepairInProgress":b,"Phase":s,"Progress":n,
//                                   "TargetDriverVersion":s,"LastRepairResult":s,"Tainted":b}
//   {"Command":"ArmForReboot"}  -> {"Armed":true}
//   {"Command":"ReportUiEvent","Screen":s,"Event":s,"Extra":s} -> {"Ok":true}
//   anything else               -> {"Error":"unknown command"}
//
// Usage: mono Spacedog.exe [--result <LastRepairResult>] [--answer Started|NoDriverUpdate|JalriraRunning]
//                          [--tainted] [--step-ms <ms>]
// A started repair walks downloading (0..100 %), verifying and installing, one step every
// --step-ms (500 by default), then goes idle with --result (success by default) as its
// LastRepairResult. --answer NoDriverUpdate leaves the driver as it is, already_up_to_date;
// --tainted marks every LastRepairResult as tainted.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Spacedog
{
    internal static class Program
    {
        private const string PipeName = "SpacedogGpuDriverRepair";
        private const string TargetDriverVersion = "32.0.101.6000";

        private static readonly object _lock = new object();
        private static string _answer = "Started";
        private static string _result = "success";
        private static bool _tainted;
        private static int _stepMs = 500;

        private static bool _inProgress;
        private static string _phase = "idle";
        private static int _progress;
        private static string _lastResult;
        private static bool _armed;

        private static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--result": _result = value; i++; break;
                    case "--answer": _answer = value; i++; break;
                    case "--tainted": _tainted = true; break;
                    case "--step-ms": _stepMs = int.Parse(value); i++; break;
                    default:
                        Console.Error.WriteLine($"unknown argument {args[i]}");
                        return 2;
                }
            }
            Console.WriteLine($"Spacedog stand-in: pipe {PipeName}, answer {_answer}, result {_result}" +
                              (_tainted ? ", tainted" : ""));
            while (true)
            {
                var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
                server.WaitForConnection();
                Task.Run(() => Serve(server));
            }
        }

        private static void Serve(NamedPipeServerStream server)
        {
            using (server)
            {
                try
                {
                    var utf8 = new UTF8Encoding(false);
                    string line = new StreamReader(server, utf8).ReadLine();
                    if (line == null)
                    {
                        return;
                    }
                    JObject reply = Handle(JObject.Parse(line));
                    new StreamWriter(server, utf8) { AutoFlush = true }.WriteLine(reply.ToString(Formatting.None));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"request failed: {ex.Message}");
                }
            }
        }

        private static JObject Handle(JObject request)
        {
            string command = (string)request["Command"];
            lock (_lock)
            {
                switch (command)
                {
                    case "StartRepair":
                        Console.WriteLine($"StartRepair -> {_answer}");
                        if (_answer == "NoDriverUpdate")
                        {
                            _lastResult = "already_up_to_date";
                        }
                        else if (_answer == "Started" && !_inProgress)
                        {
                            _inProgress = true;
                            _phase = "downloading";
                            _progress = 0;
                            new Thread(RunRepair) { IsBackground = true }.Start();
                        }
                        return new JObject { ["Result"] = _answer };
                    case "GetStatus":
                        return new JObject
                        {
                            ["RepairInProgress"] = _inProgress,
                            ["Phase"] = _phase,
                            ["Progress"] = _progress,
                            ["TargetDriverVersion"] = TargetDriverVersion,
                            ["LastRepairResult"] = _lastResult,
                            ["Tainted"] = _tainted && _lastResult != null
                        };
                    case "ArmForReboot":
                        _armed = true;
                        Console.WriteLine("ArmForReboot: the repair will run at the next boot");
                        return new JObject { ["Armed"] = _armed };
                    case "ReportUiEvent":
                        Console.WriteLine($"ui event: {request["Screen"]} {request["Event"]}" +
                                          (request["Extra"]?.Type == JTokenType.String ? $" ({request["Extra"]})" : ""));
                        return new JObject { ["Ok"] = true };
                    default:
                        Console.WriteLine($"unknown command {command}");
                        return new JObject { ["Error"] = "unknown command" };
                }
            }
        }

        /// <summary>Walks the phases one step at a time, then goes idle with the chosen result.</summary>
        private static void RunRepair()
        {
            for (int percent = 0; percent <= 100; percent += 10)
            {
                Step("downloading", percent);
            }
            for (int i = 0; i < 3; i++)
            {
                Step("verifying", 0);
            }
            for (int i = 0; i < 5; i++)
            {
                Step("installing", 0);
            }
            lock (_lock)
            {
                _inProgress = false;
                _phase = "idle";
                _progress = 0;
                _lastResult = _result;
            }
            Console.WriteLine($"repair finished: {_result}");
        }

        private static void Step(string phase, int progress)
        {
            lock (_lock)
            {
                Console.WriteLine(phase == "downloading" ? $"phase {phase} {progress}%" : $"phase {phase}");
                _phase = phase;
                _progress = progress;
            }
            Thread.Sleep(_stepMs);
        }
    }
}
