/*
 * Keeps the desktop shell the way the settings ask: it hides and restores the desktop icon window
 * on a click or after idle time, animates other windows as they minimize or restore, and starts,
 * retries and repairs a separately run taskbar component. Before the first change it launches
 * ClearDesk.exe with --guard, which waits for this process to exit. Changes are recorded in a JSON
 * recovery file, so after a crash the guard can reset the icons, close the component and restore
 * the top taskbar. Dispose undoes the same changes and deletes the file, which leaves the guard
 * nothing to do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Controls;
using WpfImage = System.Windows.Controls.Image;

namespace ClearDesk
{
    /// <summary>
    /// Apply brings hooks and the taskbar component in line with the current settings, and Tick
    /// drives the component's retry schedule and the idle auto-hide; both act only where the
    /// settings and the current state differ.
    /// </summary>
    public class DesktopServices : IDisposable
    {
        /// <summary>
        /// Serialized whole into the recovery file; it must be written before a change is made, so
        /// the guard always knows what to undo.
        /// </summary>
        private RestoreState restore = new RestoreState();
        private TaskbarService taskbar = new TaskbarService();
        private Animator animator = new Animator();
        private MouseListener listener;
        /// <summary>
        /// Held in a field so the delegate passed to SetWinEventHook stays reachable for as long as
        /// the native hook can call it.
        /// </summary>
        private Native.EventProc eventProc;
        private IntPtr eventHook;
        private bool disposed, autoHidden;
        private string recovery;
        private Process guardian;
        private bool taskbarActive;
        internal bool SkipGuardian;
        private bool taskbarStopped;
        private int taskbarTries;
        /// <summary>
        /// Delays between failed start attempts, indexed by taskbarTries; once all three are used
        /// no retry is scheduled.
        /// </summary>
        internal static readonly int[] TaskbarRetrySeconds = new[] { 60, 5 * 60, 30 * 60 };
        /// <summary>
        /// Short waits used while the component file can't be read, indexed by busyTries: six tries
        /// totalling 60 seconds before the backup directory is tried.
        /// </summary>
        internal static int[] BusyBackoffSeconds = { 1, 2, 4, 8, 15, 30 };
        private string taskbarNotice;
        /// <summary>
        /// DateTime.MaxValue means no retry is pending.
        /// </summary>
        private DateTime taskbarNext = DateTime.MaxValue;
        private int busyTries;
        private Mutex roleMutex;
        private bool roleOwned;
        private bool otherManagerLogged;
        internal string LastTaskbarCode;
        /// <summary>
        /// HeldByClearDesk looks up file holders through this delegate rather than calling
        /// FileLockers.Of directly.
        /// </summary>
        internal static Func<string, List<FileLockers.Holder>> HoldersOf = FileLockers.Of;

        public DesktopServices() { recovery = Path.Combine(Program.Data, "recovery-v11.json"); eventProc = WinEvent; }

        /// <summary>
        /// Runs once per instance; the first call records whether the icon window was visible, so
        /// the guard restores the state from before any change (a missing icon window counts as
        /// visible).
        /// </summary>
        private void EnsureRecovery()
        {
            if (guardian != null || SkipGuardian) return;
            IntPtr icon = Native.Icons();
            restore.IconHandle = icon.ToInt64(); restore.IconsVisible = icon == IntPtr.Zero || Native.IsWindowVisible(icon);
            WriteRecovery();
            guardian = Process.Start(new ProcessStartInfo(Path.Combine(Program.Base, "ClearDesk.exe"),
                "--guard " + Process.GetCurrentProcess().Id + " \"" + recovery + "\"")
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }
        /// <summary>
        /// Writes to a .tmp file and then swaps it in, so the guard never reads a half-written
        /// file; File.Replace needs an existing target, so the first write uses Move instead.
        /// </summary>
        private void WriteRecovery()
        {
            Directory.CreateDirectory(Program.Data);
            string temp = recovery + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(restore));
            if (File.Exists(recovery)) File.Replace(temp, recovery, null); else File.Move(temp, recovery);
        }

        /// <summary>
        /// Can be called repeatedly: each feature is switched on only when it is off and off only
        /// when it is on, so an unchanged setting does nothing.
        /// </summary>
        public void Apply()
        {
            if (Program.Preview) return;
            // The click handler checks the flags again because a click can arrive after Dispose or
            // after the setting has changed.
            if (Program.S.Icons && listener == null) listener = new MouseListener(delegate { if (!disposed && Program.S.Icons) ToggleIcons(); });
            if (!Program.S.Icons && listener != null) { listener.Dispose(); listener = null; RestoreIcons(); }
            if (Program.S.Animation && eventHook == IntPtr.Zero)
            {
                eventHook = Native.SetWinEventHook(Native.EVENT_SYSTEM_MINIMIZESTART, Native.EVENT_SYSTEM_MINIMIZEEND,
                    IntPtr.Zero, eventProc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS);
                // A failed hook leaves eventHook at zero, so the next Apply tries again.
                if (eventHook == IntPtr.Zero) { Program.LogText("无法启用窗口事件监听（最小化动画不可用）。"); Program.Balloon("最小化动画暂不可用", "无法启用窗口事件监听，ClearDesk 其他功能不受影响。"); }
            }
            if (!Program.S.Animation && eventHook != IntPtr.Zero) { Native.UnhookWinEvent(eventHook); eventHook = IntPtr.Zero; animator.Clear(); }
            // Turning the setting off clears the 'stopped by exit' state, so turning it back on
            // can start the component again.
            if (!Program.S.Taskbar) taskbarStopped = false;
            if (Program.S.Taskbar && !taskbarActive && !taskbarStopped) { taskbarTries = 0; StartTaskbar(true); }
            TopTaskbar.Sync();
            // Also runs when a process id is still known without taskbarActive. The recovery file
            // is rewritten with a zero id so the guard does not close a process this instance has
            // let go, and releasing the role lets another instance take over.
            if (!Program.S.Taskbar && (taskbarActive || taskbar.ProcessId != 0))
            {
                taskbar.Dispose(); restore.TaskbarProcessId = 0;
                if (guardian != null) try { WriteRecovery(); } catch (Exception ex) { Program.Log(ex); }
                taskbarActive = false;
                ReleaseTaskbarRole();
            }
        }
        internal bool TaskbarActive { get { return taskbarActive; } }
        /// <summary>已开启但没有运行，且没有挂着重试。</summary>
        internal bool TaskbarGivenUp { get { return !taskbarActive && Program.S.Taskbar && taskbarNext == DateTime.MaxValue && taskbarTries > 0; } }
        internal TaskbarService TaskbarComponentService { get { return taskbar; } }
        internal int BusyTries { get { return busyTries; } }
        /// <summary>
        /// Every path either returns true after Started or leaves taskbarNext set for TickTaskbar:
        /// a retry time, or MaxValue when giving up.
        /// </summary>
        internal bool StartTaskbar(bool first)
        {
            try
            {
                if (!OwnTaskbarRole())
                {
                    // 另一实例已经在管理 TranslucentTB
                    taskbarActive = false; LastTaskbarCode = null;
                    taskbarNext = DateTime.Now.AddSeconds(30); // 让对方退出后本实例能接管
                    if (!otherManagerLogged) { otherManagerLogged = true; Program.LogText("透明任务栏组件由另一个 ClearDesk 管理，本实例不启动也不提示。"); }
                    return false;
                }
                EnsureRecovery();
                // A timeline entry is written only when the start succeeded after busy retries.
                if (taskbar.TryStart()) { Started(busyTries > 0 ? "第 " + busyTries + " 次重试后校验通过并启动" : null); return true; }
                if (taskbar.Busy)
                {
                    // When the service does not name the busy file, the main executable is
                    // assumed.
                    string busyFile = Path.Combine(taskbar.Dir, taskbar.BusyFile ?? "TranslucentTB.exe");
                    // The timeline starts only on the first busy attempt; later attempts add to
                    // it.
                    if (busyTries == 0) TaskbarTimeline.Begin("开始启动透明任务栏组件：" + busyFile + " 读不了（被占用或正在被扫描）");
                    string holders = Holders(busyFile);
                    if (HeldByClearDesk(busyFile))
                    {
                        // 另一个 ClearDesk / 由它启动的 TranslucentTB 正常使用中：视为已启动，不提示
                        TaskbarTimeline.Add("文件由另一个 ClearDesk / 它启动的 TranslucentTB 使用" + holders + "；视为正常，不启动第二份、不提示");
                        busyTries = 0;
                        taskbarActive = false; LastTaskbarCode = null;
                        taskbarNext = DateTime.Now.AddSeconds(30); // 30 秒后再看一次：对方退出时能看到并正常启动
                        return false;
                    }
                    // Example: on the third busy failure busyTries is 2, so the wait is 4 seconds
                    // and busyTries becomes 3.
                    if (busyTries < BusyBackoffSeconds.Length)
                    {
                        int wait = BusyBackoffSeconds[busyTries]; busyTries++;
                        TaskbarTimeline.Add("第 " + busyTries + " 次读取失败" + holders + "；" + wait + " 秒后重试（不提示）");
                        taskbarActive = false; LastTaskbarCode = "TB-04";
                        taskbarNext = DateTime.Now.AddSeconds(wait); return false;
                    }
                    // Reached once all six backoff entries are used: the component is started from
                    // a copy in the run directory instead.
                    TaskbarTimeline.Add("重试 " + busyTries + " 次后仍然读不了" + holders + "；改用备用目录 " + (taskbar.RunDirectory ?? TaskbarComponent.RunDir));
                    if (taskbar.TryStartRunCopy()) { Started("已改用备用目录启动"); return true; }
                    TaskbarTimeline.Add("备用目录也失败：" + taskbar.Failure);
                    // Reset so a later scheduled attempt starts the backoff from 1 second again.
                    busyTries = 0;
                    TaskbarFailed("TranslucentTB 组件文件一直被占用，读不出来（" + Path.GetFileName(busyFile) + "）" + holders + "。这不是文件内容不一致，一般是杀毒软件正在扫描或另一个程序正在使用它。改用备用目录也没有成功：" + taskbar.Failure, true, "TB-04", taskbar.Diag);
                    return false;
                }
                busyTries = 0;
                TaskbarFailed(taskbar.Failure ?? "未知原因", taskbar.Retryable, taskbar.Code, taskbar.Diag);
            }
            catch (Exception ex) { Program.Log(ex); TaskbarFailed(ex.Message, true, "TB-06", null); }
            return false;
        }
        /// <summary>
        /// Resets every failure counter and the last notice, so a later failure gets a fresh retry
        /// schedule and a new balloon.
        /// </summary>
        private void Started(string timeline)
        {
            restore.TaskbarProcessId = taskbar.ProcessId; restore.TaskbarPath = taskbar.Exe; WriteRecovery();
            taskbarActive = true; taskbarNext = DateTime.MaxValue; taskbarNotice = null; taskbarTries = 0;
            if (timeline != null) TaskbarTimeline.Add(timeline + "：" + taskbar.Exe);
            busyTries = 0;
            if (taskbar.Repaired != null) Program.LogText("透明任务栏组件：" + taskbar.Repaired);
            if (taskbar.Code == "TB-09") Program.LogText("透明任务栏组件 [TB-09]：按设置使用了未通过哈希校验的 TranslucentTB（版本相同且签名有效）。");
            if (timeline != null) Program.LogText("透明任务栏组件启动时间线：" + Environment.NewLine + TaskbarTimeline.Text);
        }
        /// <summary>同一台机（同一个数据文件夹）共用一把锁；测试实例各有各的。</summary>
        internal static string RoleName
        {
            get
            {
                // Normal instances share the key "main"; preview and quiet instances use a hash of
                // their lowercased data folder, so they only compete with instances that use the
                // same folder.
                string key = (Program.Preview || Program.QuietRun ? ((uint)(Program.Data ?? "").ToLowerInvariant().GetHashCode()).ToString("x8") : "main");
                return "Local\\ClearDesk.TaskbarManager." + key;
            }
        }
        /// <summary>true：本实例管透明任务栏组件；false：另一个实例在管。</summary>
        internal bool OwnTaskbarRole()
        {
            // WaitOne(0) does not block. An abandoned mutex means the previous owner exited
            // without releasing it, and this instance now owns it.
            if (roleOwned) return true;
            try
            {
                if (roleMutex == null) roleMutex = new Mutex(false, RoleName);
                try { roleOwned = roleMutex.WaitOne(0); } catch (AbandonedMutexException) { roleOwned = true; }
            }
            catch (Exception ex) { Program.Log(ex); roleOwned = true; } // 锁创建失败时按“本实例管”处理，不影响功能
            return roleOwned;
        }
        internal void ReleaseTaskbarRole()
        {
            // Release errors are ignored; the flag is cleared either way, so the next
            // OwnTaskbarRole tries to acquire the mutex again.
            try { if (roleOwned) roleMutex.ReleaseMutex(); } catch { }
            roleOwned = false;
        }
        /// <summary>组件文件正被另一个 ClearDesk 持有（另一个实例或静默实例正常运行）？此时不报错。</summary>
        private static bool HeldByClearDesk(string path)
        {
            try
            {
                int me = Process.GetCurrentProcess().Id;
                List<FileLockers.Holder> holders = HoldersOf(path);
                // True only when at least one holder exists and every holder is another process
                // whose path or name matches ClearDesk or TranslucentTB; an empty list or any
                // lookup error gives false.
                return holders.Count > 0 && holders.All(h => h.Pid != me && (Path.GetFileName(h.Path).Equals("ClearDesk.exe", StringComparison.OrdinalIgnoreCase)
                    || Path.GetFileName(h.Path).Equals("TranslucentTB.exe", StringComparison.OrdinalIgnoreCase)
                    || h.Name.StartsWith("ClearDesk", StringComparison.OrdinalIgnoreCase) || h.Name.StartsWith("TranslucentTB", StringComparison.OrdinalIgnoreCase)));
            }
            catch { return false; }
        }
        /// <summary>
        /// Returns text to append to log and balloon messages, with an explanation when no holder
        /// is found and an empty string if the lookup throws.
        /// </summary>
        private static string Holders(string path)
        {
            try { List<FileLockers.Holder> holders = FileLockers.Of(path); return holders.Count == 0 ? "（未查到占用它的进程；可能是系统或安全软件的驱动在扫描）" : "（占用者：" + string.Join("；", holders.Select(h => h.ToString()).ToArray()) + "）"; }
            catch { return ""; }
        }
        private void TaskbarFailed(string why, bool retry, string code, string diag)
        {
            taskbarActive = false;
            LastTaskbarCode = code;
            Program.LogText("透明任务栏组件未启动" + (code != null ? " [" + code + "]" : "") + "：" + why + (diag != null ? Environment.NewLine + diag.TrimEnd() : ""));
            // Example: the first retryable failure waits 60 seconds, the second 300, the third
            // 1800; the fourth, or any non-retryable one, sets MaxValue. taskbarTries is
            // incremented even for non-retryable failures.
            if (retry && taskbarTries < TaskbarRetrySeconds.Length) taskbarNext = DateTime.Now.AddSeconds(TaskbarRetrySeconds[taskbarTries]);
            else taskbarNext = DateTime.MaxValue;
            taskbarTries++;
            // The balloon is shown only when the reason text differs from the last one, so the
            // same failure on retry does not notify again.
            if (taskbarNotice != why) { taskbarNotice = why; Program.Balloon(BalloonTitle(code), why + "\nClearDesk 其他功能不受影响，稍后会自动重试。点这里打开日志；托盘菜单里有“修复透明任务栏组件”。", Program.OpenLog); }
        }
        internal static string BalloonTitle(string code)
        {
            switch (code)
            {
                case "TB-04": return "透明任务栏暂不可用：组件文件被占用 [TB-04]";
                case "TB-03": return "透明任务栏暂不可用：组件文件内容与出厂清单不一致 [TB-03]";
                case "TB-02": return "透明任务栏暂不可用：组件文件缺失 [TB-02]";
                case "TB-07": return "透明任务栏未启动：已有其他 TranslucentTB 在运行 [TB-07]";
                default: return "透明任务栏暂不可用" + (code != null ? " [" + code + "]" : "");
            }
        }
        private void TickTaskbar()
        {
            if (!Program.S.Taskbar) return;
            // After the component exits it is not restarted: taskbarStopped blocks retries until
            // the setting is switched off and on again or a repair succeeds.
            if (taskbarActive && taskbar.Exited)
            {
                int code = taskbar.ExitCode;
                taskbarActive = false; taskbarStopped = true; restore.TaskbarProcessId = 0;
                try { WriteRecovery(); } catch { }
                if (code != 0)
                {
                    // 启动后立刻退出。常见原因：资源管理器里还留着旧版 TranslucentTB 的组件。
                    if ((DateTime.Now - taskbar.StartedAt).TotalSeconds < 30)
                    {
                        string why = "TranslucentTB 启动后马上自己退出了（退出码 " + code + "）。常见原因：资源管理器里还留着旧版 TranslucentTB 的组件（比如刚卸载的商店版），它会弹出“已更新，请重启 Windows”。请注销或重启电脑后再开启。";
                        string lines = null; try { lines = TaskbarComponent.Running(taskbar.RunFrom ?? taskbar.Dir); } catch { }
                        LastTaskbarCode = "TB-08";
                        Program.LogText("透明任务栏组件未保持运行 [TB-08]：" + why + (string.IsNullOrEmpty(lines) ? "" : Environment.NewLine + lines.TrimEnd()));
                        Program.Balloon("透明任务栏没有启动 [TB-08]", why, Program.OpenLog);
                        return;
                    }
                }
                Program.LogText("透明任务栏组件已被结束，ClearDesk 不会自动重新拉起；在设置里关闭再打开即可恢复。");
                return;
            }
            // taskbarNext is cleared before the call, so StartTaskbar is the only place that
            // schedules the next attempt.
            if (!taskbarActive && !taskbarStopped && DateTime.Now >= taskbarNext) { taskbarNext = DateTime.MaxValue; StartTaskbar(false); }
        }

        /// <summary>
        /// Repairs the component files, checks them again and, if they pass while the setting is on
        /// and nothing runs, starts the component; returns the report that is also written to the
        /// log.
        /// </summary>
        internal string RepairTaskbar()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                ComponentPack pack = taskbar.PackSource();
                string cache = taskbar.CacheDir ?? TaskbarComponent.CacheDir;
                sb.AppendLine("修复前：");
                sb.Append(TaskbarComponent.Describe(taskbar.Dir, cache, pack, false));
                string detail = null; string copy;
                // A pack that passes its self-check is extracted straight into the install folder;
                // otherwise TaskbarComponent.Repair chooses the source and reports through detail.
                if (pack != null && pack.SelfCheck())
                {
                    try { TaskbarComponent.ExtractMissingOrWrong(pack, taskbar.Dir); detail = "已从 出厂副本（taskbar-factory.zip）重新释放组件到安装文件夹。"; }
                    catch (Exception ex) { detail = "写入安装文件夹失败（" + ex.Message + "），改用每用户副本。"; }
                }
                else TaskbarComponent.Repair(taskbar.Dir, cache, pack, out detail);
                // 修完立刻重跑一遍状态判断，不让界面显示过时结果
                ComponentCheck after = TaskbarComponent.Ensure(taskbar.Dir, cache, pack, taskbar.AllowUnverified(), taskbar.RunDirectory ?? TaskbarComponent.RunDir, out copy);
                sb.AppendLine(); sb.AppendLine("修复过程：" + (detail ?? "没有可用的出厂副本或备份，无法重新释放。") + (copy != null ? " " + copy : ""));
                // The directory in use is shown only when it differs from the install folder,
                // ignoring case and a trailing backslash.
                sb.AppendLine("修复后：" + after.Code + " " + after.Text + (after.Dir != null && !string.Equals(after.Dir.TrimEnd('\\'), taskbar.Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ? "（使用 " + after.Dir + "）" : ""));
                if (after.Ok && Program.S.Taskbar && !taskbarActive)
                {
                    // Counters and the last notice are cleared so this manual start gets a full
                    // retry schedule and a new balloon.
                    taskbarStopped = false; taskbarTries = 0; taskbarNotice = null;
                    sb.AppendLine(StartTaskbar(false) ? "透明任务栏已启动。" : "组件已修好，但启动没有成功：" + taskbar.Failure + (taskbar.Code != null ? " [" + taskbar.Code + "]" : ""));
                }
                else if (after.Ok && !Program.S.Taskbar) sb.AppendLine("组件已修好。在设置里打开“透明任务栏”即可使用。");
                if (!after.Ok) sb.AppendLine("仍然不一致：请把 errors.log（托盘/通知里点“打开日志”）发给开发者。");
            }
            catch (Exception ex) { Program.Log(ex); sb.AppendLine("修复时出错：" + ex.Message); }
            string text = sb.ToString();
            Program.LogText("修复透明任务栏组件：" + Environment.NewLine + text.TrimEnd());
            return text;
        }

        public void MarkTopTaskbar(bool hidden)
        {
            // Unhiding when nothing was recorded as hidden returns early, so the guard is not
            // started just to store false.
            if (Program.Preview || disposed || (!hidden && !restore.TopTaskbarHidden)) return;
            EnsureRecovery(); restore.TopTaskbarHidden = hidden; WriteRecovery();
        }
        public void ToggleIcons() { IntPtr icon = Native.Icons(); if (icon != IntPtr.Zero) SetIcons(!Native.IsWindowVisible(icon), false); }
        /// <summary>
        /// The recovery file is written before the window is shown or hidden. autoHidden is set
        /// only for automatic hides, so Tick re-shows only icons that it hid itself.
        /// </summary>
        public void SetIcons(bool visible, bool automatic = false)
        {
            if (Program.Preview) return; IntPtr icon = Native.Icons(); if (icon == IntPtr.Zero) return;
            EnsureRecovery(); restore.IconsChanged = true; restore.IconHandle = icon.ToInt64(); WriteRecovery();
            Native.ShowWindow(icon, visible ? Native.SW_SHOW : Native.SW_HIDE); autoHidden = !visible && automatic;
        }
        private void RestoreIcons()
        {
            // Does nothing unless SetIcons changed the icons; restores the visibility recorded by
            // the first EnsureRecovery.
            if (!restore.IconsChanged) return; IntPtr icon = Native.Icons();
            if (icon != IntPtr.Zero) Native.ShowWindow(icon, restore.IconsVisible ? Native.SW_SHOW : Native.SW_HIDE);
            restore.IconsChanged = false; autoHidden = false; WriteRecovery();
        }
        public void Tick()
        {
            // Taskbar errors are logged and do not stop the idle check below.
            if (disposed) return; try { TickTaskbar(); } catch (Exception ex) { Program.Log(ex); }
            if (!Program.S.Icons || !Program.S.AutoHide) return;
            Native.LASTINPUT input = new Native.LASTINPUT { size = (uint)Marshal.SizeOf(typeof(Native.LASTINPUT)) };
            if (!Native.GetLastInputInfo(ref input)) return;
            // The unchecked subtraction keeps the result right when the tick counter wraps: with
            // TickCount 100 and an input time of 4294967200, (int) gives -96 and the idle time is
            // 196 ms.
            uint idle = unchecked((uint)(Environment.TickCount - (int)input.time));
            // IdleSeconds is in seconds and idle in milliseconds; 60 seconds means an idle time
            // above 60000 ms.
            if (idle > Program.S.IdleSeconds * 1000)
            {
                IntPtr icon = Native.Icons();
                if (icon != IntPtr.Zero && Native.IsWindowVisible(icon)) SetIcons(false, true);
            }
            else if (autoHidden && Program.S.RestoreOnInput) SetIcons(true, false);
        }

        /// <summary>
        /// Called by the hook out of context; the work is moved to the UI dispatcher because the
        /// animation creates WPF windows. Restore events are ignored when restore animation is off.
        /// </summary>
        private void WinEvent(IntPtr hook, uint evt, IntPtr h, int obj, int child, uint thread, uint time)
        {
            if (disposed || h == IntPtr.Zero || !Program.S.Animation) return;
            if (evt == Native.EVENT_SYSTEM_MINIMIZEEND && !Program.S.RestoreAnimation) return;
            Program.App.Dispatcher.BeginInvoke((Action)delegate { if (!disposed) animator.CaptureAndPlay(h, evt == Native.EVENT_SYSTEM_MINIMIZEEND); });
        }

        public void Dispose()
        {
            if (disposed) return; disposed = true;
            if (listener != null) listener.Dispose();
            if (eventHook != IntPtr.Zero) Native.UnhookWinEvent(eventHook);
            animator.Clear(); RestoreIcons();
            taskbar.Dispose();
            try { TopTaskbar.Stop(); } catch { }
            if (File.Exists(recovery)) File.Delete(recovery);
            if (guardian != null) guardian.Dispose();
        }

        public static void Guard(string[] args)
        {
            if (args.Length != 3) return; int owner; if (!int.TryParse(args[1], out owner)) return;
            try { using (Process process = Process.GetProcessById(owner)) process.WaitForExit(); } catch { }
            string file = args[2];
            try
            {
                if (!File.Exists(file)) return; RestoreState state = new JavaScriptSerializer().Deserialize<RestoreState>(File.ReadAllText(file));
                if (state.IconsChanged) { IntPtr icon = Native.Icons(); if (icon != IntPtr.Zero) Native.ShowWindow(icon, state.IconsVisible ? Native.SW_SHOW : Native.SW_HIDE); }
                TaskbarService.CloseOwned(state.TaskbarProcessId, state.TaskbarPath);
                if (state.TopTaskbarHidden) TopTaskbar.Restore();
                File.Delete(file);
            }
            catch { }
        }
    }

    /// <summary>
    /// Rect is in device-independent units, converted from screen pixels at capture time.
    /// </summary>
    public class Snapshot { public BitmapSource Image; public Rect Rect; }
    /// <summary>
    /// Captures a window as it starts to minimize, caches the picture by handle and plays it
    /// shrinking toward the bottom centre of the work area; a restore plays the cached picture
    /// backwards.
    /// </summary>
    public class Animator
    {
        private Dictionary<IntPtr, Snapshot> cache = new Dictionary<IntPtr, Snapshot>();
        private List<Window> overlays = new List<Window>();
        private bool capturing; private int generation;

        /// <summary>
        /// Raising generation makes any capture still running discard its result; overlays are
        /// copied first because closing one removes it from the list.
        /// </summary>
        public void Clear() { generation++; cache.Clear(); foreach (Window overlay in overlays.ToArray()) overlay.Close(); overlays.Clear(); }

        public async void CaptureAndPlay(IntPtr h, bool reverse)
        {
            // A restore replays the cache and never captures. Only one capture runs at a time, and
            // further minimize events are dropped until it ends.
            if (reverse) { Play(h, true); return; } if (capturing) return;
            uint owner; Native.GetWindowThreadProcessId(h, out owner);
            if (h == IntPtr.Zero || owner == (uint)Process.GetCurrentProcess().Id) return;
            // Desktop and taskbar shell windows are not animated.
            string name = Native.Class(h); if (name == "Progman" || name == "WorkerW" || name == "Shell_TrayWnd") return;
            Native.RECT bounds; if (!Native.GetWindowRect(h, out bounds)) return;
            int width = bounds.R - bounds.L, height = bounds.B - bounds.T;
            // Windows smaller than 100x80 or larger than 4500x3000 pixels are skipped.
            if (width < 100 || height < 80 || width > 4500 || height > 3000) return;
            capturing = true; int epoch = generation;
            try
            {
                // Capture runs off the UI thread. A failed PrintWindow returns null, and the
                // result is frozen so the UI thread can use it.
                BitmapSource bitmap = await Task.Run(delegate
                {
                    using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(width, height))
                    {
                        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(image))
                        {
                            IntPtr hdc = g.GetHdc(); try { if (!Native.PrintWindow(h, hdc, Native.PW_RENDERFULLCONTENT)) return null; }
                            finally { g.ReleaseHdc(hdc); }
                        }
                        // GetHbitmap creates a GDI object, which is deleted once the BitmapSource
                        // is made.
                        IntPtr result = image.GetHbitmap(); try
                        {
                            BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(result, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(width, height));
                            source.Freeze(); return source;
                        }
                        finally { Native.DeleteObject(result); }
                    }
                });
                // The result is dropped if Clear ran meanwhile or the animation setting was turned
                // off.
                if (bitmap != null && epoch == generation && Program.S.Animation)
                {
                    // Once the cache holds four entries it is emptied before adding, so it never
                    // grows past four.
                    if (cache.Count > 3) cache.Clear();
                    Window first = Program.App.Windows.OfType<Window>().FirstOrDefault();
                    PresentationSource source = first == null ? null : PresentationSource.FromVisual(first);
                    // Pixels are converted with the DPI scale of the first app window: at 150% M11
                    // is about 0.667, so a 1500-pixel-wide window becomes 1000 units.
                    double dx = source == null ? 1 : source.CompositionTarget.TransformFromDevice.M11, dy = source == null ? 1 : source.CompositionTarget.TransformFromDevice.M22;
                    cache[h] = new Snapshot { Image = bitmap, Rect = new Rect(bounds.L * dx, bounds.T * dy, width * dx, height * dy) };
                    Play(h, false);
                }
            }
            catch (Exception ex) { Program.Log(ex); }
            finally { capturing = false; }
        }

        public void Play(IntPtr h, bool reverse)
        {
            // At most two overlays play at once; a handle with no snapshot is not animated.
            Snapshot snapshot; if (!cache.TryGetValue(h, out snapshot) || overlays.Count > 1) return;
            Rect work = SystemParameters.WorkArea; Rect source = snapshot.Rect;
            // Target point: the middle of the work area, 25 units above its bottom edge.
            double endX = work.Left + work.Width / 2, endY = work.Bottom - 25;
            // The overlay covers both the source rectangle and the target. For source (100,100)
            // 800x600 and a work area of 1920x1040: endX 960, endY 1015, so the overlay is at
            // (100,100) with size 900x955.
            double left = Math.Min(source.Left, endX - 40), top = Math.Min(source.Top, endY);
            double width = Math.Max(source.Right, endX + 40) - left, height = Math.Max(source.Bottom, endY + 40) - top;
            Window window = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Topmost = true, Left = left, Top = top, Width = width, Height = height, IsHitTestVisible = false };
            Canvas canvas = new Canvas(); window.Content = canvas; List<WpfImage> images = new List<WpfImage>();
            const int slices = 40;
            for (int i = 0; i < slices; i++)
            {
                // Integer division spreads any remainder: 600 pixels become 40 strips of 15 rows
                // each.
                int y1 = i * snapshot.Image.PixelHeight / slices, y2 = (i + 1) * snapshot.Image.PixelHeight / slices;
                CroppedBitmap crop = new CroppedBitmap(snapshot.Image, new Int32Rect(0, y1, snapshot.Image.PixelWidth, y2 - y1));
                WpfImage image = new WpfImage { Source = crop, Stretch = Stretch.Fill }; canvas.Children.Add(image); images.Add(image);
            }
            overlays.Add(window); window.Show();
            // Tool window, no-activate and transparent styles keep the overlay out of Alt+Tab,
            // stop it from taking focus and let mouse input pass through.
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle; Native.SetLong(hwnd, Native.GWL_EXSTYLE, new IntPtr(Native.GetLong(hwnd, Native.GWL_EXSTYLE).ToInt64() | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TRANSPARENT));
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            Stopwatch watch = Stopwatch.StartNew();
            timer.Tick += delegate
            {
                // p runs from 0 to 1 over AnimationMs; reversing swaps the direction.
                double p = Math.Min(1, watch.Elapsed.TotalMilliseconds / Program.S.AnimationMs), q = reverse ? 1 - p : p;
                // Smoothstep easing: q = 0.25 gives 0.15625 and q = 0.5 gives 0.5.
                double e = q * q * (3 - 2 * q);
                for (int i = 0; i < slices; i++)
                {
                    // The exponent drops from 1.6 for the top strip to 0.625 for the bottom one;
                    // since e is at most 1, lower strips reach the target sooner, which gives the
                    // funnel shape.
                    double bias = (double)i / slices; double c = Math.Pow(e, Math.Max(.3, 1.6 - bias));
                    // Each strip narrows from the source width to 46 units while its centre moves
                    // from the window centre to endX.
                    double w = source.Width * (1 - c) + 46 * c;
                    double x = source.Left + source.Width / 2 + ((endX - (source.Left + source.Width / 2)) * c), y = (source.Top + bias * source.Height) * (1 - e) + (endY + bias * 8) * e;
                    // Height shrinks from one strip's share to about 1.2 units, but never below
                    // 0.7.
                    WpfImage image = images[i]; image.Width = w; image.Height = Math.Max(.7, source.Height / slices * (1 - e) + .2 * e + 1);
                    Canvas.SetLeft(image, x - left - w / 2); Canvas.SetTop(image, y - top);
                }
                // Opacity drops to 0.75 at the end, and the window closes on the frame where p
                // reaches 1.
                window.Opacity = 1 - .25 * e; if (p >= 1) { timer.Stop(); overlays.Remove(window); window.Close(); }
            };
            // Covers windows closed by Clear as well, so their timer stops and the list stays
            // correct.
            window.Closed += delegate { timer.Stop(); overlays.Remove(window); }; timer.Start();
        }
    }
}
