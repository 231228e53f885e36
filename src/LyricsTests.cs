/*
 * Runs the lyrics checks, reporting each result through the supplied check callback. It first
 * tests the pure pieces: LRC parsing and line lookup, and UTF-16 file decoding. It then runs
 * LyricsProvider against a canned request delegate to observe URL encoding, caching, invalidation,
 * mismatch rejection and cancellation. Next it drives a MusicWindow with the nested Sessions and
 * Provider fakes, covering opt-in display, seeking, client retries, track and source changes,
 * hiding and closing. It ends by checking the Dock entry menu. Live makes one real request instead
 * and writes only PASS or FAIL before quitting.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TextAlignment = System.Windows.TextAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;

namespace ClearDesk
{
    internal static class LyricsTests
    {
        static MusicSnapshot Song(string title, double position = 0)
        {
            return new MusicSnapshot
            {
                Key = "test",
                Source = "qq",
                Title = title,
                Artist = "ClearDesk 演示",
                Duration = TimeSpan.FromSeconds(60),
                Position = TimeSpan.FromSeconds(position),
                Playing = true
            };
        }
        internal static async Task Run(DockWindow dock, Action<bool, string> check)
        {
            await ClientLyricsTests.Run(check);
            // Worked trace: the 500 ms offset is subtracted, so [00:01.25] becomes 0.75 s. Both
            // 00:03 entries must merge into one "Middle / Translation" line, and [00:99] has
            // invalid seconds. The check expects exactly four lines in total.
            var parsed = LyricsDocument.Parse("[offset:500]\n[00:01.25][00:05.250]First\n[00:03]Middle\n[00:03]Translation\n[00:06]\n[00:99]Invalid");
            check(parsed.Lines.Count == 4 && parsed.Lines[0].Seconds == 0.75 && parsed.Lines[1].Text == "Middle / Translation",
                "LRC parser handles timestamps offset duplicate timestamps and invalid seconds");
            // At returns -1 before the first timestamp and a line index otherwise. At 2 s the
            // expected index is 0 (the 0.75 s line), and at 5 s it is 2. Asking for 0 s after 5 s
            // covers lookup moving backwards.
            check(parsed.At(TimeSpan.Zero) == -1 && parsed.At(TimeSpan.FromSeconds(5)) == 2 && parsed.At(TimeSpan.FromSeconds(2)) == 0,
                "lyric lookup tracks both forward playback and backward seeks");
            // Text with no timestamps must produce no synchronized lines rather than lines at
            // guessed times.
            check(LyricsDocument.Parse("plain\ntext").Lines.Count == 0,
                "plain lyrics remain unsynchronized rather than inventing timestamps");
            var localPath = Path.Combine(Program.Data, "lyrics-test.lrc");
            // WriteAllText with Encoding.Unicode writes UTF-16 with a byte-order mark, so FromFile
            // has to detect that encoding to recover the Chinese text.
            File.WriteAllText(localPath, "[00:00]本地歌词测试", Encoding.Unicode);
            check(LyricsDocument.FromFile(localPath).Lines[0].Text == "本地歌词测试",
                "UTF-16 local lyric files decode correctly");

            // Exercise the real provider URL/cache path with a canned response.
            var requests = 0;
            string requestedUrl = null;
            // The delegate receives the address and a token. Addresses not containing lrclib.net
            // get null and are not counted, so requests counts only lrclib calls. The JSON's
            // trackName, artistName and duration match Song("Demo & Song"), so the reply passes
            // the metadata check.
            var provider = new LyricsProvider((address, token) =>
            {
                if (!address.Contains("lrclib.net")) return Task.FromResult<string>(null);
                requests++;
                requestedUrl = address;
                return Task.FromResult("{\"trackName\":\"Demo & Song\",\"artistName\":\"ClearDesk 演示\",\"duration\":60,\"syncedLyrics\":\"[00:00]Original test line\"}");
            });
            var song = Song("Demo & Song");
            var fetched = await provider.ReadAsync(song, CancellationToken.None);
            // This second read of the same song must be answered from the cache, which keeps
            // requests at 1.
            await provider.ReadAsync(song, CancellationToken.None);
            // The title must appear percent-encoded: the spaces become %20 and & becomes %26, so
            // "Demo & Song" is sent as Demo%20%26%20Song.
            check(requests == 1 && requestedUrl.Contains("Demo%20%26%20Song") && fetched.Lines.Count == 1,
                "lyrics requests encode metadata and reuse cached song results");
            // Invalidate drops the cached result for this song, so the next read calls the
            // delegate again and requests reaches 2.
            provider.Invalidate(song);
            await provider.ReadAsync(song, CancellationToken.None);
            check(requests == 2, "explicit lyric retry invalidates the previous match cache");
            // Decode is given a song titled "Different song" but JSON for "Other". It must return
            // no lines and a non-empty message instead of showing the wrong lyrics.
            var mismatch = LyricsProvider.Decode(Song("Different song"), "{\"trackName\":\"Other\",\"artistName\":\"ClearDesk 演示\",\"duration\":60,\"syncedLyrics\":\"[00:00]Wrong\"}");
            check(mismatch.Lines.Count == 0 && mismatch.Message.Length > 0,
                "mismatched song metadata never displays unrelated lyrics");
            using (var cancellation = new CancellationTokenSource())
            {
                // The token is cancelled before ReadAsync runs. The read must throw
                // OperationCanceledException and leave requests at 2.
                cancellation.Cancel();
                var rejected = false;
                try { await provider.ReadAsync(song, cancellation.Token); }
                catch (OperationCanceledException) { rejected = true; }
                check(rejected && requests == 2, "disabled or cancelled lyric requests do not hit the network");
            }

            // MusicLyrics and MusicSource are global settings changed below. The finally block
            // restores them and saves.
            bool savedLyrics = Program.S.MusicLyrics;
            string savedSource = Program.S.MusicSource;
            // Lyrics start switched off, so the window must not call the fake provider until
            // TestLyrics(true).
            Program.S.MusicLyrics = false;
            Program.S.MusicSource = "qq";
            var sessions = new Sessions { Value = Song("慢慢点亮", 12) };
            var lyrics = new Provider();
            var window = new MusicWindow(sessions, lyrics);
            try
            {
                window.Show();
                // The short delays let the window's asynchronous refresh and lyric loading run on
                // the dispatcher before the checks.
                await Task.Delay(80);
                var normalHeight = window.Height;
                check(lyrics.Reads == 0 && !window.TestLyricsVisible, "lyrics are opt-in and make no request when hidden");
                window.TestLyrics(true);
                await Task.Delay(80);
                check(window.TestLyricsVisible && window.TestLyric == "把今天慢慢点亮" && window.Height > normalHeight,
                    "lyric option expands below playback controls and displays the current line");
                FeatureTests.Capture(window, "music-lyrics-example");
                // Moving to 2 s while paused should select the 0 s line. Reads staying at 1 shows
                // that the same song is not fetched again.
                sessions.Value.Position = TimeSpan.FromSeconds(2);
                sessions.Value.Playing = false;
                window.TestRefresh();
                await Task.Delay(60);
                check(window.TestLyric == "微风从桌面经过" && lyrics.Reads == 1, "pause and backward seek use client position without refetching lyrics");
                // Pending makes the next ReadAsync return an unresolved task, so the retry stays
                // in flight while the old line must remain visible.
                var clientRetry = new TaskCompletionSource<LyricsDocument>();
                lyrics.Pending = clientRetry;
                window.TestLyricsRetry();
                check(window.TestLyric == "微风从桌面经过" && lyrics.Reads == 2, "late client-cache retry preserves visible lyrics while loading");
                var foundLater = LyricsDocument.Parse("[00:00]客户端测试歌词");
                // FromClient marks the result as coming from the client. After it arrives, a
                // further retry must not raise Reads above 2.
                foundLater.FromClient = true;
                clientRetry.SetResult(foundLater);
                await Task.Delay(60);
                window.TestLyricsRetry();
                check(window.TestLyric == "客户端测试歌词" && lyrics.Reads == 2, "successful client lyrics stop periodic cache retries");

                // The new song's lyric request is left pending, so the window shows its loading
                // text instead of the previous song's line.
                var pending = new TaskCompletionSource<LyricsDocument>();
                lyrics.Pending = pending;
                sessions.Value = Song("第二首", 15);
                window.TestRefresh();
                await Task.Delay(60);
                check(window.TestLyric == "正在查找歌词…", "track changes clear previous lyrics before the new request completes");
                // Hiding lyrics while the request is pending must cancel its token, which the fake
                // records in Cancelled. The result completed afterwards must not be shown.
                window.TestLyrics(false);
                pending.SetResult(LyricsDocument.Parse("[00:00]Late result"));
                await Task.Delay(60);
                check(lyrics.Cancelled && !window.TestLyricsVisible && window.TestLyric != "Late result", "hiding lyrics cancels work and rejects late responses");
                window.TestLyrics(true);
                await Task.Delay(60);
                // An empty snapshot combined with a source switch must show the idle placeholder
                // at once.
                sessions.Value = new MusicSnapshot();
                window.TestSelect("netease");
                check(window.TestLyric == "播放歌曲后显示歌词", "switching music source clears old lyrics immediately");
                sessions.Value = new MusicSnapshot();
                window.TestRefresh();
                await Task.Delay(60);
                check(window.TestLyric == "播放歌曲后显示歌词", "disconnected playback never leaves the previous lyrics on screen");
                sessions.Value = Song("第三首");
                pending = new TaskCompletionSource<LyricsDocument>();
                lyrics.Pending = pending;
                window.TestRefresh();
                await Task.Delay(60);
                // The window closes while a lyric request is still pending, and the result is
                // completed afterwards.
                window.Close();
                pending.SetResult(LyricsDocument.Parse("[00:00]After close"));
                await Task.Delay(60);
                check(window.TestLyric != "After close", "closed music component ignores pending lyric responses");
            }
            finally
            {
                // WasClosed prevents a second Close when the test body already closed the window.
                if (!window.WasClosed) window.Close();
                Program.S.MusicLyrics = savedLyrics;
                Program.S.MusicSource = savedSource;
                Program.Save();
            }

            // Preview the real Dock menu for regular and pinned entries.
            foreach (var pinned in new[] { false, true })
            {
                // PinPath is set only on the pinned pass, so both the pinned and the temporary
                // menu variants are built.
                var identity = new AppIdentity { Exe = "test.exe", Name = "Test" };
                var entry = new DockEntry { PinPath = pinned ? "test.exe" : null, Identity = identity };
                var menu = dock.TestEntryMenu(entry);
                // The close item must be the last menu entry, with a Separator directly above it.
                check(menu.Items[menu.Items.Count - 1] is MenuItem closeItem &&
                      Equals(closeItem.Header, "关闭应用") &&
                      menu.Items[menu.Items.Count - 2] is Separator,
                    "Dock close is the final separated action for " + (pinned ? "pinned" : "temporary") + " applications");
            }
        }

        /// <summary>
        /// async void cannot pass exceptions back to a caller, so every failure is caught here. The
        /// outcome is reported through the output file and the exit code, and the finally block
        /// always quits the program.
        /// </summary>
        internal static async void Live()
        {
            try
            {
                // Exercises URL construction, network JSON decode and mapping without recording
                // or asserting any returned lyric text from the public service.
                var song = new MusicSnapshot
                {
                    Title = "I Want to Live",
                    Artist = "Borislav Slavov",
                    Duration = TimeSpan.FromSeconds(233)
                };
                var document = await new LyricsProvider().ReadAsync(song, CancellationToken.None);
                // A result counts as success when it has either synchronized lines or plain text.
                var ok = document.Lines.Count > 0 || document.Plain.Length > 0;
                File.WriteAllText(Path.Combine(Program.Base, "lyrics-live-test.txt"),
                    (ok ? "PASS: " : "FAIL: ") + "public sample metadata returned lyrics through the production service; lyric text not recorded.");
                if (!ok) Environment.ExitCode = 1;
            }
            catch (Exception ex)
            {
                // Only the exception type name is written, so no response content ends up in the
                // file.
                File.WriteAllText(Path.Combine(Program.Base, "lyrics-live-test.txt"), "FAIL: " + ex.GetType().Name);
                Environment.ExitCode = 1;
            }
            finally { Program.Quit(); }
        }

        /// <summary>
        /// Fake session source whose ReadAsync returns the current Value whatever source is asked
        /// for. Commands and seeks always report success.
        /// </summary>
        sealed class Sessions : IMusicSessions
        {
            internal MusicSnapshot Value;
            public Task<MusicSnapshot> ReadAsync(string source) { return Task.FromResult(Value); }
            public Task<bool> CommandAsync(string key, MusicCommand command) { return Task.FromResult(true); }
            public Task<bool> SeekAsync(string key, TimeSpan position) { return Task.FromResult(true); }
            public void Dispose() { }
        }

        /// <summary>
        /// Fake lyrics provider that counts reads and records cancellation. Pending is used once
        /// and then cleared, and later reads get a fixed three-line document with lines at 0, 10
        /// and 20 s.
        /// </summary>
        sealed class Provider : ILyricsProvider
        {
            internal int Reads;
            internal bool Cancelled;
            internal TaskCompletionSource<LyricsDocument> Pending;
            public Task<LyricsDocument> ReadAsync(MusicSnapshot song, CancellationToken token)
            {
                Reads++;
                // If the token is already cancelled, Register runs the callback at once. With a
                // token that cannot be cancelled, it does nothing.
                token.Register(() => Cancelled = true);
                if (Pending != null)
                {
                    var task = Pending.Task;
                    Pending = null;
                    return task;
                }
                return Task.FromResult(LyricsDocument.Parse("[00:00]微风从桌面经过\n[00:10]把今天慢慢点亮\n[00:20]让喜欢的旋律留下"));
            }
            public void Invalidate(MusicSnapshot song) { }
        }
    }

}
