/*
 * Sets groups of tuning controls in the configuration editor to fixed values, reaching them
 * through an anonymous object of control references kept in the form's Tag. StoreControlReferences
 * builds that object by searching the tab pages by name, and the preset methods read it back
 * through dynamic binding, so the references must be stored before a preset is applied. If Tag is
 * still null, the dynamic member access in a preset throws at runtime. The presets change only the
 * frame-rate, CPU-only and DWM controls and leave the other stored controls as they are.
 */
using System;
using System.Windows.Forms;
using log4net;

namespace InteractiveDesktopWallpaperFramework
{
    public partial class ConfigurationEditor : Form
    {
        // Apply Quality preset
        private void ApplyQualityPreset()
        {
            // Using dynamic objects as we have custom anonymous objects
            // Animation performance
            dynamic tag = this.Tag;
            // Assigning a NumericUpDown Value outside its Minimum and Maximum throws, so the
            // limits set for this control must admit 60.
            tag.MaxFPSNumeric.Value = 60;
            // The anonymous object's properties are read-only, but each one holds a control
            // reference, so changing Checked or Value on it updates the real control on the form.
            tag.CpuOnlyModeCheckBox.Checked = false;
            tag.DwmOptimizationCheckBox.Checked = false;
            // The Quality preset pairs 60 frames per second while active with 30 when idle, and
            // leaves DWM optimization off.
            tag.IdleFPSNumeric.Value = 30;
        }

        // Apply Balanced preset
        private void ApplyBalancedPreset()
        {
            // Using dynamic objects as we have custom anonymous objects
            // Animation performance
            dynamic tag = this.Tag;
            // The Balanced preset lowers the frame rate to 45 while active and 20 when idle.
            tag.MaxFPSNumeric.Value = 45;
            tag.CpuOnlyModeCheckBox.Checked = false;
            // DWM optimization is turned on here, which is the other difference from the Quality
            // preset.
            tag.DwmOptimizationCheckBox.Checked = true;
            tag.IdleFPSNumeric.Value = 20;
        }

        // Store control references for options
        private void StoreControlReferences(TabControl tabControl)
        {
            // TabPages[n] throws when the control has fewer pages than the index, Find(...)[0]
            // throws when no control has that name, and "as" yields null when the found control is
            // a different type.
            try
            {
                // The pages are fixed by position: 0 responsiveness, 1 performance, 2 appearance,
                // 3 ripple and 4 advanced. The second argument to Find also searches nested
                // containers on each page.
                this.Tag = new
                {
                    // Responsiveness settings
                    ResponsivenessTrackBar = tabControl.TabPages[0].Controls.Find("ResponsivenessTrackBar", true)[0] as TrackBar,
                    ResponsivenessValueLabel = tabControl.TabPages[0].Controls.Find("ResponsivenessValueLabel", true)[0] as Label,
                    DotSpacingNumeric = tabControl.TabPages[0].Controls.Find("DotSpacingNumeric", true)[0] as NumericUpDown,
                    MaxDotSizeNumeric = tabControl.TabPages[0].Controls.Find("MaxDotSizeNumeric", true)[0] as NumericUpDown,
                    InfluenceRadiusNumeric = tabControl.TabPages[0].Controls.Find("InfluenceRadiusNumeric", true)[0] as NumericUpDown,
                    WindowMovementThresholdNumeric = tabControl.TabPages[0].Controls.Find("WindowMovementThresholdNumeric", true)[0] as NumericUpDown,

                    // Performance settings
                    MaxFPSNumeric = tabControl.TabPages[1].Controls.Find("MaxFPSNumeric", true)[0] as NumericUpDown,
                    CpuOnlyModeCheckBox = tabControl.TabPages[1].Controls.Find("CpuOnlyModeCheckBox", true)[0] as CheckBox,
                    DwmOptimizationCheckBox = tabControl.TabPages[1].Controls.Find("DwmOptimizationCheckBox", true)[0] as CheckBox,

                    // Appearance settings
                    DotFirstColorButton = tabControl.TabPages[2].Controls.Find("DotFirstColorButton", true)[0] as Button,
                    DotFirstColorValueLabel = tabControl.TabPages[2].Controls.Find("DotFirstColorValueLabel", true)[0] as Label,
                    DotFinalColorButton = tabControl.TabPages[2].Controls.Find("DotFinalColorButton", true)[0] as Button,
                    DotFinalColorValueLabel = tabControl.TabPages[2].Controls.Find("DotFinalColorValueLabel", true)[0] as Label,

                    // Ripple effect settings
                    DefaultDotSizeNumeric = tabControl.TabPages[3].Controls.Find("DefaultDotSizeNumeric", true)[0] as NumericUpDown,
                    RippleSpeedNumeric = tabControl.TabPages[3].Controls.Find("RippleSpeedNumeric", true)[0] as NumericUpDown,
                    RippleMaxRadiusNumeric = tabControl.TabPages[3].Controls.Find("RippleMaxRadiusNumeric", true)[0] as NumericUpDown,
                    WindowPaddingNumeric = tabControl.TabPages[3].Controls.Find("WindowPaddingNumeric", true)[0] as NumericUpDown,
                    RingWidthNumeric = tabControl.TabPages[3].Controls.Find("RingWidthNumeric", true)[0] as NumericUpDown,

                    // Performance tab
                    MaxFrameSkipNumeric = tabControl.TabPages[1].Controls.Find("MaxFrameSkipNumeric", true)[0] as NumericUpDown,
                    RedrawThresholdNumeric = tabControl.TabPages[1].Controls.Find("RedrawThresholdNumeric", true)[0] as NumericUpDown,
                    InactivityThresholdNumeric = tabControl.TabPages[1].Controls.Find("InactivityThresholdNumeric", true)[0] as NumericUpDown,
                    IdleFPSNumeric = tabControl.TabPages[1].Controls.Find("IdleFPSNumeric", true)[0] as NumericUpDown,

                    // Advanced tab
                    EnableMouseEventsCheckBox = tabControl.TabPages[4].Controls.Find("EnableMouseEventsCheckBox", true)[0] as CheckBox,
                    EnableClickThroughCheckBox = tabControl.TabPages[4].Controls.Find("EnableClickThroughCheckBox", true)[0] as CheckBox,
                    EnableWindowDetectionCheckBox = tabControl.TabPages[4].Controls.Find("EnableWindowDetectionCheckBox", true)[0] as CheckBox,
                    OpacityNumeric = tabControl.TabPages[4].Controls.Find("OpacityNumeric", true)[0] as NumericUpDown,
                    UseWebGLCheckBox = tabControl.TabPages[4].Controls.Find("UseWebGLCheckBox", true)[0] as CheckBox,
                    ForceWebGLCheckBox = tabControl.TabPages[4].Controls.Find("ForceWebGLCheckBox", true)[0] as CheckBox
                };
            }
            catch (Exception ex)
            {
                // If any lookup throws, the anonymous object is never built and Tag keeps its
                // previous value; the error is only shown as a status message.
                UpdateStatus($"Error storing control references: {ex.Message}", ErrorColor);
            }
        }
    }
}
