/*
 * Loads converted configuration values into WinForms controls and decides whether the editor may
 * close. UpdateControlValue runs a caller-supplied converter and writes the result to the property
 * that matches the control's type. Closing asks for confirmation while hasUnsavedChanges is set,
 * and disposes autoSaveTimer only once closing goes ahead.
 */
using System;
using System.Windows.Forms;

namespace InteractiveDesktopWallpaperFramework
{
    public partial class ConfigurationEditor : Form
    {
        private void UpdateControlValue<T>(Control control, dynamic value, Func<object, T> converter)
        {
            // A null value or control leaves the control unchanged and logs nothing.
            if (value != null && control != null)
            {
                try
                {
                    T convertedValue = converter(value);

                    // Each cast unboxes through object, so T must exactly match the property type,
                    // e.g. decimal for NumericUpDown; an int T throws InvalidCastException.
                    // Unmatched control types are skipped.
                    switch (control)
                    {
                        case NumericUpDown numeric:
                            // A value outside Minimum..Maximum throws, which the catch below
                            // absorbs.
                            numeric.Value = (decimal)(object)convertedValue;
                            break;
                        case TrackBar track:
                            track.Value = (int)(object)convertedValue;
                            break;
                        case CheckBox check:
                            check.Checked = (bool)(object)convertedValue;
                            break;
                        case Label label:
                            label.Text = (string)(object)convertedValue;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // On failure the control keeps its previous value.
                    Console.WriteLine($"Error converting value for {control.Name}: {ex.Message}");
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (hasUnsavedChanges)
            {
                var result = MessageBox.Show(
                    "You have unsaved changes. Close anyway?",
                    "Unsaved Changes",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );

                if (result == DialogResult.No)
                {
                    // Returning here skips the disposal below, so autosave keeps running while the
                    // form stays open.
                    e.Cancel = true;
                    return;
                }
            }

            autoSaveTimer?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
