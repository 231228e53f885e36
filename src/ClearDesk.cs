/*
 * DesktopKeeper lifts the app's widget windows to topmost when the desktop becomes the foreground
 * window, and drops them back to the bottom of the z-order when another program takes the
 * foreground. Changes are detected by a WinEvent foreground hook, and a 400 ms dispatcher poll
 * catches any change the hook misses. WidgetCatalog lists the widget kinds and reads the
 * "--new-widget" argument. DesktopMenu and ModernMenu write per-user registry verbs for the
 * classic desktop and file context menus, and manage the Windows 11 packaged menu through
 * PowerShell scripts. InstancePipe forwards a second launch's arguments over a per-user named pipe
 * to the running instance's UI dispatcher.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace ClearDesk
{
    static class DesktopKeeper
    {
        /// <summary>
        /// SetWindowPos flags that Raise and Lower combine so that only z-order and topmost state
        /// change. Position and size are ignored, the window is not activated, and owner windows
        /// are not reordered.
        /// </summary>
        const uint SWP_NOSIZE = 1;
        const uint SWP_NOMOVE = 2;
        const uint SWP_NOACTIVATE = 16;
        const uint SWP_NOOWNERZORDER = 512;

        /// <summary>
        /// Kept in a static field so the delegate stays reachable while the native hook refers to
        /// it. Start also treats a non-null value as "already started", and Stop clears it.
        /// </summary>
        static Native.EventProc callback;
        static IntPtr hook;
        /// <summary>
        /// Collapses a burst of foreground events into one queued Update. The hook callback sets
        /// it, and the queued dispatcher work clears it before it calls Update.
        /// </summary>
        static bool queued;
        /// <summary>
        /// Running counts of Raise() and Lower() calls; each call adds one.
        /// </summary>
        internal static int Raises;
        internal static int Lowers;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr h, uint cmd);

        /// <summary>
        /// Set to true by Raise() and to false by Lower(). It picks Poll's branch and decides
        /// whether Update may lower.
        /// </summary>
        internal static bool Raised { get; private set; }

        internal static void Start()
        {
            // A second Start is ignored until Stop resets callback, so only one hook and one timer
            // exist at a time.
            if (callback != null) return;
            callback = (h, evt, w, obj, child, thread, time) =>
            {
                // Skips the event if an update is already pending or there is no App dispatcher.
                // Otherwise Update runs later at Input priority on the UI thread, where the WPF
                // windows can be touched.
                if (queued || Program.App == null) return;
                queued = true;
                Program.App.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    queued = false;
                    Update();
                }));
            };
            // Both event bounds are the same, so only foreground changes arrive. A process id and
            // thread id of zero take events from every process.
            hook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, callback, 0, 0, Native.WINEVENT_OUTOFCONTEXT); // 前台窗口变化
            poll = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
            // Any exception in Poll is logged and stops the timer, so the fallback scan stays off
            // until Stop and Start create a new one.
            poll.Tick += (a, b) => { try { Poll(); } catch (Exception e) { Program.Log(e); poll.Stop(); } };
            poll.Start();
        }

        internal static bool Hooked { get { return hook != IntPtr.Zero; } }
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        static System.Windows.Threading.DispatcherTimer poll;
        /// <summary>
        /// Replaceable delegate that Poll and Update read instead of calling GetForegroundWindow
        /// directly.
        /// </summary>
        internal static Func<IntPtr> Foreground = Native.GetForegroundWindow;

        /// <summary>
        /// Finds the desktop by the "Progman" class. A zero result makes Poll return without doing
        /// anything.
        /// </summary>
        internal static IntPtr DesktopWindow() { return FindWindow("Progman", null); }

        // 兜底扫描：万一哪个事件漏了
        internal static void Poll()
        {
            IntPtr desk = DesktopWindow();
            if (desk == IntPtr.Zero) return;
            // When not raised, it only raises if the desktop is in the foreground and a widget that
            // applies has actually fallen below the desktop window in the z-order.
            if (!Raised)
            {
                if (IsDesktop(Foreground()) == true && AnyBelow(desk)) Raise();
            }
            else
            {
                // A null result (taskbar, menus, this app's own windows) leaves the widgets
                // raised.
                IntPtr f = Foreground();
                bool? fd = IsDesktop(f);
                // Lowers only when fewer than 3 windows lie below Progman. For example, if Below
                // returns 2 handles and the foreground class is not on any list, Lower runs; with
                // 3 or more handles the widgets stay raised.
                if (fd == false && Below(desk).Count < 3) Lower(f);
            }
        }

        internal static bool AnyBelow(IntPtr desk)
        {
            // Each handle below the desktop is collected once, so each widget check is a set
            // lookup rather than a new z-order walk.
            HashSet<IntPtr> below = Below(desk);
            // ToArray iterates a copy, so windows opened or closed during the loop do not change
            // this pass.
            foreach (var w in Program.OpenWindows.ToArray())
            {
                if (!Applies(w)) continue;
                IntPtr h = new WindowInteropHelper(w).Handle;
                if (h != IntPtr.Zero && below.Contains(h)) return true;
            }
            return false;
        }

        internal static void Stop()
        {
            // Stops the timer before unhooking, then clears callback last so that Start can run
            // again afterwards.
            if (poll != null) { poll.Stop(); poll = null; }
            if (hook != IntPtr.Zero) { Native.UnhookWinEvent(hook); hook = IntPtr.Zero; }
            callback = null;
        }

        static bool Applies(GlassWindow w)
        {
            // Uses the same exclusions as Raise() and also requires a visible window. Unlike
            // Raise(IntPtr), it does not skip windows already marked DesktopLayer.
            return !w.WasClosed && w.IsVisible && !(w is DockWindow) && !(w is LaunchpadWindow) && !w.Topmost;
        }

        internal static void Update()
        {
            try
            {
                // If the desktop is in front, Raise(f) lifts windows only when one is minimized or
                // buried. If a normal app is in front, it lowers only when something is currently
                // raised.
                IntPtr f = Foreground();
                bool? fd = IsDesktop(f);
                if (fd == true) Raise(f);
                else if (fd == false && Raised) Lower(f);  // null：不动
            }
            catch (Exception e) { Program.Log(e); }
        }

        // h 下面整条 z 序链
        internal static HashSet<IntPtr> Below(IntPtr h)
        {
            var set = new HashSet<IntPtr>();
            IntPtr p = h;
            // Follows GW_HWNDNEXT from h, so h itself is never in the set. The walk stops at the
            // end of the chain or after 5000 handles, whichever comes first.
            for (int i = 0; i < 5000; i++)
            {
                p = GetWindow(p, Native.GW_HWNDNEXT);
                if (p == IntPtr.Zero) break;
                set.Add(p);
            }
            return set;
        }

        internal static void Raise(IntPtr desktop)
        {
            // Here desktop is the foreground handle, which may be a WorkerW window rather than
            // Progman.
            HashSet<IntPtr> below = Below(desktop);
            bool found = false;
            foreach (var w in Program.OpenWindows.ToArray())
            {
                // Windows already marked DesktopLayer are ignored, so a desktop that is already
                // lifted does not trigger another Raise() by itself.
                if (w.WasClosed || w is DockWindow || w is LaunchpadWindow || w.Topmost || w.DesktopLayer) continue;
                // Restoring a minimized window counts as a reason to raise even when it is not
                // below the desktop.
                if (w.WindowState == WindowState.Minimized) { w.WindowState = WindowState.Normal; found = true; }
                IntPtr h = new WindowInteropHelper(w).Handle;
                if (h != IntPtr.Zero && w.IsVisible && below.Contains(h)) found = true;
            }
            // One buried or restored window is enough to re-apply Raise() to every eligible
            // window, not just the one that was found.
            if (found) Raise();
        }

        // 把相关窗口（不含 Dock、启动台和本身置顶的窗口）抬到桌面图标之上，并打上 DesktopLayer 标记
        internal static void Raise()
        {
            // Raised is set before the loop, so it is true even if no window qualifies.
            Raised = true;
            Raises++;
            foreach (var w in Program.OpenWindows.ToArray())
            {
                if (w.WasClosed || w is DockWindow || w is LaunchpadWindow || w.Topmost) continue;
                // The window is restored before the visibility check, so a window that was
                // minimized can still be lifted in the same pass.
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                if (!w.IsVisible) continue;
                IntPtr h = new WindowInteropHelper(w).Handle;
                if (h == IntPtr.Zero) continue;
                // The mark records which windows this code made topmost, so Lower undoes only
                // those and leaves windows that are topmost by themselves alone.
                w.DesktopLayer = true;
                Native.SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
            }
        }

        // 取消抬升：把带 DesktopLayer 标记的窗口取消置顶并放回 z 序底部
        internal static void Lower(IntPtr foreground)
        {
            // Lower resets the flag and counts even when no window carries the mark.
            Raised = false;
            Lowers++;
            foreach (var w in Program.OpenWindows.ToArray())
            {
                if (!w.DesktopLayer) continue;
                // The mark is cleared before the closed check, so closed windows do not keep a
                // stale mark.
                w.DesktopLayer = false;
                if (w.WasClosed) continue;
                IntPtr h = new WindowInteropHelper(w).Handle;
                if (h == IntPtr.Zero) continue;
                // Topmost is cleared first, then the second call sends the window to the bottom of
                // the z-order, behind other programs' windows.
                Native.SetWindowPos(h, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
                Native.SetWindowPos(h, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
            }
        }

        // 桌面窗口返回 true；任务栏、右键菜单（#32768）、通知中心、托盘溢出区和本程序的 WPF 窗口返回 null；其余返回 false。
        internal static bool? IsDesktop(IntPtr h)
        {
            // Class names are compared exactly and case-sensitively. A zero handle counts as
            // "leave alone", not as the desktop.
            if (h == IntPtr.Zero) return null;
            string cls = Native.Class(h);
            if (cls == "WorkerW" || cls == "Progman") return true;
            if (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd" || cls == "#32768" || cls == "NotifyIconOverflowWindow" || cls == "TopLevelWindowForOverflowXamlIsland" || cls == "XamlExplorerHostIslandWindow") return null;
            if (HwndSource.FromHwnd(h) != null) return null; // 本程序的 WPF 窗口
            return false;
        }
    }

    static class WidgetCatalog
    {
        /// <summary>
        /// Maps each kind key to its display label. The array order also sets the two-digit
        /// numbering of the desktop submenu items in DesktopMenu.Register.
        /// </summary>
        public static readonly KeyValuePair<string, string>[] Kinds = new[]
        {
            new KeyValuePair<string, string>("note", "便签"),
            new KeyValuePair<string, string>("box", "桌面收纳格"),
            new KeyValuePair<string, string>("clock", "时钟"),
            new KeyValuePair<string, string>("weather", "天气"),
            new KeyValuePair<string, string>("music", "音乐"),
            new KeyValuePair<string, string>("calendar", "日历"),
            new KeyValuePair<string, string>("almanac", "黄历 / 农历"),
            new KeyValuePair<string, string>("performance", "性能"),
            new KeyValuePair<string, string>("quick", "快捷控制"),
            new KeyValuePair<string, string>("todo", "待办清单"),
            new KeyValuePair<string, string>("countdown", "倒计时 / 番茄钟"),
            new KeyValuePair<string, string>("schedule", "日程"),
            new KeyValuePair<string, string>("clipboard", "剪贴板历史"),
            new KeyValuePair<string, string>("netspeed", "网速流量"),
            new KeyValuePair<string, string>("launcher", "快捷启动"),
            new KeyValuePair<string, string>("album", "图片相册"),
            new KeyValuePair<string, string>("sunair", "日出日落 / 空气质量"),
            new KeyValuePair<string, string>("folder", "文件夹映射"),
            new KeyValuePair<string, string>("battery", "设备电量")
        };

        public static bool IsKnown(string kind)
        {
            // Exact, case-sensitive match against the keys; null is rejected.
            return kind != null && Kinds.Any(k => k.Key == kind);
        }

        /// <summary>
        /// Reads only the value after the first "--new-widget". For example, {"--new-widget", "
        /// Clock "} becomes "clock". A missing value or an unknown kind returns null.
        /// </summary>
        public static string Requested(string[] args)
        {
            if (args == null) return null;
            int i = Array.IndexOf(args, "--new-widget");
            if (i < 0 || i + 1 >= args.Length) return null;
            string kind = (args[i + 1] ?? "").Trim().ToLowerInvariant();
            return IsKnown(kind) ? kind : null;
        }
    }

    static class DesktopMenu
    {
        public const string DefaultRoot = @"Software\Classes\DesktopBackground\Shell\ClearDesk";
        public const string Title = "ClearDesk 新建组件";

        public static string Command(string exe, string kind)
        {
            // The exe path is quoted so paths with spaces work. The kind stays unquoted because
            // catalog keys have no spaces.
            return "\"" + exe + "\" --new-widget " + kind;
        }

        // 开关的真实语义：系统右键菜单里有没有这个注册表项
        public static void Sync()
        {
            try
            {
                // Preview runs never touch the registry.
                if (Program.Preview) return;
                // The setting is applied in both directions each time, so the registry follows the
                // current value instead of only adding entries.
                if (Program.S.DesktopMenu)
                {
                    Register(Path.Combine(Program.Base, "ClearDesk.exe"));
                    RegisterPin(Path.Combine(Program.Base, "ClearDesk.exe"));
                }
                else
                {
                    Unregister();
                    UnregisterPin();
                }
                // 现代菜单（Windows 11）是系统注册的 IExplorerCommand，右键菜单关了它一定不在
                ModernMenu.SetVisible(Program.S.DesktopMenu && Program.S.ModernMenu);
            }
            catch (Exception e) { Program.Log(e); }
        }

        public const string ClassesRoot = @"Software\Classes";
        public const string PinVerb = "ClearDeskPinLaunchpad";
        public const string PinTitle = "固定到启动台";

        /// <summary>
        /// Passes the clicked item's path as "%1", quoted, after "--pin-launchpad".
        /// </summary>
        public static string PinCommand(string exe)
        {
            return "\"" + exe + "\" --pin-launchpad \"%1\"";
        }

        public static void RegisterPin(string exe, string classes = ClassesRoot)
        {
            // Adds the same verb for "*" and "Directory" under the classes root, so the pin entry
            // appears for files and folders. The classes parameter lets another root be written
            // instead.
            foreach (string target in new[] { "*", "Directory" })
            {
                string root = classes + @"\" + target + @"\shell\" + PinVerb;
                using (var k = Registry.CurrentUser.CreateSubKey(root))
                {
                    k.SetValue("MUIVerb", PinTitle);
                    k.SetValue("Icon", "\"" + exe + "\",0");
                }
                using (var k = Registry.CurrentUser.CreateSubKey(root + @"\command"))
                {
                    k.SetValue("", PinCommand(exe));
                }
            }
        }

        public static void UnregisterPin(string classes = ClassesRoot)
        {
            // throwOnMissingSubKey false lets a missing verb pass quietly, so this can run when
            // nothing was registered.
            foreach (string target in new[] { "*", "Directory" })
                Registry.CurrentUser.DeleteSubKeyTree(classes + @"\" + target + @"\shell\" + PinVerb, throwOnMissingSubKey: false);
        }

        public static void Register(string exe, string root = DefaultRoot)
        {
            // Deletes the whole tree first so that items from an earlier, different catalog do not
            // linger.
            Unregister(root);
            using (var key = Registry.CurrentUser.CreateSubKey(root))
            {
                key.SetValue("MUIVerb", Title);
                key.SetValue("Icon", "\"" + exe + "\",0");
                // An empty SubCommands value, together with the shell subkey written below, makes
                // the entry a cascading submenu.
                key.SetValue("SubCommands", "");
            }
            int order = 1;
            foreach (var kind in WidgetCatalog.Kinds)
            {
                // The two-digit prefix gives key names 01note through 19battery, so their name
                // order matches the catalog order.
                string item = root + @"\shell\" + (order++).ToString("00") + kind.Key;
                using (var key = Registry.CurrentUser.CreateSubKey(item))
                {
                    key.SetValue("MUIVerb", kind.Value);
                    key.SetValue("Icon", "\"" + exe + "\",0");
                    // Only the "box" item gets a CommandFlags DWORD.
                    if (kind.Key == "box") key.SetValue("CommandFlags", 0x40, RegistryValueKind.DWord);
                }
                using (var key = Registry.CurrentUser.CreateSubKey(item + @"\command"))
                {
                    key.SetValue("", Command(exe, kind.Key));
                }
            }
        }

        public static void Unregister(string root = DefaultRoot)
        {
            Registry.CurrentUser.DeleteSubKeyTree(root, throwOnMissingSubKey: false);
        }

        public static bool IsRegistered(string root = DefaultRoot)
        {
            // Reports only whether the root key exists, not whether its items or commands are
            // complete.
            using (var key = Registry.CurrentUser.OpenSubKey(root))
                return key != null;
        }
    }

    // 现代右键菜单：安装的 MSIX 是 IExplorerCommand 动态 Verb。
    static class ModernMenu
    {
        /// <summary>
        /// Package identity name matched in InstalledLocation.
        /// </summary>
        public const string PackageName = "ClearDesk.ShellMenu";

        public enum State { Off, On, Moved }

        public static void SetVisible(bool visible)
        {
            // Stores a DWORD 1 or 0 under HKCU\Software\ClearDesk\ModernMenu.
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\ClearDesk"))
                k.SetValue("ModernMenu", visible ? 1 : 0, RegistryValueKind.DWord);
        }

        // Windows 11 且所需文件齐全
        public static bool Available
        {
            get
            {
                // Builds below 22000 report false before any file check. On newer builds, all five
                // files must exist in Program.Base.
                if (Environment.OSVersion.Version.Build < 22000) return false;
                return new[] { "ClearDeskShell.msix", "ClearDeskShell.dll", "ClearDeskSign.exe", "enable-menu.ps1", "disable-menu.ps1" }
                    .All(f => File.Exists(Path.Combine(Program.Base, f)));
            }
        }

        // 现代菜单的真相在系统里：
        //   null  -> 没注册（或查询失败）
        //   路径  -> 已注册的包的外部位置（取不到时为空串）
        public static string InstalledLocation()
        {
            try
            {
                // An empty user SID asks for the current user's packages.
                foreach (var pkg in new global::Windows.Management.Deployment.PackageManager().FindPackagesForUser(string.Empty))
                {
                    // Each package is checked in its own try, so one unreadable package does not
                    // end the search. The first package whose name matches decides the result.
                    try
                    {
                        if (pkg.Id.Name == PackageName)
                        {
                            try
                            {
                                return pkg.EffectiveExternalLocation != null ? pkg.EffectiveExternalLocation.Path : "";
                            }
                            catch
                            {
                                return "";
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                Program.Log(e);
            }
            return null;
        }

        public static State Status(string location)
        {
            // Unregistered means Off. An empty location fails SamePath and so counts as Moved,
            // which RepairIfMoved then tries to re-register.
            if (location == null) return State.Off;
            return SamePath(location, Program.Base) ? State.On : State.Moved;
        }

        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            try
            {
                // Full paths are compared without trailing backslashes and ignoring case, so
                // "C:\Apps\ClearDesk\" and "c:\apps\cleardesk" are equal. Empty input or a path
                // that cannot be resolved returns false.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static string StatusText(State s)
        {
            switch (s)
            {
                case State.On: return "已启用：桌面右键第一层直接显示“ClearDesk 新建组件”。";
                case State.Moved: return "已启用，但 ClearDesk 文件夹已移动；正在自动重新注册，失败时请点“一键启用”。";
                default: return "未启用，使用「显示更多选项」中的菜单。";
            }
        }

        static string StatusFile
        {
            // The scripts write this file under LocalAppData. Run ignores its first line and uses
            // the rest as the reason.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClearDesk", "shell", "menu-status.txt"); }
        }

        // 返回退出码和脚本写的原因（第二行起）
        public static Task<KeyValuePair<int, string>> Run(bool enable, bool repair = false)
        {
            return Task.Run(() =>
            {
                // Runs on a worker thread, and the caller awaits the returned task.
                string script = Path.Combine(Program.Base, enable ? "enable-menu.ps1" : "disable-menu.ps1");
                // Removes the old status file first, so a reason left by an earlier run is never
                // reported.
                try { File.Delete(StatusFile); } catch { }
                var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"" + (repair ? " -Repair" : ""))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Program.Base
                };
                int code;
                using (var p = Process.Start(psi))
                {
                    // Waits at most 300000 ms (5 minutes). On timeout it kills the process and
                    // returns code -1 with a timeout message, without reading the status file.
                    if (!p.WaitForExit(300000))
                    {
                        try { p.Kill(); } catch { }
                        return new KeyValuePair<int, string>(-1, "超时");
                    }
                    code = p.ExitCode;
                }
                string reason = "";
                try
                {
                    // Splits at the first newline only. A missing or unreadable file leaves the
                    // reason empty while keeping the exit code.
                    var lines = File.ReadAllText(StatusFile, Encoding.UTF8).Split(new[] { '\n' }, 2);
                    reason = lines.Length > 1 ? lines[1].Trim() : "";
                }
                catch { }
                return new KeyValuePair<int, string>(code, reason);
            });
        }

        // 启动时：文件夹搬过就自动重新注册一次
        public static void RepairIfMoved()
        {
            if (!Available || Program.Preview) return;
            // Fire-and-forget on the thread pool, so startup does not wait for the package lookup
            // or the script.
            Task.Run(async () =>
            {
                try
                {
                    if (Status(InstalledLocation()) != State.Moved) return;
                    KeyValuePair<int, string> r = await Run(true, repair: true);
                    // The result is written through Program.Log wrapped in an Exception, whether
                    // or not the repair succeeded.
                    Program.Log(new Exception("ModernMenu repair: " + r.Key + " " + r.Value));
                }
                catch (Exception e) { Program.Log(e); }
            });
        }
    }

    static class InstancePipe
    {
        static Thread thread;
        /// <summary>
        /// The name includes the Windows user name, so instances of different users do not reach
        /// each other's pipe.
        /// </summary>
        static string Name { get { return "ClearDesk.ipc." + Environment.UserName; } }

        public static bool Send(string[] args)
        {
            try
            {
                using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", Name, System.IO.Pipes.PipeDirection.Out))
                {
                    // Waits up to 1500 ms for a listener. Any failure, including no running
                    // instance, makes Send return false.
                    pipe.Connect(1500);
                    // Arguments are joined with the U+001F unit separator and ended with a
                    // newline, matching the single ReadLine and Split in Listen. With no arguments
                    // only "\n" is sent, which the listener turns into a one-element array holding
                    // "".
                    byte[] data = Encoding.UTF8.GetBytes(string.Join("\u001F", args ?? new string[0]) + "\n");
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                }
                return true;
            }
            catch { return false; }
        }

        // 单实例管道名包含 Windows 用户名。
        public static void Listen(Action<string[]> handler)
        {
            // Only one listener thread is ever started; later calls return at once.
            if (thread != null) return;
            thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // One server instance at a time: each loop pass serves a single connection
                        // and then creates a new pipe.
                        using (var pipe = new System.IO.Pipes.NamedPipeServerStream(Name, System.IO.Pipes.PipeDirection.In, 1,
                            System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.None))
                        {
                            pipe.WaitForConnection();
                            string line;
                            using (var reader = new StreamReader(pipe, Encoding.UTF8))
                                line = reader.ReadLine() ?? "";
                            // Messages longer than 4096 characters are dropped before they are
                            // split.
                            if (line.Length > 4096) continue; // 参数清单很小：过长的消息直接丢弃
                            string[] args = line.Split('\u001F');
                            // The handler runs on the App's UI dispatcher. If there is no App yet,
                            // the message is discarded.
                            if (Program.App != null)
                                Program.App.Dispatcher.BeginInvoke(new Action(() => handler(args)));
                        }
                    }
                    catch (Exception e)
                    {
                        Program.Log(e);
                        // After an error it logs and waits one second before creating the pipe
                        // again, so a failure that keeps repeating does not spin the thread.
                        Thread.Sleep(1000);
                    }
                }
            }) { IsBackground = true, Name = "ClearDesk instance pipe" };
            thread.Start();
        }
    }
}
