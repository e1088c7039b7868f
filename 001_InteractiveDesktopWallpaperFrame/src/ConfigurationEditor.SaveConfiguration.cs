using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace InteractiveDesktopWallpaperFramework
{
    public partial class ConfigurationEditor : Form
    {
        /// <summary>
        /// Pushes every editor field into the configuration one key at a time, awaiting each write
        /// before the next, so the keys are written in the order listed. The responsiveness track
        /// bar is scaled by 100.0, so a bar value of 75 is saved as 0.75.
        /// </summary>
        private async Task SaveAllChanges()
        {
            try
            {
                // Tag is read as dynamic, so each control name below is bound only at run time; if
                // Tag is null or lacks a member, the call throws and ends up in the catch.
                dynamic controls = Tag;

                // Save all form fields to config
                await UpdateConfigValue("overlayResponsiveness", controls.ResponsivenessTrackBar.Value / 100.0);
                // NumericUpDown values are decimal, so the (int) casts drop any fraction (12.7
                // becomes 12) and the (double) casts keep it.
                await UpdateConfigValue("dotSpacing", (int)controls.DotSpacingNumeric.Value);
                await UpdateConfigValue("maxDotSize", (double)controls.MaxDotSizeNumeric.Value);
                await UpdateConfigValue("influenceRadius", (int)controls.InfluenceRadiusNumeric.Value);
                await UpdateConfigValue("windowMovementThreshold", (int)controls.WindowMovementThresholdNumeric.Value);
                await UpdateConfigValue("maxFPS", (int)controls.MaxFPSNumeric.Value);
                await UpdateConfigValue("cpuOnlyMode", controls.CpuOnlyModeCheckBox.Checked);
                await UpdateConfigValue("dwmOptimization", controls.DwmOptimizationCheckBox.Checked);
                await UpdateConfigValue("maxFrameSkip", (int)controls.MaxFrameSkipNumeric.Value);
                await UpdateConfigValue("redrawThreshold", (double)controls.RedrawThresholdNumeric.Value);
                await UpdateConfigValue("inactivityThreshold", (int)controls.InactivityThresholdNumeric.Value);
                await UpdateConfigValue("idleFPS", (int)controls.IdleFPSNumeric.Value);
                // The colour keys take the label's visible text as their value, so the label has
                // to hold the colour string that should be stored.
                await UpdateConfigValue("dotFirstColor", controls.DotFirstColorValueLabel.Text);
                await UpdateConfigValue("dotFinalColor", controls.DotFinalColorValueLabel.Text);
                await UpdateConfigValue("defaultDotSize", (double)controls.DefaultDotSizeNumeric.Value);
                await UpdateConfigValue("rippleSpeed", (int)controls.RippleSpeedNumeric.Value);
                await UpdateConfigValue("rippleMaxRadius", (int)controls.RippleMaxRadiusNumeric.Value);
                await UpdateConfigValue("windowPadding", (int)controls.WindowPaddingNumeric.Value);
                await UpdateConfigValue("ringWidth", (int)controls.RingWidthNumeric.Value);
                await UpdateConfigValue("enableMouseEvents", controls.EnableMouseEventsCheckBox.Checked);
                await UpdateConfigValue("enableClickThrough", controls.EnableClickThroughCheckBox.Checked);
                await UpdateConfigValue("enableWindowDetection", controls.EnableWindowDetectionCheckBox.Checked);
                await UpdateConfigValue("opacity", (double)controls.OpacityNumeric.Value);
                await UpdateConfigValue("useWebGL", controls.UseWebGLCheckBox.Checked);
                await UpdateConfigValue("forceWebGL", controls.ForceWebGLCheckBox.Checked);
                
                // This runs only after every write has completed without throwing.
                UpdateStatus("Configuration saved successfully!", SuccessColor);
            }
            catch (Exception ex)
            {
                // Writes made before the failing key are not rolled back, so the configuration can
                // be left partly updated.
                UpdateStatus($"Save failed: {ex.Message}", ErrorColor);
                // The exception is rethrown after the status is shown, so the caller still sees
                // the failure.
                throw;
            }
        }
    }
}
