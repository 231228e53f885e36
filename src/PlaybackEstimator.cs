using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;

namespace ClearDesk
{
    // Live elapsed time between the provider's timeline updates.  While the
    // player is minimised its timeline may stop updating, so the estimate
    // advances from the last observed position, gated by a silence meter on
    // the player's audio; a fresh observation returns control to the provider.
    internal sealed class PlaybackEstimator
    {
        /// <summary>
        /// Window after an observation during which it is trusted as is, without consulting the
        /// meter.
        /// </summary>
        static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(1.6);
        /// <summary>
        /// A gap this long since the last audible peak counts as paused.
        /// </summary>
        static readonly TimeSpan SilenceIsPause = TimeSpan.FromSeconds(2);
        /// <summary>
        /// One call advances the estimate by at most this much, so a long gap between calls (sleep,
        /// a stalled timer) cannot jump the position ahead.
        /// </summary>
        static readonly TimeSpan MaxStep = TimeSpan.FromSeconds(5);

        string song;
        TimeSpan rawPosition = TimeSpan.Zero;
        TimeSpan rawDuration = TimeSpan.Zero;
        TimeSpan estimate = TimeSpan.Zero;
        /// <summary>
        /// Position at the last audible peak; on silence the estimate rolls back to it, so the
        /// seconds counted while the silence was still under SilenceIsPause are taken back.
        /// </summary>
        TimeSpan estimateAtSound = TimeSpan.Zero;
        TimeSpan duration = TimeSpan.Zero;
        DateTime rawAt;
        DateTime last;
        DateTime lastSound;
        bool staleTimeline;
        Func<string, string, TimeSpan> lookup;
        bool playing;
        bool primed;

        public bool Estimating { get; private set; }

        public void Apply(MusicSnapshot view, bool minimized, Func<float> peak, DateTime now, Func<string, string, TimeSpan> lookupDuration)
        {
            lookup = lookupDuration;
            // Title and artist joined by a newline identify a song; a change in either starts a
            // new song.
            string key = view.Title + "\n" + view.Artist;
            if (!primed || key != song)
            {
                // A new song reported with the timeline already held is the
                // player lagging behind the track change, not a real reading;
                // the estimate then starts from zero.
                bool lag = primed && view.Position == rawPosition && view.Duration == rawDuration && (Estimating || minimized);
                song = key;
                primed = true;
                rawPosition = view.Position;
                rawDuration = view.Duration;
                rawAt = last = now;
                // A lagging timeline counts as sounding, so the silence gate
                // does not stop the estimate at once.
                lastSound = lag || view.Playing ? now : DateTime.MinValue;
                staleTimeline = lag;
                // A lagging timeline still carries the old song's length, so the length comes from
                // the lookup instead.
                duration = lag ? Lookup(lookupDuration, view) : view.Duration;
                estimate = estimateAtSound = lag ? TimeSpan.Zero : view.Position;
                playing = lag || view.Playing;
                Estimating = lag;
                if (lag) Publish(view);
                return;
            }

            // Any change in the raw timeline is a fresh observation and replaces the estimate
            // outright.
            if (view.Position != rawPosition || view.Duration != rawDuration)
            {
                rawPosition = view.Position;
                rawDuration = view.Duration;
                rawAt = last = now;
                estimate = estimateAtSound = view.Position;
                duration = view.Duration;
                staleTimeline = false;
                Estimating = false;
                // Adopt the provider's play state.
                playing = view.Playing;
                if (view.Playing) lastSound = now;
                return;
            }

            // A recent observation stands while the window is open.
            if (!staleTimeline && !minimized && (now - rawAt) < StaleAfter)
            {
                last = now;
                return;
            }
            if (!staleTimeline && !minimized && !view.Playing && !Estimating)
            {
                // Paused with the window open: the provider's position stands.
                last = now;
                estimate = view.Position;
                return;
            }

            // A negative peak, or no meter at all, means no reading is available.
            float peakNow = peak == null ? -1f : peak();
            if (peakNow < 0f)
            {
                // No meter yet: hold unless already estimating, where it
                // counts as silence.
                if (!Estimating) { last = now; return; }
                peakNow = 0f;
            }
            // Above this threshold the audio counts as sounding.
            if (peakNow > 0.0005f) lastSound = now;
            bool heard = now - lastSound < SilenceIsPause;

            // Elapsed is measured from the previous call, not from rawAt, so each call adds only
            // its own step; e.g. calls at 10.0 s and 10.5 s add 0.5 s.
            TimeSpan elapsed = now - last;
            // A backwards clock change must not rewind the estimate.
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            if (elapsed > MaxStep) elapsed = MaxStep;

            if (heard)
            {
                // Resuming after silence restarts from the last audible point, not from the
                // rolled-back or stale value.
                if (!playing) estimate = estimateAtSound;
                estimate += elapsed;
                playing = true;
                // Only a real peak moves the rollback point; time added under the silence grace
                // alone may still be taken back.
                if (peakNow > 0.0005f) estimateAtSound = estimate;
            }
            else if (playing)
            {
                playing = false;
                // Dropping to the last audible position removes the grace time counted during the
                // silence.
                estimate = estimateAtSound;
            }

            last = now;
            Estimating = true;
            Publish(view);
        }

