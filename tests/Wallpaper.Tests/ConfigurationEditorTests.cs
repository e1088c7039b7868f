/*
 * Drives ConfigurationEditor, a Windows Forms editor over an InteractiveWallpaper JSON file,
 * without ever showing the form. Buttons are found by their text anywhere in the control tree, and
 * their Click is raised through reflection. Outcomes are read from the StatusLabel text and from
 * the JSON that Apply writes back. Each test instance uses its own temporary file, deleted in
 * Dispose. The last test checks the tiers that AdaptiveResourceManager returns and that its
 * monitoring raises a change event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using InteractiveDesktopWallpaperFramework;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Wallpaper.Tests
{
    public class ConfigurationEditorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own file path.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

        public void Dispose() => File.Delete(path);

        private ConfigurationEditor Open(JObject configuration)
        {
            // The JSON is written before the wallpaper and the editor are created over the path.
            File.WriteAllText(path, configuration.ToString());
            return new ConfigurationEditor(new InteractiveWallpaper(path));
        }

        // Raises the button's Click as the user's click does; the form is not shown, so
        // PerformClick would not.
        private static void Click(Control root, string text)
        {
            // EndsWith lets button text carry a leading prefix; Single throws if no button, or
            // more than one, ends with the text.
            var button = All(root).OfType<Button>().Single(b => b.Text.EndsWith(text));
            // OnClick is protected, so it can only be reached through reflection.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(button, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Walks depth-first, yielding each child before its own descendants.
        /// </summary>
        private static IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

        /// <summary>
        /// Searches all nested controls; indexing [0] throws if no StatusLabel exists.
        /// </summary>
        private static string Status(Form editor) => editor.Controls.Find("StatusLabel", true)[0].Text;

        [Fact]
        public void EveryValueOfTheFileIsLoadedIntoTheFormAndAppliedBackToIt()
        {
            // The round trip compares the whole object as text, so Apply must write these keys in
            // this order with the same number forms, e.g. 120 staying an integer and 0.75 staying
            // 0.75.
            var configuration = new JObject
            {
                ["overlayResponsiveness"] = 0.75, ["dotSpacing"] = 120, ["maxDotSize"] = 6.5,
                ["influenceRadius"] = 300, ["windowMovementThreshold"] = 8, ["maxFPS"] = 40,
                ["cpuOnlyMode"] = true, ["dwmOptimization"] = true, ["maxFrameSkip"] = 4,
                ["redrawThreshold"] = 1.2, ["inactivityThreshold"] = 3000, ["idleFPS"] = 15,
                ["dotFirstColor"] = "rgba(255, 0, 0, 1.0)", ["dotFinalColor"] = "rgba(0, 0, 255, 1.0)",
                ["defaultDotSize"] = 2.5, ["rippleSpeed"] = 200, ["rippleMaxRadius"] = 900,
                ["windowPadding"] = 50, ["ringWidth"] = 300, ["enableMouseEvents"] = true,
                ["enableClickThrough"] = true, ["enableWindowDetection"] = true, ["opacity"] = 0.8,
                ["useWebGL"] = true, ["forceWebGL"] = true
            };
            using (var editor = Open(configuration))
            {
                Assert.Equal("Configuration loaded successfully", Status(editor));
                // Reload makes the wallpaper forget the values it read; absent keys leave the form
                // as it is, so what Apply writes can only come from the form.
                File.WriteAllText(path, "{}");
                Click(editor, "Reload");
                Click(editor, "Apply Changes");
                Assert.Equal("Configuration saved successfully!", Status(editor));
            }
            // The check runs after the editor is disposed, on the file as Apply left it.
            Assert.Equal(configuration.ToString(), JObject.Parse(File.ReadAllText(path)).ToString());
        }

        [Fact]
        public void AValueOutOfItsControlsRangeIsReportedInTheStatusLine()
        {
            // A maxFPS of 100 is beyond what the form's control takes, and the editor reports the
            // failure in its status line instead of throwing.
            using (var editor = Open(new JObject { ["maxFPS"] = 100 }))
                Assert.StartsWith("Error loading configuration:", Status(editor));
        }

        [Theory]
        [InlineData("Performance", 30, true, true, 10)]
        [InlineData("Quality", 60, false, false, 30)]
        [InlineData("Balanced", 45, false, true, 20)]
        public void EachPresetSetsItsValuesAndApplySavesThem(string preset, int maxFPS, bool cpuOnly, bool dwm, int idleFPS)
        {
            using (var editor = Open(new JObject()))
            {
                Click(editor, preset);
                Assert.Equal($"{preset.ToLower()} preset applied!", Status(editor));
                Click(editor, "Apply Changes");
            }
            var saved = JObject.Parse(File.ReadAllText(path));
            // Comparing one tuple shows all four values in a single failure message.
            Assert.Equal((maxFPS, cpuOnly, dwm, idleFPS),
                ((int)saved["maxFPS"], (bool)saved["cpuOnlyMode"], (bool)saved["dwmOptimization"], (int)saved["idleFPS"]));
        }

        [Fact]
        public void ResetPutsEveryValueBackToTheDefaultsForTheNextSave()
        {
            // From an empty file the form keeps its starting values, so this first save records
            // the defaults.
            using (var editor = Open(new JObject()))
                Click(editor, "Apply Changes");
            var defaults = File.ReadAllText(path);
            using (var editor = Open(new JObject { ["overlayResponsiveness"] = 0.29, ["maxFPS"] = 40, ["cpuOnlyMode"] = true }))
            using (var answer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Answers the confirmation Yes, as the user does.
                answer.Tick += (s, e) => Application.OpenForms.Cast<Form>()
                    .Where(f => f.Text == "Reset Configuration").ToList().ForEach(f => f.DialogResult = DialogResult.Yes);
                // The timer starts before Click because Reset's confirmation is modal and blocks
                // Click until it is answered; the modal loop still runs Tick, and setting
                // DialogResult closes the box with Yes.
                answer.Start();
                Click(editor, "Reset");
                Assert.Equal("Configuration reset to defaults", Status(editor));
                Click(editor, "Apply Changes");
            }
            // Comparing sorted property texts ignores the order in which the keys were written.
            Assert.Equal(Settings(defaults), Settings(File.ReadAllText(path)));
        }

        private static IEnumerable<string> Settings(string json) =>
            JObject.Parse(json).Properties().Select(p => p.ToString()).OrderBy(p => p);

        [Fact]
        public void AProfileComesBackInOneTierAndMonitoringRaisesIt()
        {
            // Each tuple is (dot count, update interval, effects enabled, target FPS); the profile
            // must equal one of the four exactly.
            var tiers = new[] { (500, 1000, false, 15), (1974, 694, false, 30), (3448, 397, true, 45), (4968, 100, true, 60) };
            var manager = new AdaptiveResourceManager(60);
            var profile = manager.GetAdaptiveProfile();
            Assert.Contains((profile.DotCount, profile.UpdateInterval, profile.EnableEffects, profile.TargetFPS), tiers);

            var raised = new ManualResetEventSlim();
            manager.OnProfileChanged += (s, p) => raised.Set();
            manager.StartMonitoring();
            // Monitoring must raise OnProfileChanged within five seconds.
            Assert.True(raised.Wait(5000));
            manager.StopMonitoring();
        }
    }
}
