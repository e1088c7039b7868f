/*
 * Tests the WinSystemUI program entry points, Program.Main and Program.ForwardArguments, along
 * with the Splash form's spinner and the host-object map that HostObjects.Create builds for the
 * page. A static constructor points the test domain at the program's own config file before any
 * test reads appSettings. Tests call Main directly and check Environment.ExitCode, resetting it to
 * 0 so the next call or test starts clean.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NativeCode;
using Xunit;

namespace WinSystemUI.Tests
{
    public class WinSystemUITests
    {
        static WinSystemUITests()
        {
            // The tests run in the runner's own domain (xunit.runner.json), which reads the
            // runner's config: point it at the program's settings (Mono keeps the domain's setup
            // in SetupInformationNoCopy).
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(AppDomain.CurrentDomain);
            // The program's settings file sits beside the test assembly as its name plus
            // ".config"; RefreshSection drops any appSettings already cached from the runner's
            // config.
            setup.ConfigurationFile = typeof(WinSystemUITests).Assembly.Location + ".config";
            ConfigurationManager.RefreshSection("appSettings");
        }

        [Fact]
        public async Task JalriraUrlStart_ReachesTheListenerOfTheMapsLoginService_AndFailsWithoutOne()
        {
            // With no listener running yet, forwarding a link returns false.
            Assert.False(Program.ForwardArguments(new[] { "jalrira://register" }, 300));

            var script = new TaskCompletionSource<string>();
            // The callback receives each script the service sends to the page and answers "null";
            // TrySetResult keeps only the first script.
            var hostObjects = HostObjects.Create(s => { script.TrySetResult(s); return Task.FromResult("null"); }, new SynchronizationContext());
            ((SpaceOsLoginService)hostObjects["spaceOsLoginService"]).CreatePipeServer();

            // A registration link without its token: the listener tells the page so.
            Program.Main(new[] { "jalrira://register?id=1" });

            // The 10-second race fails the test rather than hanging if no script arrives.
            Assert.Same(script.Task, await Task.WhenAny(script.Task, Task.Delay(10000)));
            Assert.Equal("RegistrationFailed(\"invalid-link\")", script.Task.Result);
            // Handing the link to a running listener leaves the exit code at 0.
            Assert.Equal(0, System.Environment.ExitCode);
        }

        [Fact]
        public void Splash_TurnsItsSpinner_ReleasingEachFrameItReplaces()
        {
            using var splash = new Splash("Starting...");
            // Single throws unless the splash holds exactly one spinner and that spinner holds
            // exactly one picture box.
            var picture = splash.Controls.OfType<SpinnerWithMessage>().Single().Controls.OfType<System.Windows.Forms.PictureBox>().Single();
            var first = picture.Image;
            splash.Show();
            // With no message loop running, DoEvents lets the spinner's updates run; the loop
            // stops once the image changes or after five seconds.
            for (var until = DateTime.Now.AddSeconds(5); picture.Image == first && DateTime.Now < until; Thread.Sleep(10))
            {
                System.Windows.Forms.Application.DoEvents();
            }
            Assert.NotSame(first, picture.Image);
            // A disposed System.Drawing image throws ArgumentException on Width, which shows the
            // replaced frame was released.
            Assert.Throws<ArgumentException>(() => first.Width);
        }

        [Fact]
        public void GpuUpdateStart_RefusesAnUnknownOrMissingWindowName_BeforeAnyWpfCall()
        {
            try
            {
                // Under Mono a call reaching the WPF method would throw FileNotFoundException.
                Program.Main(new[] { "--gpu-update", "bogus" });
                Assert.Equal(2, System.Environment.ExitCode);
                // Resetting between calls makes the second check depend only on the call that has
                // no window name.
                System.Environment.ExitCode = 0;
                Program.Main(new[] { "--gpu-update" });
                Assert.Equal(2, System.Environment.ExitCode);
            }
            finally
            {
                // Reset here so a failed assertion doesn't leave 2 for later tests or for the
                // process.
                System.Environment.ExitCode = 0;
            }
        }

        [Fact]
        public void HostObjectMap_HoldsEveryServiceByItsPageName_EachOneComVisible()
        {
            var hostObjects = HostObjects.Create(s => Task.FromResult("null"), new SynchronizationContext());

            // The sorted keys must be exactly these nine page names, with none missing and none
            // extra.
            Assert.Equal(new[] { "appService", "feedbackFormService", "logService", "policyService", "settingsService", "spaceOsLoginService",
                                 "systemUIManager", "testService", "updateService" }, hostObjects.Keys.OrderBy(k => k));
            Assert.Same(SystemUIManager.Instance, hostObjects["systemUIManager"]);
            // AddHostObjectToScript takes only COM-visible objects.
            Assert.All(hostObjects.Values, o => Assert.True(o.GetType().GetCustomAttribute<ComVisibleAttribute>()?.Value));
        }
    }
}
