/*
 * Tests the pipe client by running servers on its pipe name inside the test process. Serve creates
 * all its listeners before returning, so the client finds the pipe, then handles them one after
 * another on a background task. Each connection gets one JSON request line and either one reply
 * line or silence. The task's result lists requests in the order served, so tests can check what
 * each call sent. Tests without a server check that calls give up within a bounded time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using WinSystemUI;
using Xunit;

namespace GpuDriverRepair.Tests
{
    public class GpuDriverRepairPipeClientTests
    {
        /// <summary>
        /// Listens on the client's pipe for a number of calls, answering each request line with
        /// reply(request); a null reply keeps silent until the client hangs up.
        /// </summary>
        private static Task<List<JObject>> Serve(int calls, Func<JObject, string> reply)
        {
            // The instance limit equals calls, so every listener can exist at once.
            var servers = Enumerable.Range(0, calls)
                .Select(_ => new NamedPipeServerStream(GpuDriverRepairPipeClient.PipeName, PipeDirection.InOut, calls))
                .ToList();
            // ToList inside the task handles each server in turn before the task completes.
            return Task.Run(() => servers.Select(server =>
            {
                using (server)
                {
                    server.WaitForConnection();
                    var reader = new StreamReader(server);
                    var request = JObject.Parse(reader.ReadLine());
                    string line = reply(request);
                    if (line != null)
                    {
                        new StreamWriter(server) { AutoFlush = true }.WriteLine(line);
                    }
                    else
                    {
                        // With no reply, this read returns only once the client closes its end, so
                        // the server outlives the client's timeout.
                        reader.ReadLine();
                    }
                    return request;
                }
            }).ToList());
        }

        [Fact]
        public void EachCallSendsItsCommandAndReadsTheReply()
        {
            var server = Serve(4, request =>
            {
                switch ((string)request["Command"])
                {
                    // Each reply is the JSON the client parses for that command. ReportUiEvent
                    // gets the default reply.
                    case "StartRepair": return "{\"Result\":\"JalriraRunning\"}";
                    case "GetStatus": return "{\"RepairInProgress\":true,\"Phase\":\"downloading\",\"Progress\":40," +
                                             "\"TargetDriverVersion\":\"32.0\",\"LastRepairResult\":\"success\",\"Tainted\":true}";
                    case "ArmForReboot": return "{\"Armed\":true}";
                    default: return "{\"Ok\":true}";
                }
            });

            GpuDriverRepairPipeClient.ReportUiEvent("1_reboot", "reboot_failed", "Win32Exception");
            Assert.Equal(GpuDriverRepairPipeClient.StartResult.JalriraRunning, GpuDriverRepairPipeClient.StartRepair());
            var status = GpuDriverRepairPipeClient.GetStatus();
            Assert.True(GpuDriverRepairPipeClient.ArmForReboot());

            Assert.True(status.RepairInProgress);
            Assert.Equal("downloading", status.Phase);
            Assert.Equal(40, status.Progress);
            Assert.Equal("32.0", status.TargetDriverVersion);
            Assert.Equal("success", status.LastRepairResult);
            Assert.True(status.Tainted);
            // The timeout keeps the test from hanging if a call never connected.
            Assert.True(server.Wait(5000));
            var requests = server.Result;
            Assert.Equal(new[] { "ReportUiEvent", "StartRepair", "GetStatus", "ArmForReboot" },
                         requests.ConvertAll(r => (string)r["Command"]));
            Assert.Equal("1_reboot", (string)requests[0]["Screen"]);
            Assert.Equal("reboot_failed", (string)requests[0]["Event"]);
            Assert.Equal("Win32Exception", (string)requests[0]["Extra"]);
        }

        [Fact]
        public void AnUnknownStartResultIsAnError()
        {
            // A Result name the client doesn't know maps to Error.
            var server = Serve(1, request => "{\"Result\":\"Later\"}");
            Assert.Equal(GpuDriverRepairPipeClient.StartResult.Error, GpuDriverRepairPipeClient.StartRepair());
            Assert.True(server.Wait(5000));
        }

        [Fact]
        public void WithoutSpacedogEachCallGivesItsNoReplyResultWithinItsTimeout()
        {
            var watch = Stopwatch.StartNew();
            GpuDriverRepairPipeClient.ReportUiEvent("4_now", "shown");
            // With no server, ReportUiEvent returns within two seconds. The other three calls give
            // null, Unreachable and false, and all four finish within ten seconds.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
            Assert.Null(GpuDriverRepairPipeClient.GetStatus());
            Assert.Equal(GpuDriverRepairPipeClient.StartResult.Unreachable, GpuDriverRepairPipeClient.StartRepair());
            Assert.False(GpuDriverRepairPipeClient.ArmForReboot());
            Assert.InRange(watch.ElapsedMilliseconds, 0, 10000);
        }

        [Fact]
        public void ASilentSpacedogGivesNoStatusWithinTheTimeout()
        {
            var server = Serve(1, request => null);
            var watch = Stopwatch.StartNew();
            Assert.Null(GpuDriverRepairPipeClient.GetStatus());
            // The client stops waiting within 2.5 seconds and returns null. The server then
            // finishes because the client hung up.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2500);
            Assert.True(server.Wait(5000));
        }
    }
}
