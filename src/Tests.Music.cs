/*
 * Checks music playback support in two stages. Rules calls pure helpers directly: NetEase title,
 * time and timeline parsing, the PlaybackEstimator over a scripted series of samples, queue
 * duration lookup, and the MusicSources helpers. Run then drives a MusicWindow backed by
 * FakeSessions. It checks display, command routing, commands issued during an in-flight read,
 * visible rejection, stale results after a source switch, disconnection, and disposal on close.
 * MusicSource is restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media.Control;
using Windows.Storage.Streams;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using TabControl = System.Windows.Controls.TabControl;
using TextAlignment = System.Windows.TextAlignment;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using WinSize = Windows.Foundation.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Orientation = System.Windows.Controls.Orientation;
namespace ClearDesk
{
    internal static class MusicTests
    {
        public static void Rules(Action<bool, string> check)
        {
            // NetEase publishes unrelated idle window titles that must never replace playback.
            string title, artist;
            // The split is at the last " - ", so "A - B - Artist" gives the title "A - B" and the
            // artist "Artist". The bare client name must be rejected.
            check(NetEaseMusic.ParseTitle("A - B - Artist", out title, out artist) && title == "A - B" && artist == "Artist" &&
                  !NetEaseMusic.ParseTitle("网易云音乐", out title, out artist),
                "NetEase compatibility ignores idle windows and preserves song title separators");
            TimeSpan duration;
            // "04:15" parses as 255 s. A value with no colon, such as "200", must be rejected.
            check(NetEaseMusic.ParseTime("04:15", out duration) && duration.TotalSeconds == 255 &&
                  !NetEaseMusic.ParseTime("200", out duration),
                "NetEase timeline does not interpret comment counts as playback time");

            var timeline = new MusicSnapshot();
            // From the list {"999+", "01:02", "04:15"}, the count "999+" is skipped, giving
            // position 62 s and duration 255 s. The combined form "01:10 / 03:20" must give a
            // duration of 200 s.
            check(NetEaseMusic.ReadTimeline(new[] { "999+", "01:02", "04:15" }, timeline) &&
                  timeline.Position.TotalSeconds == 62 && timeline.Duration.TotalSeconds == 255 &&
                  NetEaseMusic.ReadTimeline(new[] { "01:10 / 03:20" }, timeline) &&
                  timeline.Duration.TotalSeconds == 200,
                "NetEase playback and lyrics views parse their distinct timeline formats");

            var clock = new PlaybackEstimator();
            var started = new DateTime(2026, 1, 1);
            float level = 0.4f;
            // Each sample builds a fresh snapshot frozen at a live position of 10 s. It passes
            // true as the second argument, the current level through a callback, a clock of
            // started plus the given seconds, and a lookup that always returns 200 s.
            Func<double, MusicSnapshot> sample = seconds =>
            {
                var snap = new MusicSnapshot
                {
                    Title = "Song", Artist = "Artist",
                    Position = TimeSpan.FromSeconds(10), Duration = TimeSpan.FromSeconds(180), Playing = true
                };
                clock.Apply(snap, true, () => level, started.AddSeconds(seconds),
                    (t, ar) => TimeSpan.FromSeconds(200));
                return snap;
            };
            // The 0 s sample sets the baseline. Sixty further one-second samples should move the
            // estimate from 10 s to 70 s.
            sample(0);
            MusicSnapshot snapshot = null;
            for (var elapsed = 1; elapsed <= 60; elapsed++) snapshot = sample(elapsed);
            check(clock.Estimating && Math.Abs(snapshot.Position.TotalSeconds - 70) < 0.01 && snapshot.Playing,
                "minimized NetEase keeps advancing from the last live position while audio plays");
            // With level 0, the samples at 61 and 64 s must report paused and stay at 70 s, and
            // the sample at 70 s must still read 70.
            level = 0;
            sample(61);
            var pausedSnapshot = sample(64);
            check(!pausedSnapshot.Playing && Math.Abs(pausedSnapshot.Position.TotalSeconds - 70) < 0.01 &&
                  Math.Abs(sample(70).Position.TotalSeconds - 70) < 0.01,
                "silent audio session pauses the estimate without drifting");
            level = 0.3f;
            // With audio back on, the 75 s sample expects 75: five more seconds added since the 70
            // s sample.
            check(Math.Abs(sample(75).Position.TotalSeconds - 75) < 0.01, "resumed audio continues the estimate");
            var nextSong = new MusicSnapshot
            {
                Title = "Next", Artist = "Artist",
                Position = TimeSpan.FromSeconds(10), Duration = TimeSpan.FromSeconds(180), Playing = true
            };
            // A new title restarts the estimate at zero and takes the duration from the lookup
            // (200 s) rather than the snapshot's 180 s.
            clock.Apply(nextSong, true, () => level, started.AddSeconds(76), (t, ar) => TimeSpan.FromSeconds(200));
            check(nextSong.Position == TimeSpan.Zero && nextSong.Duration.TotalSeconds == 200,
                "song change from the window title restarts the estimate with the queue duration");
            var realNext = new MusicSnapshot
            {
                Title = "Next", Artist = "Artist",
                Position = TimeSpan.FromSeconds(3), Duration = TimeSpan.FromSeconds(200), Playing = true
            };
            // Passing false with a null lookup must end estimation and keep the live 3 s position
            // as it is.
            clock.Apply(realNext, false, () => level, started.AddSeconds(79), null);
            check(!clock.Estimating && realNext.Position.TotalSeconds == 3,
                "a live reading after restore replaces the estimate");
            // The queue JSON stores the duration in milliseconds, so 188117 must come back
            // unchanged when the name and artist match.
            check(PlaybackEstimator.QueueDuration(
                      "{\"track\":{\"duration\":188117,\"mvid\":\"\",\"name\":\"Demo\",\"artists\":[{\"id\":\"1\",\"name\":\"Singer\"}]}}",
                      "Demo", "Singer").TotalMilliseconds == 188117,
                "NetEase play queue supplies track durations");

            check(MusicSources.Identify("QQMusic.exe") == "qq" && MusicSources.Identify("cloudmusic.exe") == "netease" &&
                  MusicSources.Identify("KuGou.exe") == "kugou", "music identifies all three requested clients");
            // A negative rank is expected when the explicit source "qq" is compared with a
            // "netease" candidate, and for a null candidate under "auto".
            check(MusicSources.Rank("qq", "netease", true, true) < 0 && MusicSources.Rank("auto", null, true, true) < 0,
                "explicit music source never redirects to another client or browser");
            // Under "auto", the flags (true, false) must outrank (false, true).
            check(MusicSources.Rank("auto", "qq", true, false) > MusicSources.Rank("auto", "netease", false, true),
                "automatic music selection prefers playing clients");
            // 100 s is clamped to the 60 s duration, and -5 s is clamped to zero.
            check(MusicSources.ClampPosition(TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(60)).TotalSeconds == 60 &&
                  MusicSources.ClampPosition(TimeSpan.FromSeconds(-5), TimeSpan.Zero) == TimeSpan.Zero,
                "music timeline clamps stale or invalid positions");
            // An unknown source normalizes to "auto", and 3661 s is formatted with hours as
            // "1:01:01".
            check(MusicSources.Normalize("unknown") == "auto" && MusicSources.Time(TimeSpan.FromSeconds(3661)) == "1:01:01",
                "music settings and long-track timestamps normalize safely");
        }
        public static async Task Run(Action<bool, string> check)
        {
            Rules(check);
            // Fake the native backend so UI lifecycle, source switching and command routing are
            // deterministic and safe without touching the user's real media session.
            var saved = Program.S.MusicSource;
            Program.S.MusicSource = "qq";
            var backend = new FakeSessions();
            // A 1x1 BGRA cover image. Freezing it makes it read-only and usable from other
            // threads.
            var cover = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 255, 100, 0, 255 }, 4);
            cover.Freeze();
            backend.Value = new MusicSnapshot
            {
                Key = "qq-session-1", Source = "qq", Title = "Test song",
                Artist = "Test artist", Cover = cover, Playing = true,
                CanToggle = true, CanNext = true, CanPrevious = true
            };
            var window = new MusicWindow(backend);
            try
            {
                window.Show();
                await Task.Delay(100);
                check(window.TestTitle == "Test song" && window.TestHasCover && window.TestCanNext,
                    "music view displays current song, cover and client controls");
                // Each command is recorded as "key:command", so the joined list proves both the
                // order and the session key.
                await window.TestCommand(MusicCommand.Next);
                await window.TestCommand(MusicCommand.Previous);
                await window.TestCommand(MusicCommand.Toggle);
                check(string.Join(",", backend.Commands) == "qq-session-1:Next,qq-session-1:Previous,qq-session-1:Toggle",
                    "all music controls route to the displayed session key");

                // This read stays unresolved while a Next command is issued. The count must stay
                // at 3 until the read completes, then reach 4 with the original key.
                backend.Pending = new TaskCompletionSource<MusicSnapshot>();
                var waitingRead = backend.Pending;
                window.TestRefresh();
                var queuedCommand = window.TestCommand(MusicCommand.Next);
                await Task.Delay(60);
                check(backend.Commands.Count == 3, "music command waits for in-flight metadata instead of racing it");
                waitingRead.SetResult(backend.Value);
                await queuedCommand;
                check(backend.Commands.Count == 4 && backend.Commands[3] == "qq-session-1:Next",
                    "music click during refresh is delivered once to its original session");
                // With Accept false, CommandAsync returns false, and the status text must show the
                // rejection.
                backend.Accept = false;
                await window.TestCommand(MusicCommand.Next);
                check(window.TestStatus.Contains("未接受"), "music command rejection is visible instead of claiming success");

                // A read starts for "qq", then the source switches to "netease" before the old
                // read completes. Its late result must be discarded, and the cover and controls
                // cleared.
                backend.Pending = new TaskCompletionSource<MusicSnapshot>();
                var stale = backend.Pending;
                window.TestRefresh();
                window.TestSelect("netease");
                stale.SetResult(new MusicSnapshot { Key = "old", Title = "Stale QQ song" });
                await Task.Delay(100);
                check(window.TestTitle != "Stale QQ song" && !window.TestCanNext && !window.TestHasCover,
                    "source changes reject late metadata and clear old artwork and controls");
                // A snapshot carrying only a message stands for a disconnected session and must
                // show the "暂无播放" placeholder.
                backend.Value = new MusicSnapshot { Message = "Disconnected" };
                window.TestRefresh();
                await Task.Delay(100);
                check(window.TestTitle == "暂无播放" && !window.TestCanNext, "disconnected music sessions clear playback state");

                backend.Pending = new TaskCompletionSource<MusicSnapshot>();
                var pending = backend.Pending;
                // The window is closed during a pending read. Close must dispose the backend, and
                // the later result must not change the title.
                window.TestRefresh();
                window.Close();
                pending.SetResult(new MusicSnapshot { Title = "Late result" });
                await Task.Delay(100);
                check(backend.Disposed && window.TestTitle != "Late result", "closing music view disposes backend and ignores in-flight results");
            }
            finally { if (!window.WasClosed) window.Close(); Program.S.MusicSource = saved; }
        }

        /// <summary>
        /// Scriptable session backend. Pending is returned once and then cleared, commands and
        /// seeks are recorded, Accept sets what both return, and Dispose sets Disposed.
        /// </summary>
        sealed class FakeSessions : IMusicSessions
        {
            internal MusicSnapshot Value = new MusicSnapshot();
            internal TaskCompletionSource<MusicSnapshot> Pending;
            internal bool Accept = true, Disposed;
            internal readonly List<string> Commands = new List<string>();
            internal readonly List<TimeSpan> Seeks = new List<TimeSpan>();
            public Task<MusicSnapshot> ReadAsync(string source)
            {
                var pending = Pending; Pending = null;
                return pending == null ? Task.FromResult(Value) : pending.Task;
            }
            public Task<bool> CommandAsync(string key, MusicCommand command)
            {
                Commands.Add(key + ":" + command); return Task.FromResult(Accept);
            }
            public Task<bool> SeekAsync(string key, TimeSpan position)
            {
                Seeks.Add(position); return Task.FromResult(Accept);
            }
            public void Dispose() { Disposed = true; }
        }
    }
}
