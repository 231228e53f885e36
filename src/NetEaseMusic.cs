/*
 * Reads the player's now-playing state through accessibility elements and drives its transport
 * buttons and seek bar. Find matches a player process window whose caption parses as "title -
 * artist", then locates the play button, a nearby seek bar and the play button's sibling controls;
 * without a play button it yields a title-only target. Every public read or command runs through
 * Run, which lets only one background operation run at a time and returns a fallback value on
 * timeout, error or disposal. ReadAsync records the matched key in activeKey, and CommandAsync and
 * SeekAsync reject any other key, so a command must follow a read of the same window.
 * RestartWithAccessibility stands apart: it kills the player and relaunches it with the
 * accessibility switch.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace ClearDesk
{
    /// <summary>CloudMusic's main window exposes title, transport and a timeline in UIA terms.
    /// Seeking posts a click on freshly located seek-bar bounds without moving the user's cursor.</summary>
    internal sealed class NetEaseMusic : IDisposable
    {
        /// <summary>
        /// Passed as the only command-line argument when RestartWithAccessibility relaunches the
        /// player.
        /// </summary>
        internal const string AccessibilitySwitch = "--force-renderer-accessibility";
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc proc, IntPtr data);
        [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr window, out int pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr window, StringBuilder text, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder text, int max);
        [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr window, ref POINT point);
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT point);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, uint message, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] static extern bool IsChild(IntPtr parent, IntPtr child);
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        private delegate bool EnumProc(IntPtr window, IntPtr data);

        /// <summary>
        /// Splits at the last " - ", so "A - B - C" gives title "A - B" and artist "C". It returns
        /// false for null text, a separator at index 0, nothing after the separator, or either side
        /// blank after trimming.
        /// </summary>
        public static bool ParseTitle(string text, out string title, out string artist)
        {
            title = artist = "";
            int split = (text ?? "").LastIndexOf(" - ", StringComparison.Ordinal);
            if (split < 1 || split + 3 >= text.Length) return false;
            title = text.Substring(0, split).Trim(); artist = text.Substring(split + 3).Trim();
            return title.Length > 0 && artist.Length > 0;
        }
        /// <summary>
        /// Accepts minutes:seconds or hours:minutes:seconds, such as "3:07" or "1:02:03", parsed
        /// with the invariant culture.
        /// </summary>
        public static bool ParseTime(string text, out TimeSpan value)
        {
            return TimeSpan.TryParseExact(text, new[] { "m\\:ss", "mm\\:ss", "h\\:mm\\:ss", "hh\\:mm\\:ss" }, CultureInfo.InvariantCulture, out value);
        }
        /// <summary>
        /// The first label shaped "elapsed / total" wins. For example, "1:05 / 4:10" sets Duration
        /// to 4:10 and Position to 1:05, clamped to the duration.
        /// </summary>
        internal static bool ReadTimeline(string[] labels, MusicSnapshot view)
        {
            foreach (string label in labels)
            {
                string[] pair = label.Split('/');
                TimeSpan elapsed, total;
                if (pair.Length != 2 || !ParseTime(pair[0].Trim(), out elapsed) || !ParseTime(pair[1].Trim(), out total)) continue;
                view.Duration = total; view.Position = MusicSources.ClampPosition(elapsed, total);
                return true;
            }
            // Otherwise exactly two separate time labels hold elapsed and total.
            TimeSpan[] times = labels.Select(t => { TimeSpan v; return ParseTime(t, out v) ? (TimeSpan?)v : null; })
                .Where(t => t != null).Select(t => t.Value).ToArray();
            // A single time or three or more times are ambiguous, so they are rejected; label
            // order decides which time is elapsed and which is total.
            if (times.Length != 2) return false;
            view.Duration = times[1]; view.Position = MusicSources.ClampPosition(times[0], view.Duration);
            return true;
        }
        /// <summary>
        /// One match from Find. Key combines process id, process start time and window handle, so a
        /// restarted process or a different window never reuses a key. Title-only targets have no
        /// Play or Seek element and an empty Controls array.
        /// </summary>
        private sealed class Target
        {
            public MusicAccessibility.Element Root, Play, Seek;
            public IntPtr Window;
            public MusicAccessibility.Element[] Controls;
            public string Key, Title, Artist;
            public bool TitleOnly;
        }
        /// <summary>
        /// Guards the check-and-set of pending, so two callers cannot both start work.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Shared by every ReadAsync call, so the position estimate carries over between reads.
        /// </summary>
        private readonly PlaybackEstimator clock = new PlaybackEstimator();
        private Task pending;
        private volatile bool disposed;
        /// <summary>
        /// Written by ReadAsync on the worker thread and compared by the command methods.
        /// </summary>
        private string activeKey;

        /// <summary>
        /// A call that arrives while earlier work is still running is dropped and returns
        /// unavailable, not queued.
        /// </summary>
        private async Task<T> Run<T>(Func<T> operation, T unavailable, int timeout = 1500)
        {
            Task<T> work;
            lock (gate)
            {
                if (disposed || (pending != null && !pending.IsCompleted)) return unavailable;
                work = Task.Run(delegate
                {
                    // Disposal is checked again on the pool thread because Dispose may run between
                    // scheduling and start. Any exception becomes unavailable.
                    try { return disposed ? unavailable : operation(); }
                    catch { return unavailable; }
                });
                pending = work;
            }
            // On timeout the caller gets unavailable, but the work keeps running and still blocks
            // later calls until it finishes.
            return await Task.WhenAny(work, Task.Delay(timeout)).ConfigureAwait(false) == work ? await work.ConfigureAwait(false) : unavailable;
        }
        // The main HWND is not always the process's main window. Enumerate all windows, match the process and a CloudMusic title, preferring Orpheus windows.
        private static IntPtr HiddenWindow(int processId, out string caption)
        {
            IntPtr found = IntPtr.Zero; string title = "";
            EnumWindows(delegate(IntPtr w, IntPtr d)
            {
                int pid;
                GetWindowThreadProcessId(w, out pid);
                if (pid != processId) return true;
                var text = new StringBuilder(512); GetWindowText(w, text, 512);
                string a, b;
                if (!ParseTitle(text.ToString(), out a, out b)) return true;
                var className = new StringBuilder(128); GetClassName(w, className, 128);
                // Once a match exists, a window whose class lacks "Orpheus" cannot replace it,
                // while an Orpheus-class window always can.
                if (className.ToString().IndexOf("Orpheus", StringComparison.OrdinalIgnoreCase) < 0 && found != IntPtr.Zero) return true;
                found = w; title = text.ToString();
                // Returning false stops enumeration once an Orpheus-class match is stored. After a
                // non-Orpheus match the search continues in case an Orpheus window follows.
                return className.ToString().IndexOf("Orpheus", StringComparison.OrdinalIgnoreCase) < 0;
            }, IntPtr.Zero);
            caption = title; return found;
        }
        /// <summary>
        /// Processes are tried in order, and the first one with a usable play button returns at
        /// once. A title-only target is kept from the first process that lacks a play button and is
        /// returned only if no full match is found.
        /// </summary>
        private Target Find(MusicAccessibility ui)
        {
            Process[] processes = Process.GetProcessesByName("cloudmusic");
            Target titleOnly = null;
            foreach (Process process in processes) using (process)
            {
                if (disposed) return null;
                try
                {
                    IntPtr window = process.MainWindowHandle; string caption = process.MainWindowTitle, title, artist;
                    // Falls back to enumerating windows when the main handle is missing or its
                    // caption does not parse.
                    if (window == IntPtr.Zero || !ParseTitle(caption, out title, out artist)) window = HiddenWindow(process.Id, out caption);
                    if (window == IntPtr.Zero || !ParseTitle(caption, out title, out artist)) continue;
                    var root = ui.Window(window);
                    var play = ui.FindPlayback(root);
                    if (play == null) // renderer accessibility may be disabled; fall back to the title only.
                    {
                        if (titleOnly == null)
                            titleOnly = new Target { Root = root, Window = window, Title = title, Artist = artist, Controls = new MusicAccessibility.Element[0], TitleOnly = true,
                                Key = "netease-ui:" + process.Id + ":" + process.StartTime.ToUniversalTime().Ticks + ":" + window.ToInt64() };
                        continue;
                    }
                    string state = MusicAccessibility.Name(play);
                    // Only these two names identify the toggle button; any other element is
                    // skipped.
                    if (state != "pause" && state != "play") continue;
                    var parent = ui.Parent(play);
                    MusicAccessibility.Element seek = null;
                    var owner = parent;
                    // Starts at the play button's parent and climbs at most four levels, searching
                    // each level three deep for the seek bar.
                    for (int level = 0; level < 4 && owner != null && seek == null; level++, owner = ui.Parent(owner)) seek = ui.FindSeekBar(owner, 3);
                    return new Target { Root = root, Play = play, Seek = seek, Window = window, Title = title, Artist = artist,
                        Controls = parent == null ? new MusicAccessibility.Element[0] : ui.Children(parent),
                        Key = "netease-ui:" + process.Id + ":" + process.StartTime.ToUniversalTime().Ticks + ":" + window.ToInt64() };
                }
                catch { }
            }
            return titleOnly;
        }
        /// <summary>
        /// Looks for a button with this accessible name among the play button's siblings and
        /// returns null if none matches.
        /// </summary>
        private static MusicAccessibility.Element Transport(Target target, string name)
        {
            return target.Controls.FirstOrDefault(e => MusicAccessibility.IsButton(e) && MusicAccessibility.Name(e) == name);
        }

        public Task<MusicSnapshot> ReadAsync()
        {
            return Run(delegate
            {
                using (var ui = new MusicAccessibility())
                {
                    var target = Find(ui);
                    // Clearing the key makes later commands fail until a read finds a target
                    // again.
                    if (target == null) { activeKey = null; return null; }
                    activeKey = target.Key;
                    if (target.TitleOnly) return new MusicSnapshot { Key = target.Key, Source = "netease", Title = target.Title, Artist = target.Artist,
                        Message = "网易云未开放播放控件：仅显示歌名和歌词。右键 →“以同步模式重启网易云”可启用进度、切歌和逐句同步。" };
                    // Playing is true when the toggle's name is "pause".
                    var view = new MusicSnapshot { Key = target.Key, Source = "netease", Title = target.Title, Artist = target.Artist,
                        Playing = MusicAccessibility.Name(target.Play) == "pause", CanToggle = ui.CanInvoke(target.Play),
                        CanPrevious = ui.CanInvoke(Transport(target, "pre")), CanNext = ui.CanInvoke(Transport(target, "next")) };
                    view.CanSeek = target.Seek != null;
                    // Walk up from the play button to the grouping that owns the timeline labels.
                    var owner = ui.Parent(target.Play);
                    // Checks at most three ancestors for labels two levels deep. If none parse,
                    // Position and Duration keep their defaults.
                    for (int i = 0; i < 3 && owner != null; i++)
                    {
                        if (ReadTimeline(ui.Labels(owner, 2).ToArray(), view)) break;
                        owner = ui.Parent(owner);
                    }
                    // The unadjusted position is kept for the trace line before the clock changes
                    // view.Position.
                    var raw = view.Position;
                    // Stays at -2 in the trace when the clock never calls the peak delegate.
                    float peak = -2f;
                    // Use the same playback clock as other timeline sources. WebView2/Blink
                    // legitimately expose a stale timeline while the slider/animation is
                    // frozen; trust that frozen value until the audio engine proves playback by producing peak.
                    bool hidden = IsIconic(target.Window) || !IsWindowVisible(target.Window);
                    clock.Apply(view, hidden, delegate { return peak = AudioPeak.Peak("cloudmusic"); }, DateTime.UtcNow, PlaybackEstimator.QueueDuration);
                    MusicTrace.Write("ne iconic=" + hidden + " raw=" + raw + " rawPlay=" + MusicAccessibility.Name(target.Play) + " peak=" + peak + " pub=" + view.Position + " play=" + view.Playing + " est=" + clock.Estimating);
                    return view;
                }
            }, null);
        }

        public Task<bool> CommandAsync(string key, MusicCommand command)
        {
            return Run(delegate
            {
                using (var ui = new MusicAccessibility())
                {
                    // Only the key from the latest read is accepted. Find runs again, so a window
                    // or process that changed since that read is rejected.
                    if (key == null || key != activeKey) return false;
                    var target = Find(ui);
                    if (target == null || target.Key != key || target.TitleOnly || disposed) return false;
                    // Any command other than Toggle or Next maps to the "pre" button.
                    var control = command == MusicCommand.Toggle ? target.Play : Transport(target, command == MusicCommand.Next ? "next" : "pre");
                    return ui.Invoke(control);
                }
            }, false);
        }
        /// <summary>
        /// Uses a 6000 ms budget instead of the default 1500 ms because it may restore the window
        /// and wait for fresh bounds.
        /// </summary>
        public Task<bool> SeekAsync(string key, TimeSpan position)
        {
            return Run(delegate
            {
                using (var ui = new MusicAccessibility())
                {
                    if (key == null || key != activeKey) return false;
                    var target = Find(ui);
                    if (target == null || target.Key != key || target.Seek == null || disposed) return false;
                    TimeSpan total = TimeSpan.Zero;
                    var values = new MusicSnapshot();
                    // Re-read the already revalidated parent rather than calling Find once per candidate level.
                    var owner = ui.Parent(target.Play);
                    for (int i = 0; i < 3 && owner != null; i++)
                    {
                        if (ReadTimeline(ui.Labels(owner, 2).ToArray(), values)) { total = values.Duration; break; }
                        owner = ui.Parent(owner);
                    }
                    // Without a positive total there is no ratio to click at.
                    if (total <= TimeSpan.Zero) return false;
                    // For example, 90 s into a 180 s track gives 0.5; targets outside the track
                    // are clamped to 0 or 1.
                    double ratio = Math.Max(0, Math.Min(1, position.TotalSeconds / total.TotalSeconds));
                    return WindowPeek.WithRestored(target.Window, delegate
                    {
                        int x = 0, y = 0, width = 0, height = 0;
                        // Polls for up to 1500 ms until the seek bar reports bounds with x greater
                        // than -10000.
                        if (!WindowPeek.Wait(delegate // restore/move saves the window rectangle; never reuse pre-restore offscreen bounds.
                        {
                            using (var u = new MusicAccessibility())
                            {
                                var fresh = Find(u);
                                return fresh != null && fresh.Seek != null && u.Location(fresh.Seek, out x, out y, out width, out height) && x > -10000;
                            }
                        }, delegate(bool ok) { return ok; }, 1500)) return false;
                        // Clicks at the ratio across the bar's width, at its vertical middle. With
                        // width 201 and ratio 0.5 the click lands at x + 100.
                        bool sent = WindowPeek.PostClick(target.Window, x + (int)Math.Round(ratio * (width - 1)), y + height / 2);
                        // Gives the player SettleMs to handle the posted click before the delegate
                        // returns to WithRestored.
                        System.Threading.Thread.Sleep(WindowPeek.SettleMs);
                        return sent;
                    });
                }
            }, false, 6000);
        }
        // CloudMusic's renderer accessibility is disabled by default;
        // restart it with the accessibility switch so playback controls are exposed.
        public static string RestartWithAccessibility()
        {
            // Any running instance supplies the path. One with a main window overrides earlier
            // picks, and later instances with a main window override again.
            string executable = null;
            foreach (Process running in Process.GetProcessesByName("cloudmusic"))
            {
                using (running)
                    try { if (executable == null || running.MainWindowHandle != IntPtr.Zero) executable = running.MainModule.FileName; }
                    catch { }
            }
            // Falls back to the protocol handler's command line and takes its first quoted string
            // as the path, such as the exe path in "\"...\\app.exe\" \"%1\"".
            if (executable == null)
                try
                {
                    using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"orpheus\shell\open\command")) // Protocol handler.
                    {
                        string command = key == null ? null : key.GetValue("") as string;
                        if (command != null)
                        {
                            int start = command.IndexOf('"'); int finish = start < 0 ? -1 : command.IndexOf('"', start + 1);
                            if (finish > start) executable = command.Substring(start + 1, finish - start - 1);
                        }
                    }
                }
                catch { }
            // Returns a message on failure and null on success.
            if (executable == null || !File.Exists(executable))
                return "未找到网易云音乐程序，请先手动打开网易云音乐。";
            // Every instance is killed, waiting up to 3 s for each to exit; failures are ignored.
            foreach (Process running in Process.GetProcessesByName("cloudmusic"))
            {
                using (running)
                    try { running.Kill(); running.WaitForExit(3000); }
                    catch { }
            }
            // Pauses briefly after the kills before launching the new instance.
            System.Threading.Thread.Sleep(800);
            Process.Start(new ProcessStartInfo(executable, AccessibilitySwitch) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable) });
            return null;
        }
        /// <summary>
        /// Only sets the flag: running work finishes, and later Run calls return their unavailable
        /// value.
        /// </summary>
        public void Dispose() { disposed = true; }
    }
}
