/*
 * Builds a plain-text diagnostic report about a running music player and writes it to the file
 * named by `output`. Run reads switches from the process command line: `src=` picks the session
 * source, and `toggle`, `watch=N`, `seek`/`at=` and `notree` turn on optional steps. It logs
 * player processes, one session snapshot, an optional toggle, timed re-reads, lyrics lookups and a
 * seek test. It ends with a dump of the player window's accessibility or UI Automation tree. Every
 * method appends to the shared `log` buffer through W, and only Run writes that buffer to disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace ClearDesk
{
    internal static class MusicDiag
    {
        /// <summary>
        /// Shared by every method here and never cleared, so each file write holds everything
        /// logged since the class was first used.
        /// </summary>
        static StringBuilder log = new StringBuilder();

        static void W(string s) { log.AppendLine(s); }

        internal static void Run(string output)
        {
            // Takes the first `src=` argument, or "netease" when there is none; for example
            // `src=qq` yields "qq", which selects the QQ branch further down.
            string src = Environment.GetCommandLineArgs()
                .Where(a => a.StartsWith("src="))
                .Select(a => a.Substring(4))
                .FirstOrDefault() ?? "netease";
            try
            {
                var procs = Process.GetProcessesByName("cloudmusic");
                // Each Process is disposed by the `using`. Reading `MainModule` can throw, so the
                // inner try logs that process's error and moves on to the next one.
                foreach (var p in procs) using (p)
                    {
                        try
                        {
                            W($"proc {p.Id} hwnd={p.MainWindowHandle} title=[{p.MainWindowTitle}] ver={p.MainModule.FileVersionInfo.FileVersion}");
                        }
                        catch (Exception ex)
                        {
                            W($"proc {p.Id} err {ex.Message}");
                        }
                    }
                var sess = new MusicSessions();
                // Async calls are blocked on with GetAwaiter().GetResult(), which rethrows the
                // task's own exception into the outer catch rather than an AggregateException.
                var snap = sess.ReadAsync(src).GetAwaiter().GetResult();
                W($"snapshot key={snap.Key} src={snap.Source} title=[{snap.Title}] artist=[{snap.Artist}] album=[{snap.Album}] pos={snap.Position} dur={snap.Duration} playing={snap.Playing} canSeek={snap.CanSeek} msg={snap.Message}");
                // toggle：试着播放/暂停
                if (Environment.GetCommandLineArgs().Contains("toggle") && snap.Key != null)
                    W("toggle ok=" + sess.CommandAsync(snap.Key, MusicCommand.Toggle).GetAwaiter().GetResult());
                // watch=N：每秒读一次循环 N 秒（切歌追踪）
                int watch = Environment.GetCommandLineArgs().Where(a => a.StartsWith("watch="))
                    .Select(a => int.Parse(a.Substring(6))).FirstOrDefault();
                var started = DateTime.Now;
                // `started` holds the start time, so the loop runs for about `watch` seconds. Each
                // pass takes at least one second plus the read time, so there may be fewer than N
                // samples.
                while (watch > 0 && (DateTime.Now - started).TotalSeconds < watch)
                {
                    var sw = Stopwatch.StartNew();
                    var snap2 = sess.ReadAsync(src).GetAwaiter().GetResult();
                    // `ms` is how long one ReadAsync took. `peak` samples the player's audio
                    // level, so a stalled position can be told apart from silence.
                    W($"{DateTime.Now:HH:mm:ss} ms={sw.ElapsedMilliseconds} pos={snap2.Position} dur={snap2.Duration} playing={snap2.Playing} title=[{snap2.Title}] peak={AudioPeak.Peak("cloudmusic"):0.000} msg={snap2.Message}");
                    // Rewrites the whole file on every pass, so a partial report survives if the
                    // process is stopped during a long watch.
                    File.WriteAllText(output, log.ToString(), System.Text.Encoding.UTF8);
                    System.Threading.Thread.Sleep(1000);
                }
                // 歌词链
                if (!string.IsNullOrWhiteSpace(snap.Title))
                {
                    W($"canSeek={snap.CanSeek}");
                    // Tries the client's local lyrics first, then the provider chain. `d` may be
                    // null, and the log then shows "null" instead of a line count.
                    var d = new ClientLyrics(null, null).Read(snap, System.Threading.CancellationToken.None);
                    W($"clientLyrics={(d == null ? "null" : $"{d.Credit} lines={d.Lines.Count}")}");
                    var d2 = new LyricsProvider(null, null).ReadAsync(snap, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    // `first` shows the line at index 3 only when there are more than three lines;
                    // otherwise it is empty.
                    W($"provider: credit={d2.Credit} msg={d2.Message} lines={d2.Lines.Count} first=[{(d2.Lines.Count > 3 ? d2.Lines[3].Text : "")}]");
                }
                // seek：同步进度调试（at= 比例 0-1，默认 0.5）
                if (Environment.GetCommandLineArgs().Contains("seek") && snap.Key != null && snap.Duration > TimeSpan.Zero)
                {
                    double at = Environment.GetCommandLineArgs().Where(a => a.StartsWith("at="))
                        .Select(a => double.Parse(a.Substring(3), System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault();
                    // Zero, negative or missing `at=` falls back to 0.5. For example, a 240 s
                    // track with `at=0.25` gives a 60 s target.
                    if (at <= 0) at = 0.5;
                    var target = TimeSpan.FromSeconds(snap.Duration.TotalSeconds * at);
                    var ok = sess.SeekAsync(snap.Key, target).GetAwaiter().GetResult();
                    // Reads the position about 1.5 s after the seek and again about 1.5 s later,
                    // to show whether the player kept the new position or jumped back.
                    System.Threading.Thread.Sleep(1500);
                    var after = sess.ReadAsync(src).GetAwaiter().GetResult();
                    W($"seek to {target} ok={ok} posAfter={after.Position} qqinfo={QQMusicSeek.LastError} peek={WindowPeek.Last}");
                    System.Threading.Thread.Sleep(1500);
                    W($"posLater={sess.ReadAsync(src).GetAwaiter().GetResult().Position}");
                }
                if (src == "qq")
                {
                    var bar = QQMusicSeek.FindBar(out var hw, out var qpid);
                    W($"qq bar={bar} hwnd={hw} pid={qpid}");
                    try { var o = new LyricsProvider(null, null).ReadQQOnline(snap, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); W($"qqOnline={(o == null ? "null" : $"{o.Credit} lines={o.Lines.Count}")}"); }
                    catch (Exception ex) { W("qqOnline err " + ex.Message); }
                    // The folder sits under the roaming ApplicationData path. If it is missing,
                    // enumeration throws to the outer catch, which also skips DumpQQ.
                    foreach (var f in Directory.EnumerateFiles(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Tencent\QQMusic\QQMusicCache\QQMusicLyricNew"), "*_qm.qrc"))
                    {
                        bool match = ClientLyrics.QQMatches(snap, f);
                        // Logs a file only when QQMatches accepts it or its name contains the
                        // first space-separated word of the title.
                        if (!match && !f.Contains(snap.Title.Split(' ')[0])) continue;
                        W($"qqfile [{Path.GetFileName(f)}] match={match}");
                        // Runs the read, decode and parse chain with a size limit of 1 << 20
                        // (1,048,576). A failure is logged with its exception type, and the loop
                        // goes on to the next file.
                        try { var dd = ClientLyrics.ParseQrc(ClientLyrics.QrcDecode(ClientLyrics.ReadBounded(f, 1 << 20), default(System.Threading.CancellationToken))); W($"  decoded lines={dd.Lines.Count}"); }
                        catch (Exception ex) { W($"  decode err {ex.GetType().Name}: {ex.Message}"); }
                    }
                    if (!Environment.GetCommandLineArgs().Contains("notree")) DumpQQ();
                }
                else if (!Environment.GetCommandLineArgs().Contains("notree")) DumpTree();
            }
            catch (Exception ex) { W("EXCEPTION " + ex); }
            // Written outside the try, so the log is saved even after an exception. `new
            // UTF8Encoding(true)` puts a byte-order mark at the start of the file.
            File.WriteAllText(output, log.ToString(), new UTF8Encoding(true));
        }

        static void DumpQQ()
        {
            // Only the first QQMusic process with a main window is dumped; both the success and
            // error paths `break`.
            foreach (var p in Process.GetProcessesByName("QQMusic"))
                using (p)
                {
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    W($"qq hwnd={p.MainWindowHandle} title=[{p.MainWindowTitle}]");
                    using (var ui = new MusicAccessibility())
                    {
                        // Resets the shared node counter so Dump's 4000-node cap applies to this
                        // window alone.
                        count = 0;
                        Dump(ui, ui.Window(p.MainWindowHandle), 0);
                    }
                    try
                    {
                        var all = AutomationElement.FromHandle(p.MainWindowHandle)
                            .FindAll(TreeScope.Descendants, Condition.TrueCondition);
                        W("== uia count=" + all.Count);
                        int n = 0;
                        foreach (AutomationElement a in all)
                        {
                            // Logs at most 600 UIA descendants, though `uia count` reports the
                            // full total.
                            if (++n > 600) break;
                            var info = a.Current;
                            var r = info.BoundingRectangle;
                            object rv;
                            // For elements with a RangeValue pattern, such as a progress slider,
                            // appends current value / maximum.
                            var ranged = a.TryGetCurrentPattern(RangeValuePattern.Pattern, out rv)
                                ? " RANGE=" + ((RangeValuePattern)rv).Current.Value + "/" + ((RangeValuePattern)rv).Current.Maximum : "";
                            W($"uia type={info.ControlType.ProgrammaticName} name=[{info.Name}] id=[{info.AutomationId}] cls=[{info.ClassName}] rect={r}" + ranged);
                        }
                        break;
                    }
                    catch (Exception ex) { W("uia err " + ex.Message); break; }
                }
        }

        // 只 dump 从网易云播放项往上几层的子树（整个窗口太大）
        static void DumpTree()
        {
            foreach (var p in Process.GetProcessesByName("cloudmusic"))
                using (p)
                {
                    // Processes without a main window are skipped; after the first one with a
                    // window, the loop breaks.
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    using (var ui = new MusicAccessibility())
                    {
                        var win = ui.Window(p.MainWindowHandle);
                        var play = ui.FindPlayback(win);
                        W("play=" + (play == null ? "null" : MusicAccessibility.Name(play)));
                        if (play == null)
                        {
                            // leaf 探针：拿 Chromium 子窗口句柄，显式请求无障碍。
                            // WM_GETOBJECT(UiaRootObjectId) 请求 UIA provider。
                            var rwhs = new System.Collections.Generic.List<IntPtr>();
                            // Collects every child window whose class name matches. Returning true
                            // keeps the enumeration going.
                            EnumChildWindows(p.MainWindowHandle, (hw, a) =>
                            {
                                var sb = new System.Text.StringBuilder(64);
                                // The buffer holds 64 characters, so a longer class name is cut
                                // short and will not match.
                                GetClassName(hw, sb, 64);
                                if (sb.ToString() == "Chrome_RenderWidgetHostHWND") rwhs.Add(hw);
                                return true;
                            }, IntPtr.Zero);
                            // For each collected handle, gives "direct children/sum of their
                            // children", comma-joined, e.g. "1/7,0/0". Calling it before and after
                            // each nudge shows whether an accessibility tree has appeared.
                            Func<string> peek = () => string.Join(",", rwhs.Select(k =>
                            {
                                using (var u2 = new MusicAccessibility())
                                {
                                    var w = u2.Window(k); var ch = u2.Children(w);
                                    return ch.Length + "/" + ch.Sum(x => u2.Children(x).Length);
                                }
                            }));
                            W("probe0 " + peek());
                            const uint WM_GETOBJECT = 0x3D;
                            const int UiaRootObjectId = -25;
                            foreach (var k in rwhs)
                                SendMessageTimeout(k, WM_GETOBJECT, IntPtr.Zero, (IntPtr)UiaRootObjectId, 0x2, 1000, out _);
                            System.Threading.Thread.Sleep(1500);
                            W("after WM_GETOBJECT(UiaRoot) " + peek());
                            // A UIA FindAll on each handle is the second nudge; its error is
                            // logged per handle.
                            foreach (var k in rwhs)
                                try { var al = AutomationElement.FromHandle(k).FindAll(TreeScope.Children, Condition.TrueCondition); W("uia children=" + al.Count); }
                                catch (Exception ex) { W("uia err " + ex.Message); }
                            System.Threading.Thread.Sleep(2000);
                            W("after UIA " + peek());
                            System.Threading.Thread.Sleep(3000);
                            W("after wait " + peek());
                            // After the nudges and waits, a fresh search shows whether the
                            // playback item can now be found.
                            using (var u3 = new MusicAccessibility())
                            {
                                var w = u3.Window(p.MainWindowHandle);
                                var pl = u3.FindPlayback(w);
                                W("play(retry)=" + (pl == null ? "null" : MusicAccessibility.Name(pl)));
                            }
                            W("== full tree");
                            break;
                        }
                        var e = ui.Parent(play); // 进度区行
                        // Climbs at most four more levels. `?? e` stops at the top instead of
                        // going null, so with ancestors row, A, B, C, D, `e` ends at D.
                        for (int i = 0; i < 4 && e != null; i++) e = ui.Parent(e) ?? e;
                        Dump(ui, e, 0);
                        break;
                    }
                }
        }

        /// <summary>
        /// Node counter shared across Dump's recursion; only DumpQQ resets it.
        /// </summary>
        static int count;
        [DllImport("user32.dll")]
        static extern bool EnumChildWindows(IntPtr parent, CB cb, IntPtr p);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr w, StringBuilder s, int n);
        [DllImport("user32.dll")]
        static extern IntPtr SendMessageTimeout(IntPtr w, uint m, IntPtr wp, IntPtr lp,
            uint f, uint t, out IntPtr r);
        /// <summary>
        /// Matches the callback EnumChildWindows expects; the lambda passed in lives for the length
        /// of that call.
        /// </summary>
        delegate bool CB(IntPtr w, IntPtr p);

        static void Dump(MusicAccessibility ui, MusicAccessibility.Element e, int depth)
        {
            // Stops below depth 25 or once more than 4000 nodes have been visited in total,
            // because `count` is not reset per subtree.
            if (e == null || depth > 25 || ++count > 4000) return;
            int x, y, w, h;
            ui.Location(e, out x, out y, out w, out h);
            string value = "";
            // `value` and `role` are read in their own try blocks, so an element that rejects
            // either is still logged, with an empty value or a blank role.
            try { value = e.Accessible.get_accValue(e.Id) ?? ""; } catch { }
            object role = null;
            try { role = e.Accessible.get_accRole(e.Id); } catch { }
            // Indents two spaces per depth level, so the text shows the tree's nesting.
            W(new string(' ', depth * 2) + $"role={role} name=[{MusicAccessibility.Name(e)}] value=[{value}] rect={x},{y},{w}x{h}");
            foreach (var c in ui.Children(e)) Dump(ui, c, depth + 1);
        }
    }
}
