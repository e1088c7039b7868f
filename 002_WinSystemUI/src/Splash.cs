/*
 * Shows a full-screen, borderless, always-on-top black window with a stretched background image, a
 * SpinnerWithMessage carrying the caller's message, and an "X" button near the top. Layout is
 * recomputed on Load and on every resize, because the final size is known only once the form is
 * maximized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinSystemUI
{
    public class Splash : Form
    {
        private SpinnerWithMessage spinnerWithMessage;
        private Button closeButton;
        private System.ComponentModel.IContainer? components = null;

        public Splash(string message)
        {
            InitializeComponent();
            Location = new Point(0, 0);  // Top-left
            WindowState = FormWindowState.Maximized;
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            Text = "splash (Jalrira@ab314)";  // Name it, so process manager doesn't kill it accidentally
            DoubleBuffered = true;  // Reducing flickering
            InitializeUI(message);
            // Recenters once the form has loaded, using its final client size.
            Load += (sender, e) =>
            {
                CenterSpinner();
            };
        }

        private void InitializeUI(string message)
        {
            // Close Button
            closeButton = new Button
            {
                Text = "X",
                Size = new Size(40, 40),
                Location = new Point((Width - 40) / 2, 20),
                BackColor = Color.Black,
                ForeColor = Color.White,
                Font = new Font("Arial", 16, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand

            };
            // Every flat-appearance color matches the black background, which removes the border
            // and the hover and press highlights.
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.FlatAppearance.MouseOverBackColor = Color.Black;
            closeButton.FlatAppearance.MouseDownBackColor = Color.Black;
            closeButton.FlatAppearance.BorderColor = Color.Black;
            closeButton.TabStop = false;
            closeButton.Click += CloseButton_Click;
            Controls.Add(closeButton);

            // Spinner with Message
            spinnerWithMessage = new SpinnerWithMessage();
            spinnerWithMessage.SetMessage(message);
            Controls.Add(spinnerWithMessage);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            CenterSpinner();
            // OnResize already fires while InitializeComponent sets ClientSize, before
            // InitializeUI creates the button and spinner. That is why both the button and the
            // spinner are null-checked.
            if (closeButton != null)  // Center close button
            {
                closeButton.Location = new Point((Width - 40) / 2, 20);
            }
        }

        private void CenterSpinner()
        {
            if (spinnerWithMessage != null)
            {
                // The +200 moves the spinner 100 px below true center. With a 1080-px client and
                // the 200-px control, the top lands at (1080-200+200)/2 = 540, the middle of the
                // screen.
                spinnerWithMessage.Location = new Point(
                    (ClientSize.Width - spinnerWithMessage.Width) / 2,
                    (ClientSize.Height - spinnerWithMessage.Height + 200) / 2
                );
            }
        }
        private void CloseButton_Click(object? sender, EventArgs e)
        {
            // Ends the whole application, not just this form.
            Application.Exit(); // Quit the application
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Splash));
            SuspendLayout();
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Black;
            BackgroundImage = (Image)resources.GetObject("$this.BackgroundImage");
            BackgroundImageLayout = ImageLayout.Stretch;
            ClientSize = new Size(800, 450);
            Name = "Splash";
            Text = "Splash";
            ResumeLayout(false);
        }
    }
}
