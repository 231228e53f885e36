using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClearDesk
{
    // 文字清晰度探针：在内存里渲染（Measure）或在真实屏幕上、纯色底前截取组件（ScreenSharpness），
    // 统计亮字里“实心墨”的比例与阴影的暗晕。只供 2.2.3 的回归检查使用。
    internal static class TextProbe
    {
        /// <summary>Name of the PNG the next screen capture is saved as (in CD_SHOT_DIR); null saves nothing.</summary>
        internal static string SaveName;
        /// <summary>Share of the clearly bright text pixels that are solid (near white): crisp text leaves many.</summary>
        internal static double LastInk;
        /// <summary>Pixels darker than the backdrop per ink pixel: how far a text shadow smears.</summary>
        internal static double LastHalo;
        /// <summary>Judge only the band of the clock's digits, above the middle, instead of the whole text area.</summary>
        internal static bool DigitsArea = true;

        private static readonly Color Back = Color.FromRgb(120, 120, 110);

        /// <summary>
        /// A probe line of digits and CJK text at several scales, once under a plain scale
        /// transform (2.2.2) and once converted by CrispText (2.2.3), whatever CrispText.Enabled
        /// says. The probe needs no widget; the tests pass null.
        /// </summary>
        internal static async Task<List<string>> Measure(GlassWindow window)
        {
            var lines = new List<string>();
            bool enabled = CrispText.Enabled, disabled = CrispText.TestDisable;
            try
            {
                CrispText.Enabled = true;
                foreach (double s in new[] { 1.0, 1.15, 1.35, 1.6 })
                {
                    var ink = new double[2];
                    for (int pass = 0; pass < 2; pass++)
                    {
                        CrispText.TestDisable = pass == 0;
                        var text = new TextBlock { Text = "12:45 星期三 28°", FontSize = 16, Foreground = Brushes.White, Margin = new Thickness(8) };
                        var panel = new Border { Child = text, LayoutTransform = new ScaleTransform(s, s) };
                        CrispText.Apply(panel, s);
                        panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        panel.Arrange(new Rect(panel.DesiredSize));
                        panel.UpdateLayout();
                        // Lets the dispatcher breathe between the renders.
                        await Task.Yield();
                        Score(Render(panel), Back);
                        ink[pass] = LastInk;
                    }
                    lines.Add(string.Format("probe x{0:0.00}: plain transform {1:F3}, converted {2:F3}", s, ink[0], ink[1]));
                }
            }
            finally { CrispText.Enabled = enabled; CrispText.TestDisable = disabled; }
            return lines;
        }

        /// <summary>
        /// Puts a solid backdrop of the given colour right behind the widget, captures the widget
        /// from the screen and scores it into LastInk and LastHalo.
        /// </summary>
        internal static async Task ScreenSharpness(GlassWindow window, Color background)
        {
            LastInk = LastHalo = 0;
            if (window == null || !window.IsVisible) return;
            var backdrop = new Window
            {
                Title = "ClearDesk · 文字探针", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, ShowActivated = false, Background = new SolidColorBrush(background),
                Left = window.Left - 20, Top = window.Top - 20, Width = window.ActualWidth + 40, Height = window.ActualHeight + 40
            };
            bool topmost = window.Topmost;
            try
            {
                backdrop.Show();
                // The widget goes in front of its backdrop for the capture.
                window.Topmost = true;
                await Task.Delay(300);
                var source = PresentationSource.FromVisual(window);
                Matrix m = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformToDevice : Matrix.Identity;
                int x = (int)Math.Round(window.Left * m.M11), y = (int)Math.Round(window.Top * m.M22);
                int w = Math.Max(1, (int)Math.Ceiling(window.ActualWidth * m.M11)), h = Math.Max(1, (int)Math.Ceiling(window.ActualHeight * m.M22));
                using (var shot = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    using (var g = System.Drawing.Graphics.FromImage(shot)) g.CopyFromScreen(x, y, 0, 0, new System.Drawing.Size(w, h));
                    var data = shot.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    var bytes = new byte[data.Stride * h];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                    shot.UnlockBits(data);
                    Score(bytes, data.Stride, w, h, background);
                    string dir = Environment.GetEnvironmentVariable("CD_SHOT_DIR");
                    if (SaveName != null && !string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        shot.Save(Path.Combine(dir, SaveName + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            finally
            {
                window.Topmost = topmost;
                backdrop.Close();
            }
        }

        // The element over the probe background, at 96 dpi.
        private static BitmapSource Render(FrameworkElement element)
        {
            int w = Math.Max(1, (int)Math.Ceiling(element.ActualWidth)), h = Math.Max(1, (int)Math.Ceiling(element.ActualHeight));
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Back), null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new VisualBrush(element) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(0, 0, w, h));
            }
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            return bmp;
        }

        private static void Score(BitmapSource bmp, Color background)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            var bytes = new byte[w * h * 4];
            new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0).CopyPixels(bytes, w * 4, 0);
            Score(bytes, w * 4, w, h, background);
        }

        /// <summary>
        /// Bytes in B, G, R, A order. Ink is clearly brighter than the backdrop, solid ink near
        /// white; halo is clearly darker than the backdrop (a shadow).
        /// </summary>
        private static void Score(byte[] bgra, int stride, int width, int height, Color background)
        {
            double back = (background.B * 0.114 + background.G * 0.587 + background.R * 0.299) / 255.0;
            // The clock's digits sit in the upper middle of the widget; otherwise the whole inner area counts.
            int x0 = width / 10, x1 = width - width / 10;
            int y0 = DigitsArea ? height / 8 : height / 12, y1 = DigitsArea ? height * 9 / 16 : height - height / 12;
            int ink = 0, solid = 0, dark = 0;
            for (int y = y0; y < y1; y++)
                for (int x = x0; x < x1; x++)
                {
                    int i = y * stride + x * 4;
                    double l = (bgra[i] * 0.114 + bgra[i + 1] * 0.587 + bgra[i + 2] * 0.299) / 255.0;
                    if (l >= back + 0.2) ink++;
                    if (l >= 0.9) solid++;
                    if (l <= back - 0.06) dark++;
                }
            // Fewer than 20 ink pixels say nothing about sharpness.
            LastInk = ink < 20 ? 0 : (double)solid / ink;
            LastHalo = ink == 0 ? 0 : (double)dark / ink;
        }
    }
}
