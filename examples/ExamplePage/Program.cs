using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NativeCode;
using Newtonsoft.Json;
using WinSystemUI;

namespace ExamplePage
{
    /// <summary>
    /// Does the web UI page's part where no WebView2 runtime can run: takes the host objects from
    /// WinSystemUI's map and runs the calls typed one per line, "object Method arg ...", for
    /// example `settingsService SetAutoRunOnGlasses false`. An argument with spaces goes in double
    /// quotes. Tasks are awaited and each result is printed as JSON; the scripts that the services
    /// run in the page are printed too. The calls run on a UI thread, as the page's do.
    /// </summary>
    internal static class Program
    {
        private static Dictionary<string, object> _hostObjects;

        [STAThread]
        private static void Main(string[] args)
        {
            // SpaceOsLoginService registers this program for the jalrira: scheme, so the browser
            // starts it with the sign-in or registration URL: hand it on as WinSystemUI does.
            if (args.Length > 0)
            {
                WinSystemUI.Program.Main(args);
                return;
            }
            var uiContext = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(uiContext);
            // The services log and forward to the agent as the program's start sets them up.
            WinSystemUI.Program.ConfigureLogging();
            JalriraNativeUIService.Initialize();
            _hostObjects = HostObjects.Create(RunScript, uiContext);
            Console.WriteLine("host objects: " + string.Join(", ", _hostObjects.Keys));

            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    var done = new ManualResetEventSlim();
                    uiContext.Post(async _ =>
                    {
                        await Call(line);
                        done.Set();
                    }, null);
                    done.Wait();
                }
                uiContext.Post(_ => Application.ExitThread(), null);
            }) { IsBackground = true };
            reader.Start();
            Application.Run();
        }

        private static Task<string> RunScript(string script)
        {
            Console.WriteLine("script: " + script);
            return Task.FromResult("null");
        }

        private static async Task Call(string line)
        {
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
            try
            {
                if (words.Length < 2 || !_hostObjects.TryGetValue(words[0], out var target))
                {
                    throw new ArgumentException("usage: <" + string.Join("|", _hostObjects.Keys) + "> <Method> [args]");
                }
                var args = words.Skip(2).ToArray();
                var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == words[1] && m.GetParameters().Count(p => !p.IsOptional) <= args.Length
                                         && m.GetParameters().Length >= args.Length)
                    ?? throw new ArgumentException($"{words[0]} has no method {words[1]} taking {args.Length} arguments");
                var parameters = method.GetParameters();
                var values = parameters.Select((p, i) => i < args.Length
                    ? Convert.ChangeType(args[i], p.ParameterType, System.Globalization.CultureInfo.InvariantCulture)
                    : p.DefaultValue).ToArray();

                object result = method.Invoke(target, values);
                if (result is Task task)
                {
                    await task;
                    result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result").GetValue(task) : null;
                }
                Console.WriteLine(method.ReturnType == typeof(void) || method.ReturnType == typeof(Task)
                    ? "done" : "result: " + JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + (ex is TargetInvocationException ? ex.InnerException : ex).Message);
            }
        }
    }
}
