/*
 * Draws an animated loading spinner above a centered message on a 1024×200 control. A UI timer
 * advances a shared angle every 50 ms, and each tick redraws a fresh bitmap whose 270-degree arc
 * starts at that angle. Resizing and SetMessage both go through CenterControls, which stacks the
 * spinner over the label in the middle of the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WinSystemUI
{
    public class SpinnerWithMessage : UserControl
    {
        private System.Windows.Forms.Timer spinnerTimer;
        /// <summary>
        /// Start angle of the arc in degrees, kept between 0 and 350 by the tick handler.
        /// </summary>
        private int spinnerAngle = 0;
        private PictureBox spinnerPictureBox;
        private Label messageLabel;

        public SpinnerWithMessage()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
             spinnerPictureBox = new PictureBox
            {
                Size = new Size(64, 64),
                BackColor = Color.Transparent,
                Image = CreateSpinnerImage(48, 48)
            };

            messageLabel = new Label
            {
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = true,
                Font = new Font("Arial", 16, FontStyle.Bold),
                Text = string.Empty
            };
            // The width cap makes long text wrap, leaving 20 px free on each side of the 1024-wide
            // control. The zero height leaves it unbounded, so wrapped lines grow the label
            // downward.
            messageLabel.MaximumSize = new Size(984, 0);

            Controls.Add(spinnerPictureBox);
            Controls.Add(messageLabel);

            spinnerTimer = new System.Windows.Forms.Timer
            {
                Interval = 50  // Smooth rotation
            };
            spinnerTimer.Tick += SpinnerTimer_Tick;
            spinnerTimer.Start();

            // Subscribed before Width and Height are set, so those assignments already raise
            // Resize and lay out the children.
            Resize += OnResize;
            Width = 1024;
            Height = 200;  // Set initial height
        }

        private void SpinnerTimer_Tick(object? sender, EventArgs e)
        {
            // At 10 degrees per 50 ms tick, one full turn takes 36 ticks, about 1.8 seconds.
            spinnerAngle = (spinnerAngle + 10) % 360;  // Increment angle, create smooth rotation
            // The start angle is drawn into the bitmap itself, so each tick needs a new image; the
            // one it replaces is released.
            var previousImage = spinnerPictureBox.Image;
            spinnerPictureBox.Image = CreateSpinnerImage(48, 48);
            previousImage?.Dispose();
            spinnerPictureBox.Refresh();  // A redraw is necessary for rotation animation
        }

        private Image CreateSpinnerImage(int width, int height)
        {
            Bitmap image = new Bitmap(width, height);

            using (Graphics g = Graphics.FromImage(image))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                int centerX = width / 2;
                int centerY = height / 2;
                // For 48×48 this is 18, so the arc rectangle is (6,6,36,36). The 6-px pen reaches
                // 3 px past the radius and still stays inside the bitmap.
                int radius = Math.Min(width, height) / 2 - 6;

                using (Pen pen = new Pen(Color.White, 6))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;

                    Rectangle rect = new Rectangle(centerX - radius, centerY - radius, radius * 2, radius * 2);
                    g.DrawArc(pen, rect, spinnerAngle, 270);
                }
            }

            return image;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops the tick handler from firing after the control is disposed.
                spinnerTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnResize(object? sender, EventArgs e)
        {
            CenterControls();
        }

        private void CenterControls()
        {
            // Example: Height 200 with a 26-px label puts the spinner top at (200-64-26-20)/2 = 45
            // and the label top at 64+45+10 = 119.
            spinnerPictureBox.Location = new Point(
                (Width - spinnerPictureBox.Width) / 2,
                (Height - spinnerPictureBox.Height - messageLabel.Height - 20) / 2
            );

            messageLabel.Location = new Point(
                (Width - messageLabel.Width) / 2,
                spinnerPictureBox.Bottom + 10
            );
        }
        public void SetMessage(string message)
        {
            messageLabel.Text = message;
            messageLabel.AutoSize = true;

            // Height only grows to fit the wrapped message and never shrinks. Changing it raises
            // Resize, and the call below recenters even when the height stays the same.
            int requiredHeight = spinnerPictureBox.Height + 10 + messageLabel.Height + 4;
            if (Height < requiredHeight)
            {
                Height = requiredHeight;
            }

            CenterControls();
        }
    }
}
