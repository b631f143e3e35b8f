using System;
using System.Drawing;
using System.Windows.Forms;

namespace CncMonClient
{
    /// <summary>
    /// Flat progress bar whose fill and border can fade out after an update.
    /// </summary>
    public class SimpleProgressBar : Control
    {
        private int _maximum = 100;
        private int _minimum = 0;
        private int _value = 0;
        private Color _originalColor = Color.Green;
        private Color _progressBarColor = Color.Green;
        private Timer fadeTimer = new Timer();
        private int _borderWidth = 1;
        private Color _borderColor = Color.Black;
        private Color _originalBorderColor = Color.Black;


        public SimpleProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(200, 20); // Default size
                                      // Initialize the timer for the fade-out effect
            fadeTimer.Interval = 50;
            fadeTimer.Tick += new EventHandler(FadeTimer_Tick);
        }

        public int Maximum
        {
            get { return _maximum; }
            set
            {
                // Values not above Minimum are ignored. To move the range upward, for example from
                // 0–100 to 200–300, set Maximum before Minimum.
                if (value > _minimum) // Ensure maximum is always greater than minimum
                {
                    _maximum = value;
                    if (_value > _maximum) _value = _maximum; // Keep the value within the new range
                    Invalidate(); // Redraw the control
                }
            }
        }

        public int Minimum
        {
            get { return _minimum; }
            set
            {
                if (value < _maximum) // Ensure minimum is always less than maximum
                {
                    _minimum = value;
                    Invalidate(); // Redraw the control
                }
            }
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // Out-of-range values are ignored. An accepted value cancels any fade and restores
                // the full colours.
                if (value >= _minimum && value <= _maximum)
                {
                    _progressBarColor = _originalColor; // Reset to original color immediately
                    _borderColor = _originalBorderColor;
                    if (fadeTimer.Enabled)
                    {
                        fadeTimer.Stop(); // Stop any ongoing fade effect
                    }
                    _value = value;
                    Invalidate(); // Redraw the control
                }
            }
        }

        public Color ProgressBarColor
        {
            get
            {
                // Returns the colour set by the caller, not the partly faded one.
                return _originalColor;
            }
            set
            {
                _originalColor = value;
                _progressBarColor = value;

                Invalidate();
            }
        }

        /// <summary>
        /// The fade runs until Value is set again or both colours are transparent.
        /// </summary>
        public void StartFadeOut()
        {
            fadeTimer.Start();
        }

        public int BorderWidth
        {
            get
            {
                return _borderWidth;
            }

            set
            {
                _borderWidth = value;
                Invalidate();
            }
        }

        public Color BorderColor
        {
            get
            {
                return _borderColor;
            }

            set
            {
                _originalBorderColor = value;
                _borderColor = value;
                Invalidate();
            }
        }

        private void FadeTimer_Tick(object sender, EventArgs e)
        {
            // Alpha drops by 10 every 50 ms, so from 255 it reaches transparent on the 26th tick,
            // about 1.3 s.
            int value = _progressBarColor.A - 10; // Decrement the alpha value
            if (value > 0)
            {
                _progressBarColor = Color.FromArgb(value, _progressBarColor);
            }
            else
            {
                _progressBarColor = Color.Transparent;
            }

            value = _borderColor.A - 10; // Decrement the alpha value
            if (value > 0)
            {
                _borderColor = Color.FromArgb(value, _borderColor);
            }
            else
            {
                _borderColor = Color.Transparent;
            }


            // Both colours must be fully faded before stopping, because they may start at
            // different alpha.
            if (_borderColor == Color.Transparent && _progressBarColor == Color.Transparent)
            {
                fadeTimer.Stop(); // Stop the fade effect when fully transparent
            }

            Invalidate(); // Redraw the control
        }


        /// <summary>
        /// Fill width is proportional to the value within the range, inside the border: a value of
        /// 25 in 0–100 on a 202 px bar with a 1 px border gives 50 px. The Maximum and Minimum
        /// setters keep the range from being zero.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Rectangle bounds = new Rectangle(Padding.Left, Padding.Top, ClientSize.Width - Padding.Horizontal, ClientSize.Height - Padding.Vertical);

            // Draw the border
            if (_borderWidth > 0)
            {
                ControlPaint.DrawBorder(e.Graphics, bounds,
                    _borderColor, _borderWidth, ButtonBorderStyle.Solid, // Left
                    _borderColor, _borderWidth, ButtonBorderStyle.Solid, // Top
                    _borderColor, _borderWidth, ButtonBorderStyle.Solid, // Right
                    _borderColor, _borderWidth, ButtonBorderStyle.Solid  // Bottom
                    );
            }
            // Calculate the width of the progress bar
            int progressWidth = (int)((double)(_value - _minimum) / (_maximum - _minimum) * (bounds.Width - _borderWidth * 2));

            // Draw the unfilled part of the bar
            e.Graphics.FillRectangle(System.Drawing.SystemBrushes.Control,
                bounds.Left + _borderWidth, bounds.Top + _borderWidth, bounds.Width - _borderWidth * 2, bounds.Height - _borderWidth * 2);

            // Draw the filled part of the bar
            using (SolidBrush brush = new SolidBrush(_progressBarColor))
                e.Graphics.FillRectangle(brush,
                    bounds.Left + _borderWidth, bounds.Top + _borderWidth, progressWidth, bounds.Height - _borderWidth * 2);
        }


    }
}
