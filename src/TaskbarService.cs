/*
 * Hosts the TranslucentTB component. TryStart first adopts an instance already running from its
 * own component folder or from the run-copy folder. It refuses when ExternalRunning reports
 * another copy. Otherwise it lets TaskbarComponent.Ensure verify or repair the files and launches
 * the executable from the folder the check reports. TryStartRunCopy fills a separate run folder
 * from the factory pack or the verified cache and launches there; its failure text covers
 * component files that stay busy. After a false return, callers read Failure, Code, Retryable and
 * the related properties. Dispose posts WM_CLOSE only to a process whose image path matches Exe
 * and that owns the tray window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ClearDesk
{
    /// <summary>承载透明任务栏组件：校验组件文件后启动 TranslucentTB.exe；
    /// 退出时只向自己启动的那份实例发送 WM_CLOSE，不强制终止。</summary>
    internal sealed class TaskbarService : IDisposable
    {
        /// <summary>
        /// Handle of the launched or adopted instance, or null when there is none. Whether it is
        /// still alive decides if TryStart and TryStartRunCopy start anything.
        /// </summary>
        System.Diagnostics.Process process;

        /// <summary>组件目录。</summary>
        internal string Dir = System.IO.Path.Combine(Program.Base, "taskbar");
        internal string CacheDir; // 组件用户文件夹中的完整版本缓存。
        internal string RunDirectory; // 组件用户文件夹中的运行副本。
        internal string Args = "";
        internal Func<List<RunningCopy>> RunningCopies;   // 测试插入点；为 null 时枚举系统中的 TranslucentTB 进程。
        /// <summary>
        /// The default looks for a top-level window by class and title. It is consulted only when
        /// no own copy was adopted.
        /// </summary>
        internal Func<bool> ExternalRunning = () => Native.FindWindow("TrayWindow", "TranslucentTB") != IntPtr.Zero;
        internal Func<ComponentPack> PackSource = () => ComponentPack.Current;
        /// <summary>
        /// Unverified files are allowed only when settings exist and enable it. A launch with such
        /// files sets Code to TB-09 even on success.
        /// </summary>
        internal Func<bool> AllowUnverified = () => Program.S != null && Program.S.AllowUnverifiedTaskbar;

        const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Zero means there is no handle, including after Dispose.
        /// </summary>
        public int ProcessId { get { return process != null ? process.Id : 0; } }
        public string Failure { get; private set; }
        public bool Retryable { get; private set; }
        public string Repaired { get; private set; }

        /// <summary>最近一次失败说明的稳定代码，用在紧凑状态和诊断里。</summary>
        public string Code { get; private set; }
        /// <summary>最近一次失败时的详细诊断，启动失败对话上报要贴它。</summary>
        public string Diag { get; private set; }
        /// <summary>最近一次启动实际所用的组件目录。</summary>
        public string RunFrom { get; private set; }
        /// <summary>最近一次启动的时间。</summary>
        public DateTime StartedAt { get; private set; }
        /// <summary>托管程序的路径，拿来核对句柄是不是自己的进程。</summary>
        public string Exe { get { return Path.Combine(RunFrom ?? Dir, "TranslucentTB.exe"); } }
        /// <summary>托管程序的退出码，-1 为尚未退出。</summary>
        public int ExitCode { get { try { return process != null && process.HasExited ? process.ExitCode : -1; } catch { return -1; } } }
        /// <summary>
        /// An exception while reading HasExited counts as exited here, while ExitCode reports -1 in
        /// the same case.
        /// </summary>
        public bool Exited { get { try { return process != null && process.HasExited; } catch { return true; } } }

        /// <summary>启动组件。已有属于自己的实例在跑时直接认领；有外来的 TranslucentTB 在跑时拒绝；
        /// 否则先校验（必要时修复）组件文件，再从组件目录启动。</summary>
        public bool TryStart()
        {
            // All status from a previous attempt is cleared first, so afterwards the properties
            // describe this attempt only.
            Failure = null;
            Retryable = false;
            Repaired = null;
            Code = null;
            Diag = null;
            Busy = false;
            BusyFile = null;
            Adopted = false;
            try {
                if (process != null && !process.HasExited) return true;   // 句柄活着就不再起第二份
                // A dead handle is disposed before the scan, so it is never mistaken for a live
                // instance.
                if (process != null) { process.Dispose(); process = null; }

                var runningCopies = Running();
                // 认领自己的实例：落在自己组件文件夹顶层，或就在备用运行目录里。
                var mine = System.Linq.Enumerable.FirstOrDefault(runningCopies, c => c.Own || IsRunCopy(c.Path));
                if (mine != null)
                {
                    // An adopted process gets StartedAt one minute in the past rather than now. If
                    // GetProcessById throws, adoption is dropped and startup continues with the
                    // external check.
                    try { process = System.Diagnostics.Process.GetProcessById(mine.Pid); RunFrom = Path.GetDirectoryName(mine.Path); StartedAt = DateTime.Now.AddMinutes(-1); Adopted = true;
                          Repaired = "TranslucentTB 已经在运行（" + TaskbarProcesses.Describe(mine) + "），视为正常，不校验也不修复正在使用的文件。"; return true; }
                    catch { process = null; }
                }
                if (ExternalRunning())
                {
                    // Every enumerated copy is listed in the refusal text. An empty scan adds no
                    // detail.
                    var other = runningCopies.Count == 0 ? "" : "（" + string.Join("；", System.Linq.Enumerable.Select(runningCopies, TaskbarProcesses.Describe)) + "）";
                    Failure = "已有独立的 TranslucentTB 在运行" + other + "；请先退出它，再开启此功能，避免改动它的配置。";
                    Code = "TB-07"; Retryable = true; return false;
                }

                string verifyNote;
                var pack = PackSource();
                // Explicit CacheDir and RunDirectory override the TaskbarComponent defaults. The
                // check may name a different folder to run from.
                var check = TaskbarComponent.Ensure(Dir, CacheDir ?? TaskbarComponent.CacheDir, pack, AllowUnverified(), RunDirectory ?? TaskbarComponent.RunDir, out verifyNote);
                if (!check.Ok) {
                    Failure = verifyNote ?? check.Text;
                    Code = check.Code; Retryable = true;
                    // Busy and BusyFile are filled only when the failure state is Busy, and
                    // BusyFile then names the held file.
                    Busy = check.State == ComponentState.Busy;
                    BusyFile = Busy ? check.File : null;
                    // A failure while collecting diagnostics must not hide the original failure,
                    // so its exception becomes a note in Diag.
                    try { Diag = TaskbarComponent.Describe(Dir, CacheDir ?? TaskbarComponent.CacheDir, pack, true); } catch (Exception diagX) { Diag = "（诊断信息收集失败：" + diagX.Message + "）"; }
                    return false;
                }
                Repaired = verifyNote;
                // Falls back to Dir when the check reports no folder.
                return Launch(check.Dir ?? Dir, check.UnverifiedAllowed);   // 普通模式直接启动组件文件夹里的可执行文件
            } catch (Exception x) { Failure = "无法启动任务栏组件：" + x.Message; Code = "TB-06"; Retryable = true; try { if (process != null) process.Dispose(); } catch { } process = null; return false; }
        }

        /// <summary>安装文件夹里的组件被占用时改用独立的运行目录：从出厂副本或完好备份释放过去，
        /// 校验通过后从那里启动。</summary>
        public bool TryStartRunCopy()
        {
            Failure = null; Code = null; Repaired = null;
            var target = RunDirectory ?? TaskbarComponent.RunDir;
            var cache = CacheDir ?? TaskbarComponent.CacheDir;
            try {
                // A live handle counts as success, and no files are touched.
                if (process != null && !process.HasExited) return true;
                var pack = PackSource();
                string source;
                // The factory pack is preferred when it passes its own check, and only missing or
                // wrong files are then extracted. Otherwise the cache is copied over, but only if
                // it verifies.
                if (pack != null && pack.SelfCheck()) { TaskbarComponent.ExtractMissingOrWrong(pack, target); source = "出厂副本"; }
                else if (TaskbarComponent.Verify(cache, pack).Ok) { TaskbarComponent.CopyTree(cache, target, true); source = "完好备份"; }
                else { Failure = "组件文件一直被占用，而且没有可用的出厂副本（taskbar-factory.zip）或完好备份，无法改用备用目录。"; Code = "TB-04"; Retryable = true; return false; }
                // The run folder is verified after filling, whichever source was used, and the
                // launch passes false for unverified.
                var copy = TaskbarComponent.Verify(target, pack);
                if (!copy.Ok) { Failure = "备用目录 " + target + " 校验未通过：" + copy.Text; Code = copy.Code; Retryable = true; return false; }
                Repaired = "安装文件夹里的组件一直被占用，已从" + source + "释放到 " + target + " 并从那里启动（没有改动被占用的文件）。";
                return Launch(target, false);
            } catch (Exception x) { Failure = "改用备用目录失败：" + x.Message; Code = "TB-04"; Retryable = true; return false; }
        }

        /// <summary>兼容调用；维持出错即抛的语义。</summary>
        public void Start() { if (!TryStart()) throw new InvalidOperationException(Failure); }

        /// <summary>
        /// WM_CLOSE is only a request, so the process may keep running. The handle is released
        /// either way.
        /// </summary>
        public void Dispose()
        {
            if (process == null) return;
            CloseOwned(process.Id, Exe);
            process.Dispose();
            process = null;
        }

        /// <summary>进程路径与预期一致、且托盘窗口属于该进程时，才向它发送 WM_CLOSE。</summary>
        public static void CloseOwned(int pid, string expectedPath)
        {
            if (pid <= 0) return;
            try {
                using (var p = System.Diagnostics.Process.GetProcessById(pid)) {
                    // A path mismatch leaves the process alone. So does an unreadable module,
                    // whose exception is swallowed below.
                    if (!string.Equals(p.MainModule.FileName, expectedPath, StringComparison.OrdinalIgnoreCase)) return;
                    var tray = Native.FindWindow("TrayWindow", "TranslucentTB");
                    if (tray != IntPtr.Zero) {
                        uint owner;
                        // The tray window found may belong to a different TranslucentTB, so the
                        // message is posted only when its owning process is pid.
                        Native.GetWindowThreadProcessId(tray, out owner);
                        if (owner == pid) Native.PostMessage(tray, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                }
            } catch { }
        }

        public bool Busy { get; private set; }
        public string BusyFile { get; private set; }
        public bool Adopted { get; private set; }

        /// <summary>枚举失败时按空名单处理。</summary>
        List<RunningCopy> Running()
        {
            // An exception from the injected or real enumeration gives an empty list. That skips
            // adoption and leaves the TB-07 message without a process list.
            try { return RunningCopies != null ? RunningCopies() : TaskbarProcesses.List(Dir); }
            catch { return new List<RunningCopy>(); }
        }

        /// <summary>路径是否就在备用运行目录里。</summary>
        bool IsRunCopy(string path)
        {
            // Only the immediate parent folder is compared, so a copy in a subfolder of the run
            // folder does not match. Invalid paths return false.
            try { var dir = Path.GetFullPath(RunDirectory ?? TaskbarComponent.RunDir).TrimEnd('\\'); return string.Equals(Path.GetDirectoryName(path), dir, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>从指定目录启动 TranslucentTB.exe，工作目录为该目录，不显示窗口。</summary>
        bool Launch(string from, bool unverified)
        {
            // RunFrom is set before starting so Exe resolves inside this folder. It stays set even
            // if the start fails.
            RunFrom = from;
            if (unverified) Code = "TB-09";
            // Starts the executable directly rather than through the shell, with no window,
            // passing Args unchanged.
            process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Exe, Args) {
                UseShellExecute = false, WorkingDirectory = RunFrom, CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
            // A null return is reported as TB-06 with a false result.
            if (process == null) { Failure = "无法启动任务栏组件。"; Code = "TB-06"; Retryable = true; return false; }
            StartedAt = DateTime.Now;
            return true;
        }
    }
}
