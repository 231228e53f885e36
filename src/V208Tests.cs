using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;

namespace ClearDesk
{
    /// <summary>Desk 2.0.8: an audio peak that keeps working next to other Core Audio users,
    /// smooth minimised playback, lyrics that scale with the widget, and locked widgets that
    /// stay on the desktop surface.</summary>
    internal static partial class V208Tests
    {
        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int n);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr h, int i);

        /// <summary>
        /// GW_HWNDNEXT walks down the z-order, from the given window to the windows below it.
        /// </summary>
        const uint GW_HWNDNEXT = 2;
        const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended-style bit for topmost windows; these are skipped when counting because they sit
        /// in a separate band.
        /// </summary>
        const int WS_EX_TOPMOST = 0x8;

        /// <summary>
        /// Any exception that escapes here ends the whole run early, so only the steps before it
        /// are checked.
        /// </summary>
        public static async Task Run(Action<bool, string> check)
        {
            // 2.0.8: Core Audio isolated — the audio peak must keep working when another
            // Core Audio enumerator already exists in the process
            try { GC.KeepAlive(new OtherEnumeratorClass()); } catch { }
            // Any process name that does not exist will do; only LastError matters, so no real
            // session needs to be found.
            AudioPeak.Peak("cleardesk-no-such-process");
            check(AudioPeak.LastError == null,
                "2.0.8: audio peak works next to other Core Audio users (was InvalidCast: "
                + AudioPeak.LastError + ")");
            // The order here matters: the quick-controls enumerator is created first and the peak
            // is read afterwards.
            CoreAudio.Enumerator();    // quick controls created theirs first (normal click order)
            AudioPeak.Peak("cleardesk-no-such-process");
            check(AudioPeak.LastError == null, "audio peak still works after quick controls created its enumerator");

            // 2.0.8: minimised playback — the OS position stops advancing while the live
            // audio keeps playing, so the estimator keeps the clock on the track's own
            // rhythm; the moment the audio stops it snaps back to the reported position,
            // and nothing restarts without real music
            var est = new PlaybackEstimator();
            // A fixed clock is passed into Apply, so the results do not depend on real time
            // passing.
            var t0 = new DateTime(2026, 1, 1);
            var snap = new MusicSnapshot { Title = "A", Artist = "B",
                Position = TimeSpan.FromSeconds(30), Duration = TimeSpan.FromSeconds(200), Playing = false };
            // Silent audio (0f) along with Playing=false has to leave the position stuck at 30 s
            // across four samples 0.75 s apart.
            est.Apply(snap, true, () => 0f, t0, null);
            for (int k = 1; k <= 4; k++)
            {
                snap = new MusicSnapshot { Title = "A", Artist = "B",
                    Position = TimeSpan.FromSeconds(30), Duration = TimeSpan.FromSeconds(200), Playing = false };
                est.Apply(snap, true, () => 0f, t0.AddSeconds(k * 0.75), null);
            }
            check(!snap.Playing && snap.Position == TimeSpan.FromSeconds(30),
                "paused NetEase stays paused while minimized");

            est = new PlaybackEstimator();
            snap = new MusicSnapshot { Title = "A", Artist = "B",
                Position = TimeSpan.FromSeconds(30), Duration = TimeSpan.FromSeconds(200), Playing = true };
            // With live audio at 0.3 and a frozen OS position of 30 s, eight one-second ticks
            // should give roughly 38 s; the window of 36 to 39 leaves room for smoothing.
            est.Apply(snap, true, () => 0.3f, t0, null);
            for (int k = 1; k <= 8; k++)
            {
                snap = new MusicSnapshot { Title = "A", Artist = "B",
                    Position = TimeSpan.FromSeconds(30), Duration = TimeSpan.FromSeconds(200), Playing = true };
                est.Apply(snap, true, () => 0.3f, t0.AddSeconds(k), null);
            }
            check(snap.Playing && snap.Position.TotalSeconds > 36 && snap.Position.TotalSeconds < 39,
                "minimized NetEase keeps advancing from its audio (" + snap.Position + ")");

            // 2.0.8: lyrics that complement the window — the font grows (within limits)
            // with the space, and music no longer collapses to a single weak line
            check(MusicWindow.LyricScale(0, 0) == 1.0, "lyrics keep 100% font at the default size");
            check(MusicWindow.LyricScale(150, 0) > 1.3 && MusicWindow.LyricScale(150, 0) <= 1.5,
                "taller widget enlarges lyric font (capped by width)");
            check(MusicWindow.LyricScale(150, 200) > MusicWindow.LyricScale(150, 0),
                "wider widget allows a larger lyric font");
            // Exact equality works here because the value is a clamped constant and not the result
            // of arithmetic.
            check(MusicWindow.LyricScale(5000, 5000) == 2.4, "lyric font has a sensible maximum");

            var music = Program.OpenWindows.OfType<MusicWindow>().FirstOrDefault(x => !x.WasClosed);
            if (music != null && Program.S.MusicLyrics)
            {
                music.SetCustomSize(music.DefaultWidth, music.DefaultHeight + 150); music.UpdateLayout();
                check(music.LyricFontScale > 1.3,
                    "stretched music widget uses larger lyric text (" + music.LyricFontScale.ToString("0.00") + ")");
                music.ResetSize(false);
                check(music.LyricFontScale == 1.0, "lyric text returns to normal after 恢复默认大小");
            }

            // 2.0.8: unlocked widgets can be lifted above other apps (Windows 10); locked ones
            // stay on the desktop surface — verified against the real desktop window list
            GlassWindow wgt = Program.OpenWindows.OfType<WeatherWindow>().FirstOrDefault(x => !x.WasClosed)
                              ?? Program.NewWidget("weather", PlaceMode.Default, false);
            // Waits for a possibly new widget to get a window handle before the z-order walk.
            await Task.Delay(400);
            if (wgt == null) { check(false, "weather widget available"); return; }
            bool was = wgt.TestState.Locked;
            wgt.SetLocked(true);
            check(wgt.PinnedToBottom, "locked widget is pinned to the bottom layer");
            var handle = new WindowInteropHelper(wgt).Handle;
            wgt.Activate();
            // Gives time for any z-order change from Activate to settle before walking the window
            // list.
            await Task.Delay(300);
            int own = System.Diagnostics.Process.GetCurrentProcess().Id;
            int above = 0;
            // Counts visible windows from other processes that are below the widget, leaving out
            // the desktop surface and topmost windows; a pinned widget should have none.
            for (IntPtr h = GetWindow(handle, GW_HWNDNEXT); h != IntPtr.Zero; h = GetWindow(h, GW_HWNDNEXT))
            {
                if (!IsWindowVisible(h)) continue;
                GetWindowThreadProcessId(h, out int pid);
                if (pid == own) continue;
                var cls = new System.Text.StringBuilder(64);
                GetClassName(h, cls, 64);
                // Progman and WorkerW are the desktop background windows, so sitting above them is
                // expected.
                if (cls.ToString() is "Progman" or "WorkerW") continue;          // desktop surface
                if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOPMOST) != 0) continue;
                above++;
            }
            check(above == 0, "activating a locked widget does not raise it above other apps (" + above + " app windows below it)");
            wgt.SetLocked(false);
            check(!wgt.PinnedToBottom, "unlocked widget may come forward");
            if (was) wgt.SetLocked(true);

            // Dock and launchpad are transient: never surface-pinned
            check(!Program.OpenWindows.OfType<DockWindow>().Any(d => d.PinnedToBottom)
                  && !Program.OpenWindows.OfType<LaunchpadWindow>().Any(d => d.PinnedToBottom),
                  "Dock / 启动台 are never pinned");
        }
    }
}
