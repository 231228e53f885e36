using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;

namespace ClearDesk
{
    // Seeks in QQ Music by clicking its progress bar, located through UI
    // Automation between the two time labels.
    internal static class QQMusicSeek
    {
        internal static string LastError = "";

        // A time label such as 1:23.
        static readonly System.Text.RegularExpressions.Regex Time = new System.Text.RegularExpressions.Regex(@"^\s*\d{1,3}:\d{2}\s*$");

        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT point);
        [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr window, ref POINT point);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, uint message, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);

        struct POINT
        {
            /// <summary>
            /// Field layout matches the native POINT, as passed to user32.
            /// </summary>
            public int X, Y;
        }

        struct RECT
        {
            /// <summary>
            /// Field order matches the native RECT: left, top, right, bottom.
            /// </summary>
            public int L, T, R, B;
        }

        static bool Inside(IntPtr window, Rect bar)
        {
            RECT r;
            if (bar.IsEmpty || !GetWindowRect(window, out r)) return false;
            // Both rectangles are in screen pixels; a bar outside the window is treated as a stale
            // or wrong match.
            return bar.Left >= r.L && bar.Right <= r.R && bar.Top >= r.T && bar.Bottom <= r.B;
        }

        // The bar lies in the widest gap between two time labels on one row;
        // a pane spanning that gap is preferred to the gap itself.
        internal static Rect FindBar(out IntPtr window, out int processId)
        {
            window = IntPtr.Zero;
            processId = 0;
            foreach (var p in Process.GetProcessesByName("QQMusic"))
            {
                using (p)
                {
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    var main = AutomationElement.FromHandle(p.MainWindowHandle);
                    var texts = main.FindAll(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text))
                        .Cast<AutomationElement>().Select(e => new { Name = e.Current.Name,
                            BoundingRectangle = e.Current.BoundingRectangle })
                        .Where(t => Time.IsMatch(t.Name ?? "") && !t.BoundingRectangle.IsEmpty).ToArray();
                    Rect best = Rect.Empty;
                    foreach (var a in texts)
                        foreach (var b in texts)
                        {
                            // Only pairs with b wholly to the right of a are taken, so each row is
                            // examined once, left to right.
                            if (!(b.BoundingRectangle.Left > a.BoundingRectangle.Right)) continue;
                            // Labels whose tops differ by more than 6 px are on different rows.
                            if (Math.Abs(a.BoundingRectangle.Top - b.BoundingRectangle.Top) > 6) continue;
                            var lead = new Rect(a.BoundingRectangle.Right, a.BoundingRectangle.Top,
                                b.BoundingRectangle.Left - a.BoundingRectangle.Right, a.BoundingRectangle.Height);
                            // Gaps of 60 px or less are taken as too narrow to be the bar.
                            if (lead.Width <= 60) continue;
                            if (best.IsEmpty || lead.Width > best.Width) best = lead;
                        }
                    // A window with no label pair is skipped and the next process is tried.
                    if (best.IsEmpty) continue;
                    // A pane counts as the bar when it stays within 2 px of the gap, is centered
                    // within 8 px of it vertically and covers over 60% of its width; the widest
                    // such pane wins.
                    var canvas = main.FindAll(TreeScope.Descendants,
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Pane))
                        .Cast<AutomationElement>().Select(e => e.Current.BoundingRectangle)
                        .Where(r => !r.IsEmpty && r.Left >= best.Left - 2 && r.Right <= best.Right + 2
                            && Math.Abs((r.Top + r.Height / 2) - (best.Top + best.Height / 2)) < 8
                            && r.Width > best.Width * 0.6)
                        .OrderByDescending(r => r.Width).ToArray();
                    window = p.MainWindowHandle;
                    processId = p.Id;
                    return canvas.Length > 0 ? canvas[0] : best;
                }
            }
            return Rect.Empty;
        }

        static string LayoutFile
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ClearDesk", "qqmusic-seekbar.txt");
            }
        }

        static void Remember(IntPtr window, Rect bar)
        {
            RECT r;
            if (!GetWindowRect(window, out r)) return;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LayoutFile));
                // Six integers: window width and height, then the bar's offset, width and height
                // relative to the window's corner.
                System.IO.File.WriteAllText(LayoutFile, string.Join(" ", new[] {
                    r.R - r.L, r.B - r.T, (int)bar.Left - r.L, (int)bar.Top - r.T,
                    (int)bar.Width, (int)bar.Height }));
            }
            catch { }
        }

        // The bar's offset within the window, recorded when it was found,
        // reused for a window of the same size when it cannot be found.
        static Rect Recall(IntPtr window)
        {
            RECT r;
            if (!GetWindowRect(window, out r)) return Rect.Empty;
            try
            {
                var n = System.IO.File.ReadAllText(LayoutFile).Split(' ').Select(int.Parse).ToArray();
                // A saved layout is reused only for a window of exactly the same size, because
                // offsets would shift after a resize; any unreadable or malformed file yields an
                // empty rect.
                if (n.Length != 6 || n[0] != r.R - r.L || n[1] != r.B - r.T) return Rect.Empty;
                LastError += " (learned layout)";
                return new Rect(r.L + n[2], r.T + n[3], n[4], n[5]);
            }
            catch { return Rect.Empty; }
        }

        // Clicks the bar at the given fraction of its width.
        internal static bool Seek(double ratio)
        {
            LastError = "QQ window not found";
            var main = IntPtr.Zero;
            foreach (var p in Process.GetProcessesByName("QQMusic"))
            {
                using (p) if (main == IntPtr.Zero && p.MainWindowHandle != IntPtr.Zero) main = p.MainWindowHandle;
            }
            if (main == IntPtr.Zero) return false;
            // The ratio is clamped to 0..1 so the click stays on the bar.
            ratio = Math.Max(0, Math.Min(1, ratio));
            return WindowPeek.WithRestored(main, () =>
            {
                IntPtr window = IntPtr.Zero;
                int pid = 0;
                var started = DateTime.UtcNow;
                // The search repeats for up to 2000 ms until the bar found lies inside the main
                // window.
                var bar = WindowPeek.Wait(() => FindBar(out window, out pid), r => Inside(main, r), 2000);
                RECT w;
                GetWindowRect(main, out w);
                LastError = "waited " + (int)(DateTime.UtcNow - started).TotalMilliseconds
                    + "ms last=" + bar + " win=" + w.L + "," + w.T + "," + w.R + "," + w.B;
                // A bar found live refreshes the saved layout; otherwise the saved one is tried.
                if (Inside(main, bar)) Remember(main, bar);
                else bar = Recall(main);
                if (bar.IsEmpty) { LastError += " bar not found"; return false; }
                // One pixel is kept off each end so ratios 0 and 1 still land on the bar; e.g.
                // Left 100, Width 402, ratio 0.5 gives x = 100 + 1 + 200 = 301.
                int x = (int)Math.Round(bar.Left + 1 + ratio * (bar.Width - 2));
                int y = (int)Math.Round(bar.Top + bar.Height / 2.0);
                bool posted = WindowPeek.PostClick(window, x, y);
                LastError += " bar=" + bar + " point=" + x + "," + y + " " + WindowPeek.Last;
                // The pause before returning lets the click take effect inside
                // WindowPeek.WithRestored.
                Thread.Sleep(WindowPeek.SettleMs);
                return posted;
            });
        }
    }
}
