/*
 * A thin horizontal bar whose Value, kept between 0 and 1, sets the width of a filled Border over
 * a track and the position of a round knob. A press captures the mouse, so a drag keeps updating
 * Value through Set even outside the bar. Hover thickens the track and shows the knob. Each Value
 * change re-runs Layout and raises ValueChanged, and SizeChanged re-runs Layout too.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace ClearDesk
{
    /// <summary>
    /// 极简滑动条：没有自带的滑块，鼠标移上去才把轨道加粗、露出白色圆头，
    /// 点哪里跳哪里、跟手拖到哪算哪里。
    /// Value 在 0~1。
    /// </summary>
    internal sealed class SeekBar : Grid
    {
        /// <summary>
        /// Raised only when the clamped value actually differs from the stored one, whether it was
        /// set by the mouse or by code.
        /// </summary>
        public event EventHandler ValueChanged;

        private readonly Border track = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)) };
        private readonly Border fill = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)) };
        /// <summary>
        /// Because the knob is not hit-testable, presses on it reach the Grid's own mouse handlers.
        /// </summary>
        private readonly Ellipse knob = new Ellipse { Width = 10, Height = 10, Fill = Brushes.White, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Hidden, IsHitTestVisible = false };
        private double value;

        public SeekBar()
        {
            Height = 14;
            Background = Brushes.Transparent;     // 透明但可命中：整条都能点
            Cursor = Cursors.Hand;
            Focusable = false;
            knob.Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.35 };
            Children.Add(track); Children.Add(fill); Children.Add(knob);

            SizeChanged += (a, b) => Layout();
            MouseEnter += (a, b) => Hover(true);
            // While a drag holds capture, leaving the bar keeps the thick hover look; the
            // button-up and LostMouseCapture handlers undo it later.
            MouseLeave += (a, b) => { if (!IsMouseCaptured) Hover(false); };
            IsEnabledChanged += (a, b) => { Opacity = IsEnabled ? 1 : 0.55; Cursor = IsEnabled ? Cursors.Hand : Cursors.Arrow; if (!IsEnabled) Hover(false); };

            // Capture makes MouseMove and MouseLeftButtonUp keep arriving here even when the
            // pointer leaves the bar.
            MouseLeftButtonDown += (s, e) => { if (!IsEnabled) return; CaptureMouse(); Set(e.GetPosition(this).X); e.Handled = true; };
            MouseMove += (s, e) => { if (IsMouseCaptured) Set(e.GetPosition(this).X); };
            MouseLeftButtonUp += (s, e) => { if (IsMouseCaptured) { Set(e.GetPosition(this).X); ReleaseMouseCapture(); } if (!IsMouseOver) Hover(false); };
            LostMouseCapture += (a, b) => { if (!IsMouseOver) Hover(false); };
        }

        public double Value
        {
            get { return value; }
            set
            {
                // NaN becomes 0 and other inputs are clamped, so 1.3 is stored as 1 and -0.2 as 0.
                double v = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
                if (v == this.value) return;
                this.value = v; Layout();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The pointer's x is divided by the bar width; on a 200-wide bar, x = 50 gives 0.25. A
        /// zero width is skipped to avoid dividing by zero.
        /// </summary>
        private void Set(double x) { if (ActualWidth > 0) Value = x / ActualWidth; }

        private void Hover(bool on)
        {
            bool h = on && IsEnabled;
            track.Height = fill.Height = h ? 5 : 3;
            track.CornerRadius = fill.CornerRadius = new CornerRadius(h ? 2.5 : 1.5);
            knob.Visibility = h ? Visibility.Visible : Visibility.Hidden;
        }

        private void Layout()
        {
            double w = Math.Max(0, ActualWidth);
            fill.Width = w * value;
            // The knob is centred on the fill's end but kept inside the bar. On a 200-wide bar,
            // Value 0.25 puts its left edge at 45, Value 0 gives max(0, -5) = 0, and Value 1 gives
            // min(190, 195) = 190.
            knob.Margin = new Thickness(Math.Max(0, Math.Min(w - knob.Width, w * value - knob.Width / 2)), 0, 0, 0);
        }
    }
}
