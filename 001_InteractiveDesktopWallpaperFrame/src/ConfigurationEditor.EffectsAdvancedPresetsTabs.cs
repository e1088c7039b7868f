/*
 * Builds the Effects, Advanced and Presets tab pages of the configuration editor, and paints a
 * gradient colour preview. Each tab method creates positioned group boxes, puts named numeric or
 * checkbox controls inside them, and wires each control's change event to MarkAsChanged. The
 * preview and the performance preset reach other controls through the form's Tag as a dynamic
 * object, so Tag must already hold members such as DotFirstColorButton or MaxFPSNumeric when they
 * run. Preset buttons send a fixed key to ApplyPreset, which reports progress in the status bar,
 * dispatches on the key, then flags unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InteractiveDesktopWallpaperFramework
{
    public partial class ConfigurationEditor : Form
    {
        /// <summary>
        /// Paints straight onto the panel through CreateGraphics, so the picture is not kept: the
        /// panel's next normal repaint draws over it, and this method must be called again to show
        /// it.
        /// </summary>
        private void UpdateColorPreview()
        {
            try
            {
                // Members of Tag are bound at run time, so a Tag without DotFirstColorButton or
                // DotFinalColorButton throws when they are read, and the catch below handles it.
                dynamic tagData = this.Tag;
                // Searches child controls recursively. If nothing matches, the [0] index throws
                // instead of yielding null, so the null check only covers a match that is not a
                // Panel.
                var previewPanel = this.Controls.Find("ColorPreviewPanel", true)[0] as Panel;

                if (previewPanel != null)
                {
                    using (var g = previewPanel.CreateGraphics())
                    {
                        g.Clear(Color.Black);

                        // Draw actual color preview
                        var color1 = (Color)tagData.DotFirstColorButton.BackColor;
                        var color2 = (Color)tagData.DotFinalColorButton.BackColor;

                        // The gradient runs diagonally from the top-left corner in the first
                        // colour to the bottom-right corner in the final colour.
                        using (var brush = new LinearGradientBrush(
                            new Point(0, 0),
                            new Point(previewPanel.Width, previewPanel.Height),
                            color1, color2))
                        {
                            g.FillRectangle(brush, 0, 0, previewPanel.Width, previewPanel.Height);
                        }

                        // Draw some sample dots
                        using (var dotBrush = new SolidBrush(color1))
                        {
                            // A new Random is made on each call, so the sample dots land in
                            // different places every time the preview is redrawn.
                            var random = new Random();
                            for (int i = 0; i < 20; i++)
                            {
                                // Keeps dots at least 10 pixels from the edges: for a
                                // 100-pixel-wide panel, x falls in 10 to 89 because the upper
                                // bound is exclusive. A panel narrower than 20 pixels makes the
                                // upper bound smaller than the lower one, Next throws, and the
                                // catch stops drawing partway through.
                                int x = random.Next(10, previewPanel.Width - 10);
                                int y = random.Next(10, previewPanel.Height - 10);
                                // Dot diameter is 3 to 7 pixels, since 8 is excluded.
                                int size = random.Next(3, 8);
                                g.FillEllipse(dotBrush, x, y, size, size);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console, so a failed preview shows nothing to the
                // user.
                Console.WriteLine($"Color preview error: {ex.Message}");
            }
        }

        #region Tab Creation Methods

        /// <summary>
        /// Lays the group boxes out in two columns at x 20 and 490, with rows at y 20, 140 and 260.
        /// Each box is 450 by 100, and each control sits at 20,40 inside its box.
        /// </summary>
        private TabPage CreateEnhancedEffectsTab()
        {
            var tab = new TabPage("✨ Effects")
            {
                BackColor = SecondaryColor,
                ForeColor = TextColor,
                Padding = new Padding(15)
            };

            // Default Dot Size
            var dotSizeGroup = CreateEnhancedGroupBox("Default Dot Size",
                "Base size for all dots", new Point(20, 20), new Size(450, 100));

            var dotSizeNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25),
                0, 10, (decimal)0.0, "DefaultDotSizeNumeric", (decimal)0.1);
            // ValueChanged also fires when code sets Value, so loading saved values into this
            // control marks the editor as changed too.
            dotSizeNumeric.ValueChanged += (s, e) => { MarkAsChanged(); };
            dotSizeGroup.Controls.Add(dotSizeNumeric);

            // Ripple Speed
            var rippleSpeedGroup = CreateEnhancedGroupBox("Ripple Speed",
                "Speed of ripple effects", new Point(20, 140), new Size(450, 100));

            var rippleSpeedNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25),
                10, 500, 120, "RippleSpeedNumeric", 1);
            rippleSpeedNumeric.ValueChanged += (s, e) => { MarkAsChanged(); };
            rippleSpeedGroup.Controls.Add(rippleSpeedNumeric);

            // Ripple Max Radius
            var rippleRadiusGroup = CreateEnhancedGroupBox("Ripple Max Radius",
                "Maximum radius for ripples", new Point(20, 260), new Size(450, 100));

            var rippleRadiusNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25),
                100, 2000, 1300, "RippleMaxRadiusNumeric", 1);
            rippleRadiusNumeric.ValueChanged += (s, e) => { MarkAsChanged(); };
            rippleRadiusGroup.Controls.Add(rippleRadiusNumeric);

            // Window Padding
            var windowPaddingGroup = CreateEnhancedGroupBox("Window Padding",
                "Padding around windows", new Point(490, 20), new Size(450, 100));

            var windowPaddingNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25),
                10, 200, 80, "WindowPaddingNumeric", 1);
            windowPaddingNumeric.ValueChanged += (s, e) => { MarkAsChanged(); };
            windowPaddingGroup.Controls.Add(windowPaddingNumeric);

            // Ring Effect Width
            var ringWidthGroup = CreateEnhancedGroupBox("Ring Width",
                "Width of ring effects", new Point(490, 140), new Size(450, 100));

            var ringWidthNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25),
                50, 500, 150, "RingWidthNumeric", 1);
            ringWidthNumeric.ValueChanged += (s, e) => { MarkAsChanged(); };
            ringWidthGroup.Controls.Add(ringWidthNumeric);

            // The controls were added to their groups first, so adding the five groups here brings
            // their contents into the tab.
            tab.Controls.AddRange(new Control[]
            {
                dotSizeGroup, rippleSpeedGroup, rippleRadiusGroup, windowPaddingGroup, ringWidthGroup
            });

            return tab;
        }

        /// <summary>
        /// Uses the same two-column grid as the Effects tab. The WebGL box is 120 high so that its
        /// two stacked checkboxes, at y 40 and 70, both fit.
        /// </summary>
        private TabPage CreateEnhancedAdvancedTab()
        {
            var tab = new TabPage("🔧 Advanced")
            {
                BackColor = SecondaryColor,
                ForeColor = TextColor,
                Padding = new Padding(15)
            };

            // Mouse Events
            var mouseGroup = CreateEnhancedGroupBox("Mouse Events",
                "Enable mouse interaction with the wallpaper", new Point(20, 20), new Size(450, 100));

            var enableMouseCheckBox = CreateEnhancedCheckBox("Enable mouse events",
                new Point(20, 40), "EnableMouseEventsCheckBox");

            // CheckedChanged fires on programmatic changes as well as clicks, so setting Checked
            // from code also calls MarkAsChanged.
            enableMouseCheckBox.CheckedChanged += (s, e) => { MarkAsChanged(); };
            mouseGroup.Controls.Add(enableMouseCheckBox);

            // Click Through
            var clickThroughGroup = CreateEnhancedGroupBox("Click Through",
                "Allow clicks to pass through the wallpaper", new Point(20, 140), new Size(450, 100));

            var clickThroughCheckBox = CreateEnhancedCheckBox("Enable click through",
                new Point(20, 40), "EnableClickThroughCheckBox");

            clickThroughCheckBox.CheckedChanged += (s, e) => { MarkAsChanged(); };
            clickThroughGroup.Controls.Add(clickThroughCheckBox);

            // Window Detection
            var windowDetectionGroup = CreateEnhancedGroupBox("Window Detection",
                "Detect and respond to window changes", new Point(20, 260), new Size(450, 100));

            var windowDetectionCheckBox = CreateEnhancedCheckBox("Enable window detection",
                new Point(20, 40), "EnableWindowDetectionCheckBox");

            windowDetectionCheckBox.CheckedChanged += (s, e) => { MarkAsChanged(); };
            windowDetectionGroup.Controls.Add(windowDetectionCheckBox);

            // Opacity
            var opacityGroup = CreateEnhancedGroupBox("Opacity",
                "Transparency level of the wallpaper", new Point(490, 20), new Size(450, 100));

            // Opacity is the only value here given as decimal fractions, in steps of 0.1 between
            // 0.1 and 1.0.
            var opacityNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25),
                0.1m, 1.0m, 0.5m, "OpacityNumeric", 0.1m);

            opacityNumeric.ValueChanged += (s, e) => { MarkAsChanged(); };
            opacityGroup.Controls.Add(opacityNumeric);

            // WebGL Settings
            var webglGroup = CreateEnhancedGroupBox("WebGL Rendering",
                "Hardware-accelerated rendering for better performance", new Point(490, 140), new Size(450, 120));

            var useWebglCheckBox = CreateEnhancedCheckBox("Enable WebGL rendering",
                new Point(20, 40), "UseWebGLCheckBox");
            useWebglCheckBox.CheckedChanged += (s, e) => { MarkAsChanged(); };

            var forceWebglCheckBox = CreateEnhancedCheckBox("Force WebGL (may cause issues)",
                new Point(20, 70), "ForceWebGLCheckBox");
            forceWebglCheckBox.CheckedChanged += (s, e) => { MarkAsChanged(); };

            webglGroup.Controls.AddRange(new Control[] { useWebglCheckBox, forceWebglCheckBox });

            tab.Controls.AddRange(new Control[]
            {
                mouseGroup, clickThroughGroup, windowDetectionGroup, opacityGroup, webglGroup
            });

            return tab;
        }

        /// <summary>
        /// Every checkbox gets a fixed 200 by 25 size and its own new Segoe UI 10 font. The
        /// transparent background lets the group box colour show through.
        /// </summary>
        private CheckBox CreateEnhancedCheckBox(string text, Point location, string name)
        {
            return new CheckBox
            {
                Text = text,
                Location = location,
                Size = new Size(200, 25),
                BackColor = Color.Transparent,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 10),
                Name = name
            };
        }

        /// <summary>
        /// Three 140-wide buttons start at x 20, 170 and 320, leaving 10-pixel gaps. Each passes a
        /// fixed lowercase key to ApplyPreset.
        /// </summary>
        private TabPage CreatePresetsTab()
        {
            var tab = new TabPage("📋 Presets")
            {
                BackColor = SecondaryColor,
                ForeColor = TextColor,
                Padding = new Padding(15)
            };

            var presetsGroup = CreateEnhancedGroupBox("Quick Presets",
                "Choose from predefined configurations", new Point(20, 20), new Size(450, 300));

            var performanceBtn = CreateModernButton("⚡ Performance",
                new Point(20, 40), new Size(140, 40), AccentColor);

            var qualityBtn = CreateModernButton("🎨 Quality",
                new Point(170, 40), new Size(140, 40), SuccessColor);

            var balancedBtn = CreateModernButton("⚖️ Balanced",
                new Point(320, 40), new Size(140, 40), InfoColor);

            performanceBtn.Click += (s, e) => ApplyPreset("performance");
            qualityBtn.Click += (s, e) => ApplyPreset("quality");
            balancedBtn.Click += (s, e) => ApplyPreset("balanced");

            presetsGroup.Controls.AddRange(new Control[] { performanceBtn, qualityBtn, balancedBtn });
            tab.Controls.Add(presetsGroup);

            return tab;
        }

        private void ApplyPreset(string presetName)
        {
            try
            {
                UpdateStatus($"Applying {presetName} preset...", InfoColor);

                // Lowercasing lets a differently cased name match. A name that matches no case
                // changes no setting, but the code after the switch still flags changes and
                // reports the preset as applied.
                switch (presetName.ToLower())
                {
                    case "performance":
                        ApplyPerformancePreset();
                        break;
                    case "quality":
                        ApplyQualityPreset();
                        break;
                    case "balanced":
                        ApplyBalancedPreset();
                        break;
                }

                // Set here directly, so unsaved state is recorded whether or not the controls
                // changed by the preset have change handlers of their own.
                hasUnsavedChanges = true;
                UpdateStatus($"{presetName} preset applied!", SuccessColor);
            }
            catch (Exception ex)
            {
                // Any exception from a preset, such as a missing Tag member, ends up here.
                // Controls set before the failure keep their new values.
                UpdateStatus($"Preset error: {ex.Message}", ErrorColor);
            }
        }

        /// <summary>
        /// Caps the frame rate at 30 and the idle rate at 10, and turns on CPU-only mode and DWM
        /// optimisation. The integer values are converted by the dynamic binder when assigned to
        /// Value. If these are NumericUpDown controls, a value outside their Minimum and Maximum
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private void ApplyPerformancePreset()
        {
            dynamic tagData = this.Tag;
            tagData.MaxFPSNumeric.Value = 30;
            tagData.CpuOnlyModeCheckBox.Checked = true;
            tagData.DwmOptimizationCheckBox.Checked = true;
            tagData.IdleFPSNumeric.Value = 10;
        }

        #endregion
    }
}
