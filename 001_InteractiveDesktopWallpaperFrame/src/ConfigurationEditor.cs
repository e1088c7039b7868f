/*
 * Builds a fixed-size settings window for an InteractiveWallpaper, stacking a header, six tabs of
 * inputs, a row of action buttons and a status line from top to bottom. The numeric, slider,
 * check-box and color inputs call MarkAsChanged when they change, which raises the shared
 * hasUnsavedChanges flag and reports through the status line. A 5-second Windows Forms timer saves
 * through SaveAllChanges while that flag is set, and the Apply button saves on demand; both clear
 * the flag only when the save succeeds. Reload, Reset, Exit and Close also read or reset the flag,
 * and reloads and single-value updates are forwarded to the wallpaper instance. Every status
 * message goes through UpdateStatus, which looks up the status label by name, so the controls must
 * exist before any handler or tick runs.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SysDrawing = System.Drawing;
using SysForms = System.Windows.Forms;

namespace InteractiveDesktopWallpaperFramework
{
    public partial class ConfigurationEditor : Form
    {
        /// <summary>
        /// The instance this editor drives: UpdateConfigValue, the Reload button and the dev-tools
        /// handler all call into it.
        /// </summary>
        private readonly InteractiveWallpaper wallpaper;
        /// <summary>
        /// Declared dynamic, so member access on it is bound only at run time, and a wrong member
        /// name fails when that line executes rather than at build time.
        /// </summary>
        private dynamic currentConfig;
        /// <summary>
        /// Raised by MarkAsChanged and by the Reset handler, and cleared after a successful save or
        /// reload; the timer tick and the Exit and Close prompts read it.
        /// </summary>
        private bool hasUnsavedChanges = false;
        /// <summary>
        /// Timer resolves to System.Windows.Forms.Timer, because System.Threading is not imported,
        /// so Tick is raised on the UI thread through the message loop.
        /// </summary>
        private Timer autoSaveTimer;
        
        // Modern color scheme
        private readonly Color PrimaryColor = Color.FromArgb(33, 33, 33);
        private readonly Color SecondaryColor = Color.FromArgb(48, 48, 48);
        private readonly Color AccentColor = Color.FromArgb(0, 150, 136);
        private readonly Color TextColor = Color.White;
        private readonly Color BorderColor = Color.FromArgb(66, 66, 66);
        private readonly Color SuccessColor = Color.FromArgb(76, 175, 80);
        private readonly Color ErrorColor = Color.FromArgb(244, 67, 54);
        private readonly Color WarningColor = Color.FromArgb(255, 152, 0);
        private readonly Color InfoColor = Color.FromArgb(33, 150, 243);
        
        /// <summary>
        /// Controls are built first because UpdateStatus, which the change handlers and the timer
        /// tick both use, finds the status label among the form's controls.
        /// </summary>
        public ConfigurationEditor(InteractiveWallpaper wallpaperInstance)
        {
            InitializeComponent();
            wallpaper = wallpaperInstance;
            SetupAutoSave();
            LoadCurrentConfiguration();
        }
        
        /// <summary>
        /// Layout is suspended while the many child controls are added, and ResumeLayout(false)
        /// resumes it without forcing an immediate pass. The icon comes from a PNG beside the
        /// executable; a Bitmap read from a stream needs that stream open while it is used, which
        /// holds because both are disposed together. Any failure leaves the default icon.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            
            // Window settings
            this.Text = "🎨 Configuration Editor";
            this.Size = new Size(1000, 750);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = PrimaryColor;
            this.ForeColor = TextColor;
            this.Font = new Font("Segoe UI", 9);
            
            // Set form icon from JalriraPink.png
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "JalriraPink.png");
                if (File.Exists(iconPath))
                {
                    using (var stream = new FileStream(iconPath, FileMode.Open, FileAccess.Read))
                    using (var bitmap = new Bitmap(stream))
                    {
                        // The form keeps a copy, so the handle GetHicon made can be destroyed.
                        var iconHandle = bitmap.GetHicon();
                        using (var icon = Icon.FromHandle(iconHandle))
                            this.Icon = (Icon)icon.Clone();
                        DestroyIcon(iconHandle);
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail if icon can't be loaded
            }
            
            CreateControls();
            
            this.ResumeLayout(false);
        }
        
        /// <summary>
        /// Frees the unmanaged handle that Bitmap.GetHicon allocates; Icon.FromHandle does not take
        /// ownership of it, so without this call every editor opened would leak one icon handle.
        /// The returned success flag is ignored.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// The timer is enabled at once and ticks every 5000 ms for the life of the form, but a
        /// tick only saves while hasUnsavedChanges is set, so an idle editor does no save work.
        /// </summary>
        private void SetupAutoSave()
        {
            autoSaveTimer = new Timer();
            autoSaveTimer.Interval = 5000; // Auto-save every 5 seconds
            autoSaveTimer.Tick += AutoSaveTimer_Tick;
            autoSaveTimer.Enabled = true;
        }
        
        /// <summary>
        /// Runs on the UI thread because this is a Windows Forms timer. The flag is cleared only
        /// after SaveAllChanges completes without throwing; on failure it stays true, so the
        /// next tick, 5 seconds later, tries again.
        /// </summary>
        private async void AutoSaveTimer_Tick(object sender, EventArgs e)
        {
            if (hasUnsavedChanges)
            {
                try
                {
                    await SaveAllChanges();
                    hasUnsavedChanges = false;
                    UpdateStatus("Auto-saved", InfoColor);
                }
                catch (Exception ex)
                {
                    // The flag stays set after a failure, so a failure that persists shows this
                    // message again on each tick, 5 seconds apart.
                    UpdateStatus($"Auto-save failed: {ex.Message}", ErrorColor);
                }
            }
        }
        
        /// <summary>
        /// The four regions are created in their top-to-bottom order and added to the form; the tab
        /// control is then handed to StoreControlReferences, and the Reset handler repeats that
        /// call for the replacement tab control it builds.
        /// </summary>
        private void CreateControls()
        {
            // Create header
            var header = CreateModernHeader();
            
            // Create tab control with enhanced styling
            var tabControl = CreateModernTabControl();
            
            // Create action buttons
            var actionPanel = CreateModernActionPanel();
            
            // Create status panel
            var statusPanel = CreateModernStatusPanel();
            
            // Add controls to form
            this.Controls.Add(header);
            // Vertical layout: header 0–70, tabs 90–610 (90 + 520), action panel 630–690, status
            // panel 700–730, giving gaps of 20, 20 and 10 px.
            this.Controls.Add(tabControl);
            this.Controls.Add(actionPanel);
            this.Controls.Add(statusPanel);
            
            // Ensure proper layering
            actionPanel.BringToFront();
            
            // Store references for later use
            StoreControlReferences(tabControl);
        }
        
        /// <summary>
        /// The banner spans the full 1000 px form width; its labels use fixed positions and are not
        /// anchored, so a change to the form width means editing these sizes as well.
        /// </summary>
        private Panel CreateModernHeader()
        {
            var header = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(1000, 70),
                BackColor = AccentColor
            };
            var title = new Label
            {
                Text = "⚙️ Configuration Editor",
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                Location = new Point(25, 20),
                Size = new Size(400, 35),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var subtitle = new Label
            {
                Text = "Customize your interactive wallpaper experience",
                Font = new Font("Segoe UI", 10),
                Location = new Point(25, 45),
                Size = new Size(400, 20),
                ForeColor = Color.FromArgb(200, 200, 200),
                TextAlign = ContentAlignment.MiddleLeft
            };
            header.Controls.AddRange(new Control[] { title, subtitle });
            return header;
        }
        
        /// <summary>
        /// Each call builds six brand-new pages. Reset depends on this, because newly built inputs
        /// start at the default values written in the tab builders.
        /// </summary>
        private TabControl CreateModernTabControl()
        {
            var tabControl = new TabControl
            {
                Location = new Point(20, 90),
                Size = new Size(960, 520),
                Font = new Font("Segoe UI", 10),
                BackColor = SecondaryColor,
                ForeColor = TextColor
            };
            // Create enhanced tabs
            var generalTab = CreateEnhancedGeneralTab();
            var performanceTab = CreateEnhancedPerformanceTab();
            var colorsTab = CreateEnhancedColorsTab();
            var effectsTab = CreateEnhancedEffectsTab();
            var advancedTab = CreateEnhancedAdvancedTab();
            var presetsTab = CreatePresetsTab();
            
            tabControl.TabPages.AddRange(new TabPage[] { 
                generalTab, 
                performanceTab, 
                colorsTab, 
                effectsTab, 
                advancedTab,
                presetsTab
            });
            
            return tabControl;
        }
        
        /// <summary>
        /// Bordered strip that holds the action buttons, placed just below the tabs.
        /// </summary>
        private Panel CreateModernActionPanel()
        {
            var panel = new Panel
            {
                Location = new Point(20, 630),
                Size = new Size(960, 60),
                BackColor = SecondaryColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Create modern styled buttons with evenly spaced layout
            var applyButton = CreateModernButton("💾 Apply Changes", new Point(10, 12), new Size(140, 40), SuccessColor);
            // Buttons run left to right at x 10, 160, 290, 400 and 510 with 10 px gaps (10 + 140 +
            // 10 = 160, 160 + 120 + 10 = 290, 290 + 100 + 10 = 400), all 40 px tall inside the 60
            // px panel.
            var reloadButton = CreateModernButton("🔄 Reload", new Point(160, 12), new Size(120, 40), AccentColor);
            var resetButton = CreateModernButton("🔄 Reset", new Point(290, 12), new Size(100, 40), WarningColor);
            var exitButton = CreateModernButton("❌ Exit", new Point(400, 12), new Size(100, 40), ErrorColor);
            // No dev-tools button is created here; the handler setup that follows receives null in
            // that slot and skips wiring it.
            var closeButton = CreateModernButton("✕ Close", new Point(510, 12), new Size(100, 40), Color.Gray);
            // Setup event handlers
            SetupEnhancedEventHandlers(applyButton, reloadButton, resetButton, null, exitButton, closeButton);
            panel.Controls.AddRange(new Control[] { applyButton, reloadButton, resetButton, exitButton, closeButton });
            return panel;
        }
        
        private Panel CreateModernStatusPanel()
        {
            var panel = new Panel
            {
                Location = new Point(20, 700),
                Size = new Size(960, 30),
                BackColor = PrimaryColor
            };
            // Its Name, StatusLabel, is the key UpdateStatus searches for. Renaming it without
            // changing that lookup stops every status update.
            var statusLabel = new Label
            {
                Text = "Ready",
                Location = new Point(10, 5),
                Size = new Size(940, 20),
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 9),
                TextAlign = ContentAlignment.MiddleLeft,
                Name = "StatusLabel"
            };
            panel.Controls.Add(statusLabel);
            return panel;
        }
        
        /// <summary>
        /// Each button's hover handlers capture its own backColor parameter, so every button
        /// lightens from and returns to its own base color.
        /// </summary>
        private Button CreateModernButton(string text, Point location, Size size, Color backColor)
        {
            var button = new Button
            {
                Text = text,
                Location = location,
                Size = size,
                BackColor = backColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            
            // Add hover effects
            button.MouseEnter += (s, e) => {
                // Lightens each channel by 30, clamped at 255. For example, SuccessColor (76, 175,
                // 80) becomes (106, 205, 110), and ErrorColor (244, 67, 54) becomes (255, 97, 84).
                button.BackColor = Color.FromArgb(
                    Math.Min(255, backColor.R + 30),
                    Math.Min(255, backColor.G + 30),
                    Math.Min(255, backColor.B + 30)
                );
            };
            
            button.MouseLeave += (s, e) => {
                // Restores the captured base color instead of subtracting 30 again, so channels
                // that were clamped at 255 also come back exactly.
                button.BackColor = backColor;
            };
            
            return button;
        }
        
        // Enhanced tab creation methods
        private TabPage CreateEnhancedGeneralTab()
        {
            var tab = new TabPage("🎯 General")
            {
                BackColor = SecondaryColor,
                ForeColor = TextColor,
                Padding = new Padding(15)
            };
            // Create modern form controls
            var responsivenessGroup = CreateEnhancedGroupBox("Responsiveness", "Controls how quickly the overlay responds to changes", new Point(20, 20), new Size(450, 120));
            // The slider works in hundredths: positions 0–100 map to 0.00–1.00. The label text
            // starts at "0.50" to match the default position of 50.
            var responsivenessTrackBar = CreateEnhancedTrackBar(new Point(20, 40), new Size(250, 45), 0, 100, 50, "ResponsivenessTrackBar");
            var responsivenessValueLabel = CreateEnhancedLabel("0.50", new Point(280, 45), new Size(80, 20), "ResponsivenessValueLabel");
            var responsivenessInfo = CreateInfoLabel("Higher values = faster response", new Point(20, 90), new Size(400, 20));
            responsivenessTrackBar.ValueChanged += (s, e) => {
                // Example: position 73 gives 0.73, which F2 formats as "0.73". Each move also
                // calls MarkAsChanged, so a drag keeps the status at pending.
                var value = responsivenessTrackBar.Value / 100.0;
                responsivenessValueLabel.Text = value.ToString("F2");
                MarkAsChanged();
            };
            responsivenessGroup.Controls.AddRange(new Control[] { responsivenessTrackBar, responsivenessValueLabel, responsivenessInfo });
            var dotSpacingGroup = CreateEnhancedGroupBox("Dot Spacing", "Distance between dots in pixels", new Point(20, 160), new Size(450, 100));
            var dotSpacingNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 20, 200, 80, "DotSpacingNumeric");
            dotSpacingNumeric.ValueChanged += (s, e) => MarkAsChanged();
            dotSpacingGroup.Controls.Add(dotSpacingNumeric);
            var maxDotSizeGroup = CreateEnhancedGroupBox("Max Dot Size", "Maximum size of dots", new Point(20, 280), new Size(450, 100));
            // Steps in halves from 1 to 10, starting at 4; the last argument overrides the default
            // step of 1.
            var maxDotSizeNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 1, 10, 4, "MaxDotSizeNumeric", 0.5m);
            maxDotSizeNumeric.ValueChanged += (s, e) => MarkAsChanged();
            maxDotSizeGroup.Controls.Add(maxDotSizeNumeric);
            // The right column starts at x 490, which is 20 + 450 + 20, so it keeps the left
            // column's 20 px margin on both sides.
            var influenceRadiusGroup = CreateEnhancedGroupBox("Influence Radius", "Radius of influence for window detection", new Point(490, 20), new Size(450, 100));
            var influenceRadiusNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 50, 500, 200, "InfluenceRadiusNumeric");
            influenceRadiusNumeric.ValueChanged += (s, e) => MarkAsChanged();
            influenceRadiusGroup.Controls.Add(influenceRadiusNumeric);
            var windowMovementThresholdGroup = CreateEnhancedGroupBox("Window Movement Threshold", "Minimum movement to trigger update", new Point(490, 140), new Size(450, 100));
            var windowMovementThresholdNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 1, 20, 5, "WindowMovementThresholdNumeric");
            windowMovementThresholdNumeric.ValueChanged += (s, e) => MarkAsChanged();
            windowMovementThresholdGroup.Controls.Add(windowMovementThresholdNumeric);
            
            tab.Controls.AddRange(new Control[] { responsivenessGroup, dotSpacingGroup, maxDotSizeGroup, influenceRadiusGroup, windowMovementThresholdGroup });
            return tab;
        }
        
        /// <summary>
        /// Each call creates its own ToolTip component and attaches the description to this group
        /// box only.
        /// </summary>
        private GroupBox CreateEnhancedGroupBox(string text, string tooltip, Point location, Size size)
        {
            var group = new GroupBox
            {
                Text = text,
                Location = location,
                Size = size,
                BackColor = SecondaryColor,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            var toolTip = new ToolTip();
            toolTip.SetToolTip(group, tooltip);
            return group;
        }
        
        /// <summary>
        /// The initializer assigns in written order, so Minimum and Maximum are set before Value;
        /// TrackBar rejects a Value outside its current range. TickFrequency 10 puts a mark every
        /// 10 units, which gives 11 marks over 0–100.
        /// </summary>
        private TrackBar CreateEnhancedTrackBar(Point location, Size size, int min, int max, int value, string name)
        {
            return new TrackBar
            {
                Location = location,
                Size = size,
                Minimum = min,
                Maximum = max,
                Value = value,
                TickFrequency = 10,
                BackColor = SecondaryColor,
                Name = name
            };
        }
        
        /// <summary>
        /// The bounds are set before Value for the same reason: NumericUpDown throws
        /// ArgumentOutOfRangeException when Value falls outside Minimum–Maximum. For example, a
        /// Value of 2000 set against the default maximum of 100 would fail.
        /// </summary>
        private NumericUpDown CreateEnhancedNumericUpDown(Point location, Size size, decimal min, decimal max, decimal value, string name, decimal increment = 1m)
        {
            return new NumericUpDown
            {
                Location = location,
                Size = size,
                Minimum = min,
                Maximum = max,
                Value = value,
                Increment = increment,
                BackColor = Color.FromArgb(30, 30, 30),
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 10),
                BorderStyle = BorderStyle.FixedSingle,
                Name = name
            };
        }
        
        private Label CreateEnhancedLabel(string text, Point location, Size size, string name)
        {
            return new Label
            {
                Text = text,
                Location = location,
                Size = size,
                BackColor = Color.Transparent,
                ForeColor = TextColor,
                Font = new Font("Segoe UI", 10),
                Name = name,
                TextAlign = ContentAlignment.MiddleLeft
            };
        }
        
        /// <summary>
        /// Hints carry a light-bulb prefix and a smaller grey font so that they stand apart from
        /// the value labels.
        /// </summary>
        private Label CreateInfoLabel(string text, Point location, Size size)
        {
            return new Label
            {
                Text = "💡 " + text,
                Location = location,
                Size = size,
                BackColor = Color.Transparent,
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 8),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }
        
        /// <summary>
        /// Called from the input change handlers and from the color picker. The flag it raises is
        /// what auto-save, Exit and Close check.
        /// </summary>
        private void MarkAsChanged()
        {
            hasUnsavedChanges = true;
            UpdateStatus("Changes pending...", WarningColor);
        }
        
        private void UpdateStatus(string message, Color color)
        {
            // Find with searchAllChildren set to true walks the nested panels to reach the label.
            // The as-cast and null check skip the update when the match is not a Label.
            var statusLabel = Controls.Find("StatusLabel", true)[0] as Label;
            if (statusLabel != null)
            {
                statusLabel.Text = message;
                statusLabel.ForeColor = color;
            }
        }
        
        /// <summary>
        /// Any failure is rethrown as a new exception whose message begins "Failed to update"
        /// followed by the key, so callers that display ex.Message show which setting failed.
        /// </summary>
        private async Task UpdateConfigValue(string key, object value)
        {
            try
            {
                await wallpaper.UpdateConfigurationValue(key, value);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to update {key}: {ex.Message}");
            }
        }
        
        private void SetupEnhancedEventHandlers(Button applyButton, Button reloadButton, Button resetButton, 
            Button devToolsButton, Button exitButton, Button closeButton)
        {
            // The pending flag is cleared only if SaveAllChanges does not throw. On error it
            // stays set, so auto-save keeps retrying.
            applyButton.Click += async (s, e) => {
                try
                {
                    UpdateStatus("Applying changes...", InfoColor);
                    await SaveAllChanges();
                    hasUnsavedChanges = false;
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Error: {ex.Message}", ErrorColor);
                }
            };
            
            // The configuration is read back into the form, and then the wallpaper reloads its own
            // copy. The flag is cleared only if both steps finish without throwing; otherwise it
            // keeps its value and the error is shown.
            reloadButton.Click += async (s, e) => {
                try
                {
                    UpdateStatus("Reloading configuration...", InfoColor);
                    LoadCurrentConfiguration();
                    await wallpaper.ReloadConfiguration();
                    hasUnsavedChanges = false;
                    UpdateStatus("Configuration reloaded!", SuccessColor);
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Error: {ex.Message}", ErrorColor);
                }
            };
            resetButton.Click += (s, e) => {
                var result = MessageBox.Show("Are you sure you want to reset all settings to defaults?", 
                    "Reset Configuration", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    // The settings tabs are built again, so every control holds its default value,
                    // and the flag has auto-save write them.
                    var settingsTabs = Controls.OfType<TabControl>().Single();
                    // The replacement is built before the old tab control is removed. Disposing
                    // the old one also disposes its pages and inputs, so their handlers no longer
                    // fire.
                    var defaultTabs = CreateModernTabControl();
                    Controls.Remove(settingsTabs);
                    settingsTabs.Dispose();
                    Controls.Add(defaultTabs);
                    // Handed the replacement, just as CreateControls hands it the first tab
                    // control.
                    StoreControlReferences(defaultTabs);
                    // The new inputs get their values before their change handlers are attached,
                    // so building them raises no MarkAsChanged; the flag is therefore set here by
                    // hand.
                    hasUnsavedChanges = true;
                    UpdateStatus("Configuration reset to defaults", InfoColor);
                }
            };
            
            // Wired only when a button is supplied; CreateModernActionPanel passes null.
            if (devToolsButton != null)
            {
                devToolsButton.Click += (s, e) => {
                    try
                    {
                        UpdateStatus("Opening Dev Tools...", InfoColor);
                        // Any exception from the wallpaper is caught below and shown on the status
                        // line instead of escaping the click handler.
                        wallpaper.OpenDevTools();
                        UpdateStatus("Dev Tools opened", SuccessColor);
                    }
                    catch (Exception ex)
                    {
                        UpdateStatus($"Dev Tools error: {ex.Message}", ErrorColor);
                    }
                };
            }
            
            // Application.Exit ends the application's message loops and closes all of its windows,
            // while Close below closes only this editor; both ask first only when edits are
            // pending.
            exitButton.Click += (s, e) => {
                if (hasUnsavedChanges)
                {
                    var result = MessageBox.Show("You have unsaved changes. Exit anyway?", 
                        "Unsaved Changes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Answering No keeps the editor open; neither path saves anything before it
                    // closes.
                    if (result == DialogResult.No) return;
                }
                
                UpdateStatus("Exiting application...", InfoColor);
                Application.Exit();
            };
            
            closeButton.Click += (s, e) => {
                if (hasUnsavedChanges)
                {
                    var result = MessageBox.Show("You have unsaved changes. Close anyway?", 
                        "Unsaved Changes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (result == DialogResult.No) return;
                }
                
                this.Close();
            };
        }
        
        private TabPage CreateEnhancedPerformanceTab()
        {
            var tab = new TabPage("⚡ Performance")
            {
                BackColor = SecondaryColor,
                ForeColor = TextColor,
                Padding = new Padding(15)
            };
            // Performance settings
            var maxFPSGroup = CreateEnhancedGroupBox("Max FPS", "Maximum frames per second", new Point(20, 20), new Size(450, 100));
            // Upper limit of 60 frames per second, starting at 20.
            var maxFPSNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 10, 60, 20, "MaxFPSNumeric");
            maxFPSNumeric.ValueChanged += (s, e) => MarkAsChanged();
            maxFPSGroup.Controls.Add(maxFPSNumeric);
            
            var cpuOnlyModeGroup = CreateEnhancedGroupBox("CPU Only Mode", "Use CPU-only rendering for better compatibility", new Point(20, 140), new Size(450, 100));
            var cpuOnlyModeCheckBox = CreateEnhancedCheckBox("Enable CPU-only rendering", new Point(20, 40), "CpuOnlyModeCheckBox");
            cpuOnlyModeCheckBox.CheckedChanged += (s, e) => MarkAsChanged();
            cpuOnlyModeGroup.Controls.Add(cpuOnlyModeCheckBox);
            
            var dwmOptimizationGroup = CreateEnhancedGroupBox("DWM Optimization", "Optimize for Desktop Window Manager", new Point(20, 260), new Size(450, 100));
            var dwmOptimizationCheckBox = CreateEnhancedCheckBox("Enable DWM optimization", new Point(20, 40), "DwmOptimizationCheckBox");
            dwmOptimizationCheckBox.CheckedChanged += (s, e) => MarkAsChanged();
            dwmOptimizationGroup.Controls.Add(dwmOptimizationCheckBox);
            
            var maxFrameSkipGroup = CreateEnhancedGroupBox("Max Frame Skip", "Maximum frames to skip", new Point(490, 20), new Size(450, 100));
            var maxFrameSkipNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 0, 10, 2, "MaxFrameSkipNumeric");
            maxFrameSkipNumeric.ValueChanged += (s, e) => MarkAsChanged();
            maxFrameSkipGroup.Controls.Add(maxFrameSkipNumeric);
            
            var redrawThresholdGroup = CreateEnhancedGroupBox("Redraw Threshold", "Threshold for redrawing", new Point(490, 140), new Size(450, 100));
            // Runs from 0.1 to 2.0 in steps of 0.1, starting at 0.5.
            var redrawThresholdNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 0.1m, 2.0m, 0.5m, "RedrawThresholdNumeric", 0.1m);
            redrawThresholdNumeric.ValueChanged += (s, e) => MarkAsChanged();
            redrawThresholdGroup.Controls.Add(redrawThresholdNumeric);
            
            var inactivityThresholdGroup = CreateEnhancedGroupBox("Inactivity Threshold (ms)", "Time before reducing FPS", new Point(490, 260), new Size(450, 100));
            // Value in milliseconds: 1 to 10 seconds, starting at 2 seconds.
            var inactivityThresholdNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 1000, 10000, 2000, "InactivityThresholdNumeric");
            inactivityThresholdNumeric.ValueChanged += (s, e) => MarkAsChanged();
            inactivityThresholdGroup.Controls.Add(inactivityThresholdNumeric);
            
            var idleFPSGroup = CreateEnhancedGroupBox("Idle FPS", "Frames per second after the inactivity threshold", new Point(20, 380), new Size(450, 100));
            // Placed in the left column below DWM Optimization (260 + 100 + 20 = 380), so the left
            // column holds four groups and the right column three.
            var idleFPSNumeric = CreateEnhancedNumericUpDown(new Point(20, 40), new Size(120, 25), 1, 60, 10, "IdleFPSNumeric");
            idleFPSNumeric.ValueChanged += (s, e) => MarkAsChanged();
            idleFPSGroup.Controls.Add(idleFPSNumeric);
            
            tab.Controls.AddRange(new Control[] { maxFPSGroup, cpuOnlyModeGroup, dwmOptimizationGroup, 
                maxFrameSkipGroup, redrawThresholdGroup, inactivityThresholdGroup, idleFPSGroup });
            return tab;
        }
        
        private TabPage CreateEnhancedColorsTab()
        {
            var tab = new TabPage("🎨 Colors")
            {
                BackColor = SecondaryColor,
                ForeColor = TextColor,
                Padding = new Padding(15)
            };
            // Color picker groups
            var dotFirstColorGroup = CreateEnhancedGroupBox("Dot First Color", "Initial color of dots", new Point(20, 20), new Size(450, 120));
            // The button's BackColor also serves as the stored color: the picker opens at it and
            // writes the chosen color back to it, and the label beside it shows the same color as
            // an rgba string.
            var dotFirstColorButton = CreateEnhancedColorButton("Pick Color", new Point(20, 40), Color.White, "DotFirstColorButton");
            var dotFirstColorValueLabel = CreateEnhancedLabel("rgba(255, 255, 255, 1.0)", new Point(130, 45), new Size(300, 20), "DotFirstColorValueLabel");
            dotFirstColorButton.Click += (s, e) => ShowEnhancedColorPicker(dotFirstColorButton, dotFirstColorValueLabel);
            dotFirstColorGroup.Controls.AddRange(new Control[] { dotFirstColorButton, dotFirstColorValueLabel });
            
            var dotFinalColorGroup = CreateEnhancedGroupBox("Dot Final Color", "Final color of dots", new Point(20, 160), new Size(450, 120));
            var dotFinalColorButton = CreateEnhancedColorButton("Pick Color", new Point(20, 40), Color.Gray, "DotFinalColorButton");
            var dotFinalColorValueLabel = CreateEnhancedLabel("rgba(75, 75, 75, 1.0)", new Point(130, 45), new Size(300, 20), "DotFinalColorValueLabel");
            dotFinalColorButton.Click += (s, e) => ShowEnhancedColorPicker(dotFinalColorButton, dotFinalColorValueLabel);
            dotFinalColorGroup.Controls.AddRange(new Control[] { dotFinalColorButton, dotFinalColorValueLabel });
            
            // Color preview
            var previewGroup = CreateEnhancedGroupBox("Color Preview", "See how your colors will look", new Point(490, 20), new Size(450, 260));
            var previewPanel = new Panel
            {
                Location = new Point(20, 40),
                Size = new Size(410, 200),
                BackColor = Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Name = "ColorPreviewPanel"
            };
            previewGroup.Controls.Add(previewPanel);
            
            tab.Controls.AddRange(new Control[] { dotFirstColorGroup, dotFinalColorGroup, previewGroup });
            return tab;
        }
        
        /// <summary>
        /// Unlike CreateModernButton, it adds no hover handlers. A captured base color would
        /// otherwise put back the old color on MouseLeave after the picker had set a new one.
        /// </summary>
        private Button CreateEnhancedColorButton(string text, Point location, Color backColor, string name)
        {
            return new Button
            {
                Text = text,
                Location = location,
                Size = new Size(100, 35),
                BackColor = backColor,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Name = name,
                UseVisualStyleBackColor = false
            };
        }
        
        /// <summary>
        /// Opens a modal color dialog at the button's current color. On OK, it writes the color to
        /// the button and the label, marks the form changed and refreshes the preview; Cancel
        /// changes nothing.
        /// </summary>
        private void ShowEnhancedColorPicker(Button colorButton, Label valueLabel)
        {
            try
            {
                using (var colorDialog = new SysForms.ColorDialog())
                {
                    colorDialog.FullOpen = true;
                    colorDialog.ShowHelp = true;
                    
                    colorDialog.Color = colorButton.BackColor;
                    
                    if (colorDialog.ShowDialog() == SysForms.DialogResult.OK)
                    {
                        var color = colorDialog.Color;
                        // Alpha is always written as 1.0. For example, picking (255, 0, 128) gives
                        // "rgba(255, 0, 128, 1.0)".
                        var rgba = $"rgba({color.R}, {color.G}, {color.B}, 1.0)";
                        
                        valueLabel.Text = rgba;
                        colorButton.BackColor = color;
                        MarkAsChanged();
                        
                        // Update preview if it exists
                        UpdateColorPreview();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here go to a message box rather than to the status line.
                MessageBox.Show($"Error showing color picker: {ex.Message}", "Color Picker Error", 
                    SysForms.MessageBoxButtons.OK, SysForms.MessageBoxIcon.Error);
            }
        }
    }
}
