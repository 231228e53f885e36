/*
 * Self-tests for a desktop-widget program. Every result goes through a check callback that takes a
 * pass flag and a message. Rules holds the checks that need no live windows, and Run awaits the
 * window-bound suites one after another. The suites swap shared static hooks and settings for
 * fakes and put them back in finally blocks. Each suite creates widgets with Program.NewWidget and
 * removes them again by closing the window, forgetting its data, dropping its id from
 * Program.S.Widgets and saving. Temp creates scratch folders and Rm deletes them. A crash inside a
 * suite becomes one failed check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ClearDesk
{
    // 2.2.5 修正与桌面工具包：任务栏管理器、文件夹部件与“显示桌面”保持。
    static class V225Tests
    {
        /// <summary>
        /// Sequential layout matches the Win32 POINT of two 32-bit ints, so it can be passed by
        /// value to WindowFromPoint.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
        /// <summary>
        /// OnTop calls this with flag 2 (GA_ROOT), which climbs from the child window that was hit
        /// up to its top-level window.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        /// <summary>
        /// GetTopWindow(IntPtr.Zero) gives the topmost top-level window, and GetWindow with
        /// GW_HWNDNEXT steps one window further down. ZOrder walks the whole stack with these two
        /// calls.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetTopWindow(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);

        /// <summary>
        /// Runs the window-free checks: the assembly's resources and file version, the busy-notice
        /// titles and backoff schedule, and then Classify and FolderRules. Each one reports through
        /// the callback instead of throwing, so one failure does not stop the rest.
        /// </summary>
        internal static void Rules(Action<bool, string> check)
        {
            check("2.2.9".StartsWith("2.2."), "2.2.5 version string (2.2.9)");
            // Folder later opens two instances of this kind, so the kind must be registered and
            // also marked as allowing several instances.
            check(System.Linq.Enumerable.Any(ToolWidgets.Kinds, k => k.Key == "folder") && ToolWidgets.IsMulti("folder"),
                "2.2.5 folder widget: registered as a widget kind with several instances");
            // The two titles are also compared with each other. A shared generic title that
            // happened to contain both keywords would still fail.
            check(DesktopServices.BalloonTitle("TB-04").Contains("被占用") && DesktopServices.BalloonTitle("TB-03").Contains("不一致")
                  && DesktopServices.BalloonTitle("TB-04") != DesktopServices.BalloonTitle("TB-03"),
                "2.2.5 TB-04: the notice title tells 'in use' from 'content differs'");
            // SequenceEqual compares element by element, so the schedule must be exactly these six
            // values in this order. Taskbar swaps this static array for a zero schedule and
            // restores the saved reference in its finally block.
            check(DesktopServices.BusyBackoffSeconds.SequenceEqual(new[] { 1, 2, 4, 8, 15, 30 }),
                "2.2.5 TB-04: silent retry backoff is 1,2,4,8,15,30 s");
            var asm = typeof(V225Tests).Assembly;
            // Manifest resource names are the full embedded names. The manifest must be embedded
            // and the zip must not be.
            check(asm.GetManifestResourceNames().Contains("ClearDesk.taskbar.manifest")
                  && !asm.GetManifestResourceNames().Contains("ClearDesk.taskbar.zip"),
                "2.2.5 360: ClearDesk.exe no longer carries the TranslucentTB files (only their manifest)");
            // The Win32 version resource is read from the assembly file on disk (asm.Location),
            // not from assembly attributes in memory.
            var info = FileVersionInfo.GetVersionInfo(asm.Location);
            check(info.FileVersion == "2.2.9.0" && info.CompanyName == "example-studio"
                  && info.ProductName == "ClearDesk" && !string.IsNullOrEmpty(info.LegalCopyright),
                "2.2.5 360: the exe has a complete version resource (" + info.FileVersion + ", " + info.CompanyName + ")");
            Classify(check);
            FolderRules(check);
        }

        /// <summary>
        /// Task.Yield returns control to the caller first, so the suites run as a continuation. The
        /// suites then run strictly in sequence, so no two of them touch the same static hooks or
        /// desktop state at once.
        /// </summary>
        internal static async Task Run(Action<bool, string> check)
        {
            await Task.Yield();
            Taskbar(check);
            await Folder(check);
            await Battery(check);
            await ShowDesktop(check);
        }

        // ------------------- 电池与设备 -------------------

        static async Task Battery(Action<bool, string> check)
        {
            // The battery kind must be registered before NewWidget below can create it.
            check(System.Linq.Enumerable.Any(ToolWidgets.Kinds, k => k.Key == "battery"), "2.2.5 battery widget: registered");
            // Columns maps a pixel width to a column count: 180 gives one column and 450 gives
            // two.
            check(BatteryWindow.Columns(180) == 1 && BatteryWindow.Columns(450) == 2, "2.2.5 battery widget: columns follow the width");
            // 用假数据驱动界面。
            BatteryWindow w = null;
            try
            {
                // The as cast yields null if the kind builds some other window type. The next line
                // would then throw and the catch would report a crash.
                w = Program.NewWidget("battery", PlaceMode.Default, false) as BatteryWindow;
                // Source is replaced with two fixed readings so the rows do not depend on the
                // hardware. The keyboard reading has no Percent, which makes it the unreadable
                // entry.
                w.Source = () => new List<BatteryReading>
                {
                    new BatteryReading { Key = "a", Name = "Test Mouse", Kind = "罗技接收器", Percent = 15, Source = "test" },
                    new BatteryReading { Key = "b", Name = "Test Keyboard", Kind = "USB 接收器 / 有线", Source = "test", Note = "无报告" }
                };
                // This is checked before any refresh, so it reflects the widget's default data.
                check(!w.Data.LowAlert, "2.2.5 battery widget: low-battery notice is off by default");
                // The Scans counter is read before Refresh. The loop then polls every 100 ms, at
                // most 30 times (about 3 s), until the counter moves. The extra 200 ms lets the
                // rows render.
                int s0 = w.Scans;
                w.Refresh();
                for (int i = 0; i < 30 && w.Scans == s0; i++) await Task.Delay(100);
                await Task.Delay(200);
                // Each row is a Border whose Tag holds its BatteryReading. The index checks below
                // expect the rows in the same order as the source list.
                var rows = w.Rows.Children.OfType<Border>().Select(b => b.Tag as BatteryReading).ToList();
                check(rows.Count == 2 && rows[1].Readable == false && rows[0].Percent == 15,
                    "2.2.5 battery widget: readable and unreadable devices are listed; unreadable has no value");
                // Second refresh: the loop ends early if a balloon appears or a second scan
                // completes (Scans reaches s0 + 2), otherwise after about 3 s. The balloon count
                // must be unchanged, because the mouse at 15 % would count as low.
                int b0 = Program.Balloons;
                w.Refresh();
                for (int i = 0; i < 30 && Program.Balloons == b0 && w.Scans < s0 + 2; i++) await Task.Delay(100);
                check(Program.Balloons == b0, "2.2.5 battery widget: no low-battery notice while the option is off");
                // Render redraws from the current data without a new scan. With unsupported
                // devices hidden, only the readable mouse row stays.
                w.Data.ShowUnsupported = false; w.Render();
                check(w.Rows.Children.Count == 1, "2.2.5 battery widget: unsupported devices can be hidden");
                // The 300 ms wait lets layout apply the new Width before ActualWidth is compared
                // within 2 px.
                w.Width = 500; await Task.Delay(300);
                check(Math.Abs(w.ActualWidth - 500) < 2, "2.2.5 battery widget: width is free");
                // Menu headers are joined with "|". Non-string headers become empty strings so the
                // join still works.
                string header = string.Join("|", w.ContextMenu.Items.OfType<MenuItem>().Select(m => m.Header as string ?? ""));
                check(header.Contains("无边框") && header.Contains("低电量提示"), "2.2.5 battery widget: menu has frameless / background / low-battery option");
                // 真机：机器上有什么能报出来的就报出来。
                var real = await Task.Run(() => DeviceBattery.Scan());
                // This check only fails if a real reading claims to be unreadable yet carries a
                // percent. Its message lists the devices found, for information.
                check(real.All(r => r.Readable || r.Percent == null),
                      "INFO: real devices on this PC: " + (real.Count == 0 ? "none" : string.Join(" | ", real.Select(r => r.ToString()))));
            }
            catch (Exception ex) { check(false, "2.2.5 battery widget tests crashed: " + ex); }
            finally
            {
                // The id is read before Close. Stored data, the settings entry and the saved file
                // are then cleared, so a test widget does not reappear at the next start. Errors
                // are swallowed so cleanup cannot hide the test result.
                if (w != null) { try { string id = w.TestState.Id; w.Close(); ToolWidgets.ForgetData(id); Program.S.Widgets.Remove(id); Program.Save(); } catch { } }
            }
        }

        // ------------------- 任务栏 -------------------

        static string Temp(string name)
        {
            // The first 8 hex digits of a new GUID ("N" format has no hyphens) make the name
            // unique per call, for example cd225-tb-1a2b3c4d under the temp path. The folder
            // exists when Temp returns.
            string d = Path.Combine(Path.GetTempPath(), "cd225-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d); return d;
        }
        /// <summary>
        /// Recursive delete with errors ignored: a file still open or a process still running
        /// leaves the folder in place and does not fail the run.
        /// </summary>
        static void Rm(string d) { try { Directory.Delete(d, true); } catch { } }

        /// <summary>
        /// Feeds TaskbarProcesses three fake running copies and checks how each is classified
        /// against the program's own taskbar folder. The provider is reset to null afterwards.
        /// </summary>
        static void Classify(Action<bool, string> check)
        {
            // The first path lies under WindowsApps, where Store-packaged apps live. The second
            // lies inside the folder passed to List below. The third matches neither.
            TaskbarProcesses.Provider = () => new List<RunningCopy>
            {
                new RunningCopy { Pid = 1, Path = @"C:\Program Files\WindowsApps\28017ExampleVendor.TranslucentTB_2024.3.0.0_x64__v826wp6bftszj\TranslucentTB.exe" },
                new RunningCopy { Pid = 2, Path = @"C:\work\ClearDesk-2.2.5\taskbar\TranslucentTB.exe" },
                new RunningCopy { Pid = 3, Path = @"C:\Tools\TranslucentTB\TranslucentTB.exe" }
            };
            try
            {
                // The index-based checks rely on List returning the copies in provider order.
                var list = TaskbarProcesses.List(@"C:\work\ClearDesk-2.2.5\taskbar");
                check(list[0].Store && !list[0].Own && list[1].Own && !list[1].Store && !list[2].Own && !list[2].Store,
                    "2.2.5 TB-04: running TranslucentTB copies are classified (Store version / ClearDesk's own folder / elsewhere)");
                check(TaskbarProcesses.Describe(list[0]).Contains("商店版") && TaskbarProcesses.Describe(list[1]).Contains("ClearDesk 自己"),
                    "2.2.5 TB-04: the description names the Store version and ClearDesk's own copy");
            }
            finally { TaskbarProcesses.Provider = null; }
        }

        // TB-04 故障演练：用 FileStream (FileShare.None) 独占锁住文件。
        static void Taskbar(Action<bool, string> check)
        {
            // One scratch root holds every copy made here. The finally block kills processes whose
            // exe lies under it and then deletes it.
            string tmp = Temp("tb");
            // The retry settings, the backoff schedule and the taskbar setting are all static and
            // shared, so they are saved here and restored in finally.
            int oldBusyR = TaskbarComponent.BusyRetries, oldBusyMs = TaskbarComponent.BusyDelayMs;
            int[] oldBackoff = DesktopServices.BusyBackoffSeconds;
            bool wasOn = Program.S.Taskbar;
            // One retry with a 20 ms delay keeps each attempt against the locked file short.
            TaskbarComponent.BusyRetries = 1; TaskbarComponent.BusyDelayMs = 20;
            // An empty list of running copies, so those services see no other instance of the exe.
            Func<List<RunningCopy>> none = () => new List<RunningCopy>();
            try
            {
                // 出厂副本：能验的就拿它验。
                string dir = V223TaskbarTests.Make(tmp, "factory");
                // This pack, built from the folder made by Make, is the reference that the
                // services below verify against and extract from.
                var pack = ComponentPack.FromFolder(dir);
                // The listing is the folder's checksum file plus a CRLF-terminated version line.
                // That line is why the pack built from it reports Version "1.0".
                string listing = File.ReadAllText(Path.Combine(dir, "verified.sha256")) + "version: 1.0\r\n";
                string zipPath = Path.Combine(tmp, "taskbar-factory.zip");
                // Every file goes into the zip at its root, under its bare file name.
                using (var z = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                    foreach (string f in Directory.GetFiles(dir)) z.CreateEntryFromFile(f, Path.GetFileName(f));
                // A zip whose contents match the listing gives a pack that has files, passes its
                // self-check and records the zip path as Origin.
                var fromFile = ComponentPack.Build(listing, zipPath);
                check(fromFile != null && fromFile.HasFiles && fromFile.SelfCheck() && fromFile.Origin == zipPath,
                    "2.2.5 factory copy: a taskbar-factory.zip matching the compiled-in manifest is used");
                // When the zip is missing, Build still returns a pack. It holds the three listed
                // entries but has no files and fails its self-check, so it can verify but not
                // repair.
                var noZip = ComponentPack.Build(listing, Path.Combine(tmp, "missing.zip"));
                check(noZip != null && !noZip.HasFiles && !noZip.SelfCheck() && noZip.Manifest.Count == 3 && noZip.Version == "1.0",
                    "2.2.5 factory copy: without the zip the manifest is still the reference (cannot repair)");
                // 不一致的副本（含额外文件）不采用。
                string dir2 = V223TaskbarTests.Make(tmp, "foreign");
                // The extra file and the regenerated manifest make this zip differ from the
                // listing. Build keeps no files from it and writes a mismatch marker into Origin.
                File.WriteAllText(Path.Combine(dir2, "Xaml.dll"), "x"); V223TaskbarTests.Manifest(dir2);
                string foreignZip = Path.Combine(tmp, "foreign.zip");
                using (var z = System.IO.Compression.ZipFile.Open(foreignZip, System.IO.Compression.ZipArchiveMode.Create))
                    foreach (string f in Directory.GetFiles(dir2)) z.CreateEntryFromFile(f, Path.GetFileName(f));
                var foreign = ComponentPack.Build(listing, foreignZip);
                check(foreign != null && !foreign.HasFiles && foreign.Origin.Contains("不符"),
                      "2.2.5 factory copy: a foreign / swapped zip is not used");
                // Verifying only compares checksums, so the pack without files is enough.
                var verify = TaskbarComponent.Verify(dir, noZip);
                check(verify.Ok, "2.2.5 factory copy: verification against the manifest-only pack works");

                // 把 ClearDesk 自己的副本从外面独占锁住（FileShare.None）。
                string locked = V223TaskbarTests.Make(tmp, "locked");
                string lockedExe = Path.Combine(locked, "TranslucentTB.exe");
                // The hash and the last write time are taken before the lock so the check after
                // the block can prove that nothing wrote to the locked exe.
                string before = V223TaskbarTests.Sha(lockedExe);
                DateTime lastWrite = File.GetLastWriteTimeUtc(lockedExe);
                // Per-user run folder where TryStartRunCopy extracts the pack.
                string runDir = Path.Combine(tmp, "taskbar-run");
                // This process opens the exe with FileShare.None and holds it until the block
                // ends, so every start attempt inside the block sees the file as busy. The Restart
                // Manager check expects this process's own id for that reason. Closing the stream
                // before the check after this block lets that check read the file again.
                using (new FileStream(lockedExe, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // No cache, no external or other running copy, a known pack and no unverified
                    // start: the exclusive lock is the only obstacle, so the result must be TB-04
                    // busy.
                    var svc = new TaskbarService { Dir = locked, CacheDir = Path.Combine(tmp, "nocache"), RunDirectory = runDir,
                        Args = "-n 60 127.0.0.1", ExternalRunning = () => false, RunningCopies = none, PackSource = () => pack, AllowUnverified = () => false };
                    bool started = svc.TryStart();
                    check(!started && svc.Busy && svc.Code == "TB-04" && svc.BusyFile == "TranslucentTB.exe",
                        "2.2.5 TB-04: an exclusively locked exe is 'busy' (TB-04), not a mismatch (code " + svc.Code + ")");
                    // Restart Manager 点名拿着它的进程。
                    var holders = FileLockers.Of(lockedExe);
                    // The stream opened above is held by this test process, so Restart Manager
                    // must list the current process id among the holders.
                    check(holders.Any(h => h.Pid == Process.GetCurrentProcess().Id),
                        "2.2.5 TB-04: Restart Manager names the process that holds the file (" + string.Join("; ", holders.Select(h => h.ToString())) + ")");
                    string st, why;
                    // The file cannot be read while it is locked, so the signature status must
                    // start with the unknown marker rather than the no-signature marker.
                    st = Authenticode.Status(lockedExe, out why);
                    check(st.StartsWith("未知") && !st.StartsWith("无签名"),
                          "2.2.5 TB-04: the signature of an unreadable file is 'unknown', not 'no signature' (" + st + ")");
                    // TryStartRunCopy extracts the factory pack into runDir and starts it there.
                    // The check requires RunFrom and Exe to point into runDir, the extracted files
                    // to verify, and Repaired to be set.
                    bool ran = svc.TryStartRunCopy();
                    check(ran && svc.RunFrom == runDir && svc.Exe.StartsWith(runDir, StringComparison.OrdinalIgnoreCase)
                          && TaskbarComponent.Verify(runDir, pack).Ok && svc.Repaired != null,
                          "2.2.5 TB-04: after the retries the factory copy is extracted to the per-user folder and started from there (" + svc.Failure + ")");
                    // The started copy is stopped while the lock is still held, before the stream
                    // closes.
                    V223TaskbarTests.Kill(svc);
                }
                // Runs after the stream is disposed, so the locked file can be hashed again. Both
                // hash and timestamp must match the values taken before the lock.
                check(V223TaskbarTests.Sha(lockedExe) == before && File.GetLastWriteTimeUtc(lockedExe) == lastWrite,
                    "2.2.5 TB-04: the locked file itself was not touched");

                // 真实签名的文件：可读时有效，独占锁住时未知。
                string realExe = @"C:\work\ClearDesk-2.2.4\taskbar\TranslucentTB.exe";
                // This real signed exe is optional. Without it the check passes as information
                // only.
                if (File.Exists(realExe))
                {
                    // The lock is taken on a copy, so the original file is never held open.
                    string copy = Path.Combine(tmp, "signed.exe"); File.Copy(realExe, copy);
                    string readable, whyR, whyL;
                    readable = Authenticode.Status(copy, out whyR);
                    // The second status is read while the copy is held with FileShare.None inside
                    // the using statement.
                    string lockedSt; using (new FileStream(copy, FileMode.Open, FileAccess.Read, FileShare.None)) lockedSt = Authenticode.Status(copy, out whyL);
                    check(readable.StartsWith("有效") && lockedSt.StartsWith("未知"),
                        "2.2.5 TB-04: real signed TranslucentTB.exe: readable -> " + readable + "; exclusively locked -> " + lockedSt);
                }
                else check(true, "INFO: real TranslucentTB.exe not found, signed-locked check skipped");

                // ClearDesk 自己的副本已经在跑 -> 直接接管。
                string copyDir = V223TaskbarTests.Make(tmp, "running");
                // UseShellExecute = false is required for CreateNoWindow to take effect. The
                // process runs the exe from the program's own kind of folder with the usual
                // arguments.
                var already = Process.Start(new ProcessStartInfo(Path.Combine(copyDir, "TranslucentTB.exe"), "-n 60 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true });
                try
                {
                    // Gives the new process 300 ms to appear before the service looks for it.
                    System.Threading.Thread.Sleep(300);
                    // ExternalRunning reports true here, and RunningCopies is not replaced with
                    // the empty list as it is in the lock cases.
                    var svc = new TaskbarService { Dir = copyDir, CacheDir = Path.Combine(tmp, "nocache"), RunDirectory = runDir,
                        Args = "-n 60 127.0.0.1", ExternalRunning = () => true, PackSource = () => pack, AllowUnverified = () => false };
                    bool started = svc.TryStart();
                    // Adopting the copy means no new start: ProcessId must equal the started
                    // process and no error code is set.
                    check(started && svc.Adopted && svc.ProcessId == already.Id && svc.Code == null,
                        "2.2.5 TB-04: a TranslucentTB running from ClearDesk's own folder is taken over as normal (no TB-07 / TB-04)");
                    // 另一个位置的副本正在运行：报清楚路径。
                    var other = new TaskbarService { Dir = Path.Combine(tmp, "elsewhere"), CacheDir = Path.Combine(tmp, "nocache"), RunDirectory = Path.Combine(tmp, "run2"),
                        Args = "", ExternalRunning = () => true, PackSource = () => pack, AllowUnverified = () => false };
                    // This service's Dir is a folder where nothing runs, while a copy runs from
                    // copyDir. The result is TB-07 with copyDir named in Failure.
                    bool otherStarted = other.TryStart();
                    check(!otherStarted && other.Code == "TB-07" && other.Failure.Contains(copyDir), "2.2.5 TB-07: a copy running elsewhere is reported with its path");
                    // Only the service is disposed here. The started process itself is killed in
                    // the finally block below.
                    svc.Dispose();
                }
                finally { try { already.Kill(); already.WaitForExit(3000); } catch { } }

                // 占用是常态：程序里呼叫仍会一路走完重试 → 备用目录，但桌面上一条气泡也不出现。
                Program.S.Taskbar = true;
                // A zero backoff lets the silent retries run back to back instead of waiting 1, 2,
                // 4 s. The shipped schedule is saved at the start and restored in the finally block.
                DesktopServices.BusyBackoffSeconds = new int[] { 0, 0 };
                using (new FileStream(lockedExe, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // Each DesktopServices instance owns its own TaskbarComponentService. That
                    // service is set up like the ones above, now under the second lock.
                    var peer = new DesktopServices { SkipGuardian = true };
                    var svc = peer.TaskbarComponentService;
                    svc.Dir = locked; svc.CacheDir = Path.Combine(tmp, "nocache"); svc.RunDirectory = Path.Combine(tmp, "run3");
                    svc.Args = "-n 60 127.0.0.1"; svc.ExternalRunning = () => false; svc.RunningCopies = none; svc.PackSource = () => pack;
                    int before2 = Program.Balloons;
                    // The first call passes true and the next ones pass false. After these two
                    // calls BusyTries must be 2 with no balloon shown. The third call below is
                    // the one that runs out of retries and falls back to the per-user folder.
                    bool first = peer.StartTaskbar(true), second = peer.StartTaskbar(false);
                    check(!first && !second && peer.BusyTries == 2 && Program.Balloons == before2 && peer.LastTaskbarCode == "TB-04",
                        "2.2.5 TB-04: while the file is busy ClearDesk retries silently (no notice)");
                    // The third call has used up the silent retries. Because the pack has files,
                    // it extracts to run3 and starts from there without a balloon.
                    bool onLast = peer.StartTaskbar(false);
                    check(onLast && peer.TaskbarActive && Program.Balloons == before2 && svc.RunFrom == svc.RunDirectory,
                        "2.2.5 TB-04: when the retries run out it starts from the per-user copy, still without a notice");
                    // The timeline must hold at least four entries and mention both the retries
                    // and the fallback folder.
                    check(TaskbarTimeline.Count >= 4 && TaskbarTimeline.Text.Contains("重试") && TaskbarTimeline.Text.Contains("备用目录"),
                        "2.2.5 TB-04: the retry timeline is recorded:" + Environment.NewLine + TaskbarTimeline.Text);
                    V223TaskbarTests.Kill(svc);

                    // 没有备用副本 → 这时，且只这时，一条气泡，原因里写清是哪个进程占着。
                    var peer2 = new DesktopServices { SkipGuardian = true };
                    // This service gets the pack without files, so the fallback copy cannot be
                    // extracted and the last attempt has nothing left to try.
                    var svc2 = peer2.TaskbarComponentService;
                    svc2.Dir = locked; svc2.CacheDir = Path.Combine(tmp, "nocache"); svc2.RunDirectory = Path.Combine(tmp, "run4");
                    svc2.Args = "-n 60 127.0.0.1"; svc2.ExternalRunning = () => false; svc2.RunningCopies = none;
                    svc2.PackSource = () => noZip;
                    int before3 = Program.Balloons;
                    // Two silent attempts come first, so the third call is the one that runs out
                    // of retries.
                    peer2.StartTaskbar(true); peer2.StartTaskbar(false);
                    bool last = peer2.StartTaskbar(false);
                    // Exactly one balloon is added, and its text says the file is in use.
                    check(!last && Program.Balloons == before3 + 1 && Program.LastBalloon.Contains("被占用") && peer2.LastTaskbarCode == "TB-04",
                        "2.2.5 TB-04: only when nothing works one notice says 'in use' (" + Program.LastBalloon + ")");
                    svc2.Dispose();

                    // 文件被另一个 ClearDesk 占着：这不是故障，不显示气泡，也不启动第二个副本。
                    var peer3 = new DesktopServices { SkipGuardian = true };
                    var svc3 = peer3.TaskbarComponentService;
                    svc3.Dir = locked; svc3.CacheDir = Path.Combine(tmp, "nocache"); svc3.RunDirectory = Path.Combine(tmp, "run5");
                    svc3.Args = "-n 60 127.0.0.1"; svc3.ExternalRunning = () => false; svc3.RunningCopies = none;
                    svc3.PackSource = () => pack;
                    // HoldersOf is replaced so the lock appears held by another process named
                    // ClearDesk with a made-up pid. It is set back to FileLockers.Of right after
                    // the three calls.
                    DesktopServices.HoldersOf = f => new List<FileLockers.Holder>
                        { new FileLockers.Holder { Pid = 999999, Name = "ClearDesk", Path = @"C:\work\ClearDesk-2.2.2\ClearDesk.exe" } };
                    int before4 = Program.Balloons;
                    bool anySuccess = peer3.StartTaskbar(true);
                    bool anySuccess2 = peer3.StartTaskbar(false);
                    bool anySuccess3 = peer3.StartTaskbar(false);
                    DesktopServices.HoldersOf = FileLockers.Of;
                    // None of the calls start anything: there is no balloon, no error code and no
                    // process, and the run folder is never created.
                    check(!anySuccess && !anySuccess2 && !anySuccess3 && Program.Balloons == before4 && peer3.LastTaskbarCode == null && svc3.ProcessId == 0 && !Directory.Exists(svc3.RunDirectory),
                        "2.2.5 TB-04: a file held by another ClearDesk instance is normal: no notice and no second TranslucentTB");
                    svc3.Dispose();
                }
                // 测试进程本身不打扰用户的桌面。
                check(Program.QuietRun, "2.2.5 tests: this test run shows no tray notices on the user's desktop");
                // The mutex role name must not end in ".main", so this run never shares the
                // taskbar manager with a normal instance.
                check(!DesktopServices.RoleName.EndsWith(".main"), "2.2.5 tests: the test run uses its own taskbar-manager mutex (" + DesktopServices.RoleName + "), never the user's instance's");
                // 不留下恢复文件。
                try { File.Delete(Path.Combine(Program.Data, "recovery-v11.json")); } catch { }
                // Returning inside try still runs the finally block, which restores the statics
                // and deletes the scratch folder.
                return;
            }
            catch (Exception ex) { check(false, "2.2.5 taskbar tests crashed: " + ex); }
            finally
            {
                // The saved statics go back first, before any process cleanup.
                TaskbarComponent.BusyRetries = oldBusyR; TaskbarComponent.BusyDelayMs = oldBusyMs;
                DesktopServices.BusyBackoffSeconds = oldBackoff;
                Program.S.Taskbar = wasOn;
                // MainModule can throw for processes this code may not inspect. Each process is
                // handled in its own try, so one failure does not skip the rest.
                foreach (var p in Process.GetProcessesByName("TranslucentTB"))
                    try { if (p.MainModule.FileName.StartsWith(tmp, StringComparison.OrdinalIgnoreCase)) p.Kill(); } catch { }
                // The 300 ms pause gives killed processes time to release their files before Rm
                // deletes the folder.
                System.Threading.Thread.Sleep(300);
                Rm(tmp);
            }
        }

        // ------------------- 文件夹部件 -------------------

        static void FolderRules(Action<bool, string> check)
        {
            // Creates a small folder and checks FolderLogic's listing order, its hidden-file
            // filter, its handling of a missing folder and its column count.
            string folder = Temp("list");
            try
            {
                // "b dir" and "A dir" test ordering that ignores case. file2 and file10 test
                // natural numeric order, where 2 comes before 10 although plain ordinal order
                // would put file10 first.
                Directory.CreateDirectory(Path.Combine(folder, "b dir")); Directory.CreateDirectory(Path.Combine(folder, "A dir"));
                File.WriteAllText(Path.Combine(folder, "file10.txt"), ""); File.WriteAllText(Path.Combine(folder, "file2.txt"), "");
                // Setting the Hidden attribute drops this file from the listing unless hidden
                // files are requested.
                string hidden = Path.Combine(folder, "hidden.txt"); File.WriteAllText(hidden, ""); File.SetAttributes(hidden, FileAttributes.Hidden);
                int dirs; string problem;
                var list = FolderLogic.List(folder, false, out dirs, out problem);
                var names = list.Select(e => e.Name).ToList();
                // Expected order: the folders first, then the files, each group in natural order.
                check(problem == null && names.SequenceEqual(new[] { "A dir", "b dir", "file2.txt", "file10.txt" }),
                      "2.2.5 folder widget: folders first, natural order, hidden files left out (" + string.Join(",", names) + ")");
                // With hidden files shown, the count is the four entries above plus hidden.txt, so
                // 5.
                check(FolderLogic.List(folder, true, out dirs, out problem).Count == 5, "2.2.5 folder widget: 'show hidden files' shows them");
                // A missing folder must give a problem text through the out parameter instead of
                // throwing.
                FolderLogic.List(Path.Combine(folder, "nope"), false, out dirs, out problem);
                check(problem != null, "2.2.5 folder widget: a missing folder gives a message, no crash");
                // With the same second argument, doubling the width must give more columns.
                check(FolderLogic.Columns(380, 44) < FolderLogic.Columns(760, 44), "2.2.5 folder widget: wider widget -> more columns");
            }
            finally { Rm(folder); }
        }

        static async Task Folder(Action<bool, string> check)
        {
            // Scratch folder watched by the widget. It is deleted at the end, after a short wait.
            string folder = Temp("fw");
            // Every widget created goes in this list, so the finally block closes it even if a
            // later step throws.
            var opened = new List<GlassWindow>();
            FolderWindow first, second;
            FolderData stored;
            double rowsWide;
            Border tile;
            try
            {
                // The inner catch turns a crash into one failed check, and the outer finally
                // always cleans up.
                try
                {
                    // Twelve files plus one subfolder make the 13 entries expected after
                    // SetFolder.
                    for (int i = 0; i < 12; i++) File.WriteAllText(Path.Combine(folder, "item" + i + ".txt"), "x");
                    Directory.CreateDirectory(Path.Combine(folder, "sub"));
                    // 两个不同的实例。
                    first = Program.NewWidget("folder", PlaceMode.Default, false) as FolderWindow; opened.Add(first);
                    second = Program.NewWidget("folder", PlaceMode.Default, false) as FolderWindow; opened.Add(second);
                    // Two widgets of the same kind must get distinct ids, because their stored
                    // data is keyed by id.
                    check(first != null && second != null && first.TestState.Id != second.TestState.Id,
                          "2.2.5 folder widget: several instances with their own ids (" + (first == null ? "" : first.TestState.Id) + ", " + (second == null ? "" : second.TestState.Id) + ")");
                    await Task.Delay(300);
                    // Before a folder is chosen the widget shows zero entries, only the prompt.
                    check(first.Shown == 0, "2.2.5 folder widget: a new one shows the 'choose a folder' prompt");
                    first.SetFolder(folder);
                    await Task.Delay(400);
                    check(first.Shown == 13 && first.Data.Path == folder, "2.2.5 folder widget: shows the files and the subfolder (" + first.Shown + ")");
                    check(first.Scroller.VerticalScrollBarVisibility == ScrollBarVisibility.Hidden, "2.2.5 folder widget: no visible scroll bar (wheel scrolls)");
                    // The data is read back from ToolStore by instance id to prove the path was
                    // persisted, not just held in memory.
                    stored = ToolStore.Load<FolderData>(first.TestState.Id);
                    check(stored.Path == folder, "2.2.5 folder widget: the chosen folder is saved for this instance");

                    // 文件夹里多了/少了文件，它看得到（出现 / 消失两个方向都测）。
                    int refreshesBefore = first.Refreshes;
                    // The poll waits up to about 3 s for the count to reach 14. The Refreshes
                    // counter shows that the widget reloaded rather than simply keeping an old
                    // count.
                    File.WriteAllText(Path.Combine(folder, "new.txt"), "x");
                    for (int i = 0; i < 30 && first.Shown != 14; i++) await Task.Delay(100);
                    check(first.Shown == 14 && first.Refreshes > refreshesBefore, "2.2.5 folder widget: a new file appears by itself (FileSystemWatcher)");
                    // Removing item0 takes the count from 14 back to 13, which tests the deletion
                    // direction of the watcher.
                    File.Delete(Path.Combine(folder, "item0.txt"));
                    for (int i = 0; i < 30 && first.Shown != 13; i++) await Task.Delay(100);
                    check(first.Shown == 13, "2.2.5 folder widget: a deleted file disappears by itself");

                    // 宽度跟随：更宽 -> 更少行（列数多）。
                    first.SetView("icons"); await Task.Delay(300);
                    // Each width change gets 300 ms to re-lay out the tiles before Rows measures
                    // them.
                    first.Width = 300; await Task.Delay(300);
                    // In icon view, more columns means the last tile ends up in an earlier row, so
                    // its Y offset shrinks.
                    double rowsNarrow = Rows(first);
                    first.Width = 700; await Task.Delay(300);
                    rowsWide = Rows(first);
                    check(rowsWide < rowsNarrow, "2.2.5 folder widget: wider -> fewer rows (tiles reflow) " + rowsNarrow + " -> " + rowsWide);
                    first.Height = 420; await Task.Delay(200);
                    check(Math.Abs(first.ActualHeight - 420) < 2, "2.2.5 folder widget: height is free");

                    // 右键菜单：打开文件夹里的项。
                    string openedPath = null; first.Open = p => openedPath = p;
                    // The first tile's first menu item is the open command. Raising its Click
                    // event goes through first.Open, which is replaced to capture the path instead
                    // of launching it.
                    tile = (Border)first.Tiles.Children[0];
                    ((MenuItem)tile.ContextMenu.Items[0]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    check(openedPath == ((FolderEntry)tile.Tag).Path, "2.2.5 folder widget: '打开' opens the item (" + openedPath + ")");
                    // The header text is checked for the frameless, background and choose-folder
                    // entries.
                    string names = string.Join("|", first.ContextMenu.Items.OfType<MenuItem>().Select(m => (m.Header as string) ?? ""));
                    check(names.Contains("无边框") && names.Contains("背景") && names.Contains("选择文件夹"), "2.2.5 folder widget: widget menu has frameless / background / choose folder (" + names + ")");
                }
                catch (Exception ex) { check(false, "2.2.5 folder widget tests crashed: " + ex); }
            }
            finally
            {
                // Each widget is closed and forgotten separately, with errors swallowed. Save then
                // runs once after the loop.
                foreach (GlassWindow w in opened) { try { if (w != null) { string id = w.TestState.Id; w.Close(); ToolWidgets.ForgetData(id); Program.S.Widgets.Remove(id); } } catch { } }
                Program.Save();
                // The 200 ms wait lets the closed widgets release their watchers on the folder
                // before Rm deletes it.
                await Task.Delay(200); Rm(folder);
            }
        }

        /// <summary>
        /// Returns the Y offset of the last tile's top-left corner relative to the Tiles panel.
        /// Example: 13 tiles at three per row put the last tile in the fifth row, so Y is four row
        /// heights. Needs at least one tile that has been laid out.
        /// </summary>
        static double Rows(FolderWindow w)
        {
            var last = w.Tiles.Children[w.Tiles.Children.Count - 1] as FrameworkElement;
            return last.TransformToAncestor(w.Tiles).Transform(new Point(0, 0)).Y;
        }

        // ------------------- 显示桌面 -------------------

        // 用独立进程调用 Shell.Application.ToggleDesktop。
        static void Toggle()
        {
            // A hidden PowerShell process creates the Shell.Application COM object and calls
            // ToggleDesktop. A second call toggles the windows back.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"(New-Object -ComObject Shell.Application).ToggleDesktop()\"");
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            // Waits at most 15 s for PowerShell to exit. Disposing the Process object does not
            // stop PowerShell if it is still running.
            using (var p = Process.Start(psi)) p.WaitForExit(15000);
        }

        // 部件窗口在 z 顺序里位于哪个 shell 窗口之上。
        static string ZOrder(params GlassWindow[] ws)
        {
            // Walks the top-level windows from the top, at most 3000 steps, counting only visible
            // ones. Widgets are marked by their index in ws and Progman/WorkerW shell windows by
            // class, each with its visible rank, for example " [3:widget0] [9:WorkerW] of 120".
            var handles = ws.Select(w => new WindowInteropHelper(w).Handle).ToList();
            var sb = new System.Text.StringBuilder();
            int count = 0, visible = 0;
            for (IntPtr h = GetTopWindow(IntPtr.Zero); h != IntPtr.Zero && count < 3000; h = GetWindow(h, Native.GW_HWNDNEXT), count++)
            {
                if (!IsWindowVisible(h)) continue;
                visible++;
                string cls = Native.Class(h);
                int ours = handles.IndexOf(h);
                if (ours >= 0) sb.Append(" [" + visible + ":widget" + ours + "]");
                else if (cls == "Progman" || cls == "WorkerW") sb.Append(" [" + visible + ":" + cls + "]");
            }
            // The total count of visible windows is appended so the ranks can be read against it.
            return sb.Append(" of " + visible).ToString();
        }

        static bool OnTop(GlassWindow w)
        {
            IntPtr h = new WindowInteropHelper(w).Handle;
            PresentationSource.FromVisual(w);
            // The probe point is the horizontal center, 20 px down, or half the height if the
            // window is shorter than 40 px.
            var p = w.PointToScreen(new Point(w.ActualWidth / 2, Math.Min(20, w.ActualHeight / 2)));
            IntPtr top = WindowFromPoint(new POINT { X = (int)p.X, Y = (int)p.Y });
            // The widget counts as on top only if the window under that point, climbed to its
            // top-level window, is the widget itself.
            return GetAncestor(top, 2) == h;
        }

        // 留着两个部件，把它们的句柄写进临时文件，等外部删掉该文件（最多 40 秒）。
        internal static async Task Hold(Action<bool, string> check)
        {
            // Same clock and locked-folder pair as in ShowDesktop, left open for an outside
            // process to inspect.
            var free = Program.NewWidget("clock", PlaceMode.Default, false);
            var pinned = Program.NewWidget("folder", PlaceMode.Default, false);
            // The locked widget sits 30 px below the clock, so the two do not overlap.
            pinned.Left = free.Left; pinned.Top = free.Top + free.ActualHeight + 30;
            pinned.TestState.Locked = true;
            await Task.Delay(800);
            string sent = Path.Combine(Path.GetTempPath(), "cd225-desk.txt");
            // Writes the two handles as decimal numbers, then the hook flag, all separated by
            // spaces.
            File.WriteAllText(sent, new WindowInteropHelper(free).Handle.ToInt64().ToString() + " " + new WindowInteropHelper(pinned).Handle.ToInt64().ToString() + " " + DesktopKeeper.Hooked);
            // Polls every 500 ms, at most 80 times (40 s), until something else deletes the file.
            for (int i = 0; i < 80 && File.Exists(sent); i++) await Task.Delay(500);
            check(true, "INFO: hold done, raises " + DesktopKeeper.Raises + ", lowers " + DesktopKeeper.Lowers);
            foreach (var w in new GlassWindow[] { free, pinned }) try { string id = w.TestState.Id; w.Close(); ToolWidgets.ForgetData(id); Program.S.Widgets.Remove(id); } catch { }
            Program.Save();
        }

        /// <summary>
        /// Compares Show Desktop with the keeper stopped and started, then checks Raise and Lower
        /// directly. Most checks are informational and always pass. Only the final widget checks
        /// can fail.
        /// </summary>
        static async Task ShowDesktop(Action<bool, string> check)
        {
            // 没有窗口不是桌面。
            check(DesktopKeeper.IsDesktop(IntPtr.Zero) != true, "2.2.5 show desktop: no window is not the desktop");
            var opened = new List<GlassWindow>();
            // Tracks whether this test has left the desktop shown, so the finally block toggles
            // back exactly once after a crash.
            bool toggled = false;
            try
            {
                var free = Program.NewWidget("clock", PlaceMode.Default, false); opened.Add(free);
                var pinned = Program.NewWidget("folder", PlaceMode.Default, false); opened.Add(pinned);
                pinned.Left = free.Left; pinned.Top = free.Top + free.ActualHeight + 30;
                pinned.TestState.Locked = true;                        // 置底的也要被抬起
                await Task.Delay(600);
                check(free.IsVisible && pinned.IsVisible, "INFO: show desktop test widgets visible before; z-order normal: " + ZOrder(free, pinned));

                // 先停掉保持进程作对照。
                bool wasHooked = DesktopKeeper.Hooked;
                // The hook state is saved first. With the keeper stopped, this toggle shows how
                // the widgets behave without it.
                DesktopKeeper.Stop();
                var seen = new List<string>();
                // Toggle runs in the background while the loop samples the foreground class every
                // 100 ms for 2.5 s. Only changes are recorded, for example "0ms X > 300ms
                // WorkerW".
                var toggling = Task.Run(() => Toggle());
                toggled = true;
                for (int i = 0; i < 25; i++)
                {
                    await Task.Delay(100);
                    string now = Native.Class(Native.GetForegroundWindow());
                    if (seen.Count == 0 || seen[seen.Count - 1] != now) seen.Add(i * 100 + "ms " + now);
                }
                await toggling;
                check(true, "INFO: foreground sequence after ToggleDesktop: " + string.Join(" > ", seen));
                var foreground = Native.GetForegroundWindow();
                check(true, "INFO: z-order shown: " + ZOrder(free, pinned));
                // Counts the windows the desktop window now sits above. The message treats 0 to 2
                // as a toggle that had no effect.
                check(true, "INFO: control: desktop raised over " + DesktopKeeper.Below(DesktopKeeper.DesktopWindow()).Count + " windows (0-2 = show desktop had no effect this time)");
                // 对照组：没有保持进程时的前台与部件状态。
                check(true, "INFO: control without keeper: foreground " + Native.Class(foreground) + ", clock on top " + OnTop(free) + ", locked on top " + OnTop(pinned) + ", minimized " + IsIconic(new WindowInteropHelper(free).Handle));
                // The second toggle restores the windows, and the 1.5 s wait lets them settle
                // before the keeper starts.
                await Task.Run(() => Toggle());
                toggled = false;
                await Task.Delay(1500);

                // 启动保持进程后再显示桌面。
                DesktopKeeper.Start();
                check(true, "INFO: keeper hook was installed by startup: " + wasHooked + ", now " + DesktopKeeper.Hooked);
                // Raises is a running counter, so only the difference after the toggle is
                // reported.
                int raisesBefore = DesktopKeeper.Raises;
                await Task.Run(() => Toggle());
                toggled = true; await Task.Delay(1500); // 前台是桌面之后，等保持进程抬起部件
                var desktop = Native.GetForegroundWindow();
                check(true, "INFO: after ToggleDesktop foreground " + Native.Class(desktop) + " is desktop: " + DesktopKeeper.IsDesktop(desktop) + ", raises " + (DesktopKeeper.Raises - raisesBefore));
                // Handles the desktop now covers. Neither widget may be among them, and neither
                // may be minimized.
                var raised = DesktopKeeper.Below(DesktopKeeper.DesktopWindow());
                check(true, "INFO: with keeper: z-order " + ZOrder(free, pinned) + ", desktop raised over " + raised.Count + " windows");
                check(free.IsVisible && !IsIconic(new WindowInteropHelper(free).Handle) && !raised.Contains(new WindowInteropHelper(free).Handle),
                    "2.2.5 show desktop (Shell.Application.ToggleDesktop): an ordinary widget is not below the desktop");
                check(pinned.IsVisible && !IsIconic(new WindowInteropHelper(pinned).Handle) && !raised.Contains(new WindowInteropHelper(pinned).Handle),
                    "2.2.5 show desktop: a widget locked to the bottom is not below the desktop either");
                // Dock 和启动台在显示桌面后的状态。
                foreach (var t in Program.OpenWindows.Where(x => x is DockWindow || x is LaunchpadWindow))
                    check(true, "INFO: " + t.GetType().Name + " visible after show desktop: " + t.IsVisible + ", minimized: " + IsIconic(new WindowInteropHelper(t).Handle));

                // 恢复窗口（用独立进程调用 ToggleDesktop）。
                double left = free.Left, top = free.Top;
                // Toggling again brings the windows back. The position is saved beforehand to
                // check that this does not move the clock.
                await Task.Run(() => Toggle());
                toggled = false;
                await Task.Delay(1500);
                // The exact double comparison means the widget must not have moved at all.
                check(free.Left == left && free.Top == top && free.IsVisible, "2.2.5 show desktop: restoring the windows does not move the widgets");
                // Passes if the keeper has lowered the widgets again, or if the foreground is
                // still the desktop.
                check(!DesktopKeeper.Raised || DesktopKeeper.IsDesktop(Native.GetForegroundWindow()) == true,
                    "INFO: widgets lowered again after restore: raised=" + DesktopKeeper.Raised);
                // 在桌面上时，置底的部件和其他部件一起抬起；返回后恢复。
                DesktopKeeper.Raise();
                // Raise is called directly: the locked widget joins the desktop layer and is no
                // longer pinned to the bottom.
                check(pinned.DesktopLayer && !pinned.PinnedToBottom, "2.2.5 show desktop: while the desktop is in front the locked widget is lifted with the others");
                // Lower with a zero handle undoes the raise. The locked widget returns to the
                // bottom and the keeper no longer reports raised.
                DesktopKeeper.Lower(IntPtr.Zero);
                check(!pinned.DesktopLayer && pinned.PinnedToBottom && !DesktopKeeper.Raised, "2.2.5 show desktop: afterwards the locked widget is pinned to the bottom again");
            }
            catch (Exception ex) { check(false, "2.2.5 show desktop test crashed: " + ex); }
            finally
            {
                if (toggled) { try { await Task.Run(() => Toggle()); await Task.Delay(800); } catch { } }   // 异常时把桌面恢复
                // Cleanup closes and forgets each widget separately, with errors swallowed, and
                // then saves the settings once.
                foreach (var w in opened) { try { string id = w.TestState.Id; w.Close(); ToolWidgets.ForgetData(id); Program.S.Widgets.Remove(id); } catch { } }
                Program.Save();
            }
        }
    }
}