        void Publish(MusicSnapshot view)
        {
            // The lookup is retried on each publish until it gives a positive length; a zero
            // result leaves the provider's duration in place.
            if (duration <= TimeSpan.Zero && lookup != null)
            {
                duration = Lookup(lookup, view);
            }
            if (duration > TimeSpan.Zero)
            {
                view.Duration = duration;
            }
            // The published position never exceeds a known duration; with no duration the estimate
            // is published unbounded.
            view.Position = view.Duration > TimeSpan.Zero && estimate > view.Duration ? view.Duration : estimate;
            view.Playing = playing;
        }

        /// <summary>
        /// A throwing or missing lookup yields zero, which the callers read as "length unknown".
        /// </summary>
        static TimeSpan Lookup(Func<string, string, TimeSpan> lookup, MusicSnapshot view)
        {
            try { return lookup == null ? TimeSpan.Zero : lookup(view.Title, view.Artist); }
            catch { return TimeSpan.Zero; }
        }

        // The player's queue file lists each song's duration.  The entry whose
        // first artist matches wins, because titles repeat; otherwise the first
        // entry with the title.
        public static TimeSpan QueueDuration(string title, string artist)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"NetEase\CloudMusic\webdata\file\playingList");
            // No queue file means zero, the same as an unknown song.
            if (!File.Exists(path)) return TimeSpan.Zero;
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            // The file is reread only when its write time changes; the text is shared by all
            // instances through static fields.
            if (queueText == null || stamp != queueStamp)
            {
                var info = new FileInfo(path);
                // A file over 16 MiB is ignored and the older cached text, if any, is not used for
                // this call.
                if (info.Length > 16 * 1024 * 1024) return TimeSpan.Zero;
                queueText = File.ReadAllText(path, System.Text.Encoding.UTF8);
                queueStamp = stamp;
            }
            return QueueDuration(queueText, title, artist);
        }
        static string queueText;
        static DateTime queueStamp;

        internal static TimeSpan QueueDuration(string json, string title, string artist)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(title)) return TimeSpan.Zero;
            // Title is escaped the way it appears inside a JSON string, so quotes and backslashes
            // in titles still match the raw text.
            string key = "\"name\":\"" + Escape(title) + "\"";
            var fallback = TimeSpan.Zero;
            int start = json.IndexOf(key, StringComparison.Ordinal);
            while (start >= 0)
            {
                // The duration is taken as the last "duration" field in the 200 characters before
                // the title, so the search window stops at the start of the text.
                int from = Math.Max(0, start - 200);
                var before = System.Text.RegularExpressions.Regex.Matches(json.Substring(from, start - from), @"""duration"":(\d+)");
                if (before.Count > 0)
                {
                    // The field is in milliseconds, e.g. 215000 gives 3:35.
                    var timeline = TimeSpan.FromMilliseconds(long.Parse(before[before.Count - 1].Groups[1].Value));
                    // Artist names are looked for only in the 600 characters after the title,
                    // taken as that song's own entry.
                    string entry = json.Substring(start, Math.Min(600, json.Length - start));
                    // Only the first of several artists separated by "/" is matched; an empty
                    // artist falls through to the fallback.
                    string first = (artist ?? "").Split('/')[0].Trim();
                    if (first.Length > 0 && entry.Contains("\"name\":\"" + Escape(first) + "\"")) return timeline;
                    // The first title match with a duration is kept in case no entry has a
                    // matching artist.
                    if (fallback == TimeSpan.Zero) fallback = timeline;
                }
                // Searching resumes one character after the match, so overlapping occurrences are
                // still found.
                start = json.IndexOf(key, start + 1, StringComparison.Ordinal);
            }
            return fallback;
        }

        static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }

    // A saved position is reachable while a point 30 px inside its corner
    // lies on some screen.
    internal static class PositionGuard
    {
        public const int SettleMs = 4000;
        public const int ChangeMs = 2500;
        public const int ReassertMs = 600;

        // A move during the settle window with no drag and no mouse press is
        // the system's.
        public static bool IsSystemMove(bool dragging, bool mouseDown, bool settling)
        {
            return settling && !dragging && !mouseDown;
        }

        public static bool Reachable(Point topLeft, System.Collections.Generic.IEnumerable<Rect> screens)
        {
            if (double.IsNaN(topLeft.X) || double.IsNaN(topLeft.Y) || double.IsInfinity(topLeft.X) || double.IsInfinity(topLeft.Y))
                return false;
            // The probe sits 30 px inside the corner so that a window showing only a sliver on a
            // screen counts as unreachable.
            var probe = new Point(topLeft.X + 30, topLeft.Y + 30);
            return screens.Any(r => r.Contains(probe));
        }

        public static System.Collections.Generic.IList<Rect> Screens(System.Windows.Media.Visual v)
        {
            System.Windows.Media.Matrix m = System.Windows.Media.Matrix.Identity;
            // Screen bounds are in device pixels; the window's own transform turns them into the
            // device-independent units used for window positions.
            var source = v == null ? null : System.Windows.PresentationSource.FromVisual(v);
            if (source != null && source.CompositionTarget != null)
            {
                m = source.CompositionTarget.TransformFromDevice;
            }
            else
            {
                try
                {
                    // Without a presentation source, the primary display DPI gives the scale; e.g.
                    // at 144 DPI each pixel is 96/144 = 0.667 units. If that fails, identity is
                    // kept.
                    using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                        m = new System.Windows.Media.Matrix(96.0 / g.DpiX, 0, 0, 96.0 / g.DpiY, 0, 0);
                }
                catch { }
            }
            var list = new System.Collections.Generic.List<Rect>();
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
            {
                var topLeft = m.Transform(new Point(s.Bounds.Left, s.Bounds.Top));
                var bottomRight = m.Transform(new Point(s.Bounds.Right, s.Bounds.Bottom));
                list.Add(new Rect(topLeft, bottomRight));
            }
            return list;
        }

        // A system move is reasserted while the saved position's corner is
        // still on a screen and the window has moved away from it.
        public static Point? Reassert(Point saved, Point current, System.Collections.Generic.IEnumerable<Rect> screens)
        {
            if (!Reachable(saved, screens)) return null;
            // A difference under half a unit is rounding, not a move.
            if (Math.Abs(saved.X - current.X) < 0.5 && Math.Abs(saved.Y - current.Y) < 0.5) return null;
            return saved;
        }

        public static System.Collections.Generic.IList<Rect> WorkAreas(System.Windows.Media.Visual v)
        {
            System.Windows.Media.Matrix m = System.Windows.Media.Matrix.Identity;
            var source = v == null ? null : System.Windows.PresentationSource.FromVisual(v);
            if (source != null && source.CompositionTarget != null)
            {
                m = source.CompositionTarget.TransformFromDevice;
            }
            else
            {
                try
                {
                    using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                        m = new System.Windows.Media.Matrix(96.0 / g.DpiX, 0, 0, 96.0 / g.DpiY, 0, 0);
                }
                catch { }
            }
            var list = new System.Collections.Generic.List<Rect>();
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
            {
                var topLeft = m.Transform(new Point(s.WorkingArea.Left, s.WorkingArea.Top));
                var bottomRight = m.Transform(new Point(s.WorkingArea.Right, s.WorkingArea.Bottom));
                list.Add(new Rect(topLeft, bottomRight));
            }
            return list;
        }

        // The nearest work area is chosen by the window's center so the widget
        // is always fully visible and draggable again.
        public static Point Clamp(Point topLeft, Size size, System.Collections.Generic.IList<Rect> areas)
        {
            if (areas == null || areas.Count == 0 || double.IsNaN(topLeft.X) || double.IsNaN(topLeft.Y))
                return new Point(20, 20);
            var c = new Point(topLeft.X + size.Width / 2, topLeft.Y + size.Height / 2);
            Rect best = areas[0];
            double bestD = double.MaxValue;
            foreach (var a in areas)
            {
                // Distance from the window's center to the area is zero on an axis where the
                // center already lies inside the area.
                double dx = Math.Max(Math.Max(a.Left - c.X, 0), c.X - a.Right);
                double dy = Math.Max(Math.Max(a.Top - c.Y, 0), c.Y - a.Bottom);
                double d = dx * dx + dy * dy;
                if (d < bestD) { bestD = d; best = a; }
            }
            double x = Math.Max(best.Left, Math.Min(topLeft.X, best.Right - size.Width));
            double y = Math.Max(best.Top, Math.Min(topLeft.Y, best.Bottom - size.Height));
            // A window wider or taller than the area is pinned to its left or top edge rather than
            // pushed past it.
            if (size.Width >= best.Width) x = best.Left;
            if (size.Height >= best.Height) y = best.Top;
            return new Point(x, y);
        }

        // The saved pixel position is restored when it was saved at the
        // current DPI, the window has drifted from it by more than 2 px and
        // its corner still lies on a screen.
        public static Point? PixelFix(int savedX, int savedY, int savedDpi, int currentDpi,
            int nowX, int nowY, System.Collections.Generic.IEnumerable<Rect> screensPx)
        {
            // int.MinValue marks a coordinate never saved; a DPI change makes saved pixels
            // meaningless.
            if (savedX == int.MinValue || savedY == int.MinValue || savedDpi <= 0 || savedDpi != currentDpi) return null;
            if (Math.Abs(savedX - nowX) <= 2 && Math.Abs(savedY - nowY) <= 2) return null;
            var probe = new Point(savedX + 30, savedY + 30);
            if (!screensPx.Any(r => r.Contains(probe))) return null;  // their screen unplugged
            return new Point(savedX, savedY);
        }
    }
}
