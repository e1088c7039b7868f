/*
 * Copies the wallpaper's current settings into the editor's controls. LoadCurrentConfiguration
 * fetches one configuration object, keeps it in the shared currentConfig field, and writes each
 * setting that is present into the matching control, reached through the form's Tag at run time.
 * Afterwards it refreshes the color preview and reports the outcome in the status line. One try
 * block covers the whole load, so any failure is shown as a status message rather than thrown.
 */
using System;
using System.Windows.Forms;
using log4net;

namespace InteractiveDesktopWallpaperFramework
{
    public partial class ConfigurationEditor : Form
    {
        /// <summary>
        /// Needs wallpaper and the control holder in Tag to be set before it runs, because both are
        /// read without a null check.
        /// </summary>
        private void LoadCurrentConfiguration()
        {
            // Assignments run in order, so an exception halfway leaves earlier controls updated
            // and later ones unchanged, and skips the color preview and success message.
            try
            {
                // The result replaces currentConfig even when it is null, so other code reading
                // that field sees the latest fetch.
                currentConfig = wallpaper.GetCurrentConfiguration();
                
                // On a null configuration no control changes and no status message is shown.
                if (currentConfig != null)
                {
                    // Tag is read as dynamic, so each control name below is bound only when
                    // executed; a name the holder lacks throws at that point and is reported
                    // through the catch.
                    dynamic controls = this.Tag;

                    // Basic Settings
                    if (currentConfig.overlayResponsiveness != null)
                    {
                        // The track bar holds integers, so the value is scaled by 100 and
                        // rounded, as the label is. For example, 0.29 gives 29, and 0.457 gives
                        // 46 with the label showing "0.46".
                        double responsiveness = (double)currentConfig.overlayResponsiveness;
                        controls.ResponsivenessTrackBar.Value = (int)Math.Round(responsiveness * 100);
                        controls.ResponsivenessValueLabel.Text = responsiveness.ToString("F2");
                    }
                    // Each setting is copied only when present, so a missing key leaves that
                    // control's current value in place. Numbers pass through double before
                    // decimal, so a value of 12 becomes 12m in the numeric control.
                    if (currentConfig.dotSpacing != null)
                        controls.DotSpacingNumeric.Value = (decimal)(double)currentConfig.dotSpacing;
                    if (currentConfig.maxDotSize != null)
                        controls.MaxDotSizeNumeric.Value = (decimal)(double)currentConfig.maxDotSize;
                    if (currentConfig.influenceRadius != null)
                        controls.InfluenceRadiusNumeric.Value = (decimal)(double)currentConfig.influenceRadius;
                    if (currentConfig.windowMovementThreshold != null)
                        controls.WindowMovementThresholdNumeric.Value = (decimal)(double)currentConfig.windowMovementThreshold;
                    if (currentConfig.maxFPS != null)
                        controls.MaxFPSNumeric.Value = (decimal)(double)currentConfig.maxFPS;
                    // Boolean settings go straight into the check boxes, with the same skip when
                    // absent.
                    if (currentConfig.cpuOnlyMode != null)
                        controls.CpuOnlyModeCheckBox.Checked = (bool)currentConfig.cpuOnlyMode;
                    if (currentConfig.dwmOptimization != null)
                        controls.DwmOptimizationCheckBox.Checked = (bool)currentConfig.dwmOptimization;
                    if (currentConfig.defaultDotSize != null)
                        controls.DefaultDotSizeNumeric.Value = (decimal)(double)currentConfig.defaultDotSize;
                    if (currentConfig.enableMouseEvents != null)
                        controls.EnableMouseEventsCheckBox.Checked = (bool)currentConfig.enableMouseEvents;
                    // Colors are copied as raw text into labels, and the preview refresh after
                    // these lines reads the colors from the loaded values.
                    if (currentConfig.dotFirstColor != null)
                        controls.DotFirstColorValueLabel.Text = (string)currentConfig.dotFirstColor;
                    if (currentConfig.dotFinalColor != null)
                        controls.DotFinalColorValueLabel.Text = (string)currentConfig.dotFinalColor;

                    // New Rapid Response Settings
                    if (currentConfig.defaultDotSize != null)
                        controls.DefaultDotSizeNumeric.Value = (decimal)(double)currentConfig.defaultDotSize;
                    // These follow the same pattern as the basic settings above: null means keep
                    // the control's value, and the number is converted from double to decimal.
                    if (currentConfig.rippleSpeed != null)
                        controls.RippleSpeedNumeric.Value = (decimal)(double)currentConfig.rippleSpeed;
                    if (currentConfig.rippleMaxRadius != null)
                        controls.RippleMaxRadiusNumeric.Value = (decimal)(double)currentConfig.rippleMaxRadius;
                    if (currentConfig.windowPadding != null)
                        controls.WindowPaddingNumeric.Value = (decimal)(double)currentConfig.windowPadding;
                    if (currentConfig.ringWidth != null)
                        controls.RingWidthNumeric.Value = (decimal)(double)currentConfig.ringWidth;
                    if (currentConfig.maxFrameSkip != null)
                        controls.MaxFrameSkipNumeric.Value = (decimal)(double)currentConfig.maxFrameSkip;
                    if (currentConfig.redrawThreshold != null)
                        controls.RedrawThresholdNumeric.Value = (decimal)(double)currentConfig.redrawThreshold;
                    if (currentConfig.inactivityThreshold != null)
                        controls.InactivityThresholdNumeric.Value = (decimal)(double)currentConfig.inactivityThreshold;
                    if (currentConfig.idleFPS != null)
                        controls.IdleFPSNumeric.Value = (decimal)(double)currentConfig.idleFPS;
                    if (currentConfig.enableClickThrough != null)
                        controls.EnableClickThroughCheckBox.Checked = (bool)currentConfig.enableClickThrough;
                    if (currentConfig.enableWindowDetection != null)
                        controls.EnableWindowDetectionCheckBox.Checked = (bool)currentConfig.enableWindowDetection;
                    if (currentConfig.opacity != null)
                        controls.OpacityNumeric.Value = (decimal)(double)currentConfig.opacity;

                    // Web Overlay Settings
                    if (currentConfig.useWebGL != null)
                        controls.UseWebGLCheckBox.Checked = (bool)currentConfig.useWebGL;
                    // These two are separate flags, each set on its own check box.
                    if (currentConfig.forceWebGL != null)
                        controls.ForceWebGLCheckBox.Checked = (bool)currentConfig.forceWebGL;

                    // Update color preview
                    UpdateColorPreview();

                    // Reached only when every assignment above succeeded.
                    UpdateStatus("Configuration loaded successfully", SuccessColor);
                }
            }
            catch (Exception ex)
            {
                // Only the exception's message is shown, and the status uses the error color.
                UpdateStatus($"Error loading configuration: {ex.Message}", ErrorColor);
            }
        }
    }
}
