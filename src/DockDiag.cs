/*
 * Writes plain-text diagnostic reports, encoded as UTF-8 without a byte-order mark, about desktop
 * windows and running apps. Run lists titled top-level windows that pass a main-window test,
 * labels each with its process's privilege level, then refreshes RunningApps and records how each
 * app's icon was resolved. Activate picks one running app by a lowercase name fragment, brings its
 * window forward through DockRestorer, and logs the window state before and after. It can fall
 * back to a hidden window and can minimize the window again afterwards. Elevation supplies the
 * privilege label to both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ClearDesk
{
    // 诊断模式（--dock-diag [输出文件]）：按任务栏的判定规则列出桌面上“像应用窗口”的
    // 顶层窗口，并附上每个正在运行应用的图标解析过程，供排查“某某应用没有出现在 Dock 里”。
    // 同时写明本程序与各窗口的权限级别：普通权限的程序不能对管理员权限的窗口
    // 调用 ShowWindow，这是 2.2.0 之前很多窗口打不开的直接原因。
    internal static class DockDiag
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr h, uint c);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int a, out int v, int s);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint a, bool i, uint pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr p, uint a, out IntPtr t);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr t, int c, out int info, int len, out int ret);

        /// <summary>
        /// Opens the process with limited query rights, then opens its token with query access and
        /// reads the elevation flag as a 4-byte int, where nonzero means elevated. Each handle is
        /// closed in a finally block, the token before the process.
        /// </summary>
        internal static string Elevation(uint pid)
        {
            IntPtr h = OpenProcess(0x1000, false, pid);                 // PROCESS_QUERY_LIMITED_INFORMATION
            if (h == IntPtr.Zero) return "无法打开";
            try {
                IntPtr tok;
                // A refused token is reported as administrator rather than unknown.
                if (!OpenProcessToken(h, 0x8, out tok)) return "管理员（令牌被拒绝）";
                try {
                    int e; int ret;
                    return GetTokenInformation(tok, 20 /*TOKEN_ELEVATION*/, out e, 4, out ret) ? (e != 0 ? "管理员" : "普通") : "未知";
                } finally { CloseHandle(tok); }
            } finally { CloseHandle(h); }
        }

        // --dock-activate <进程名或AppId片段> [输出文件] [minimize-after]
        // 把正在运行的目标应用拉到前台并输出逐步结果；可选执行完再最小化，用于模拟 Dock 点击验证。
        internal static void Activate(string[] args)
        {
            // With no fragment this is an empty string, and Contains("") is true for any string,
            // so the first running app matches.
            var fragment = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            // The third argument is the output path unless it is the minimize flag. For example, {
            // "--dock-activate", "word", "minimize-after" } writes to dock-activate.txt in the
            // base directory and sets again to true.
            var outFile = args.Length > 2 && args[2] != "minimize-after" ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dock-activate.txt");
            // The minimize flag may sit anywhere from the third argument on, so it works with or
            // without an output path.
            bool again = args.Skip(2).Any(a => a == "minimize-after");
            var sb = new StringBuilder();
            using (var running = new RunningApps())
            {
                running.Refresh();
                // A null Exe or AppId is compared as an empty string so the match cannot throw,
                // and the first app in Apps order wins.
                var target = running.Apps.FirstOrDefault(a =>
                    (a.Identity.Exe ?? "").ToLowerInvariant().Contains(fragment) ||
                    (a.Identity.AppId ?? "").ToLowerInvariant().Contains(fragment));

                // 进程完全可能已经运行但没有可见窗口：托盘类应用（OneDrive 即此类——
                // 双击托盘图标只是显示预建的窗口），或者窗口早已关闭、进程在后台待机。
                // 对这种进程 BestWindowOf 返回空，Activate 只能报“没有一个可见窗口可以激活”。
                // 2.2.8 起退化为 HiddenWindowsFor，显示并前置其唯一候选窗口。
                IntPtr hwnd = IntPtr.Zero;
                string via = "visible window";
                if (target != null) hwnd = target.Preferred;
                else
                {
                    // Only runs when no running app matched. It passes an empty identity plus the
                    // fragment, and only the first returned window is used.
                    var hidden = running.HiddenWindowsFor(new AppIdentity { Exe = null, AppId = null }, fragment);
                    if (hidden.Count > 0) { hwnd = hidden[0]; via = "hidden (tray) window"; }
                }
                // Even on failure a report is written, so the caller always finds an output file.
                if (hwnd == IntPtr.Zero)
                {
                    sb.AppendLine($"没有找到包含 \"{fragment}\" 的应用窗口。");
                    File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(false));
                    return;
                }
                // The owning process id drives the exe name and the privilege label in the header
                // line.
                Native.GetWindowThreadProcessId(hwnd, out uint pid);
                sb.AppendLine($"{via}  hwnd=0x{hwnd.ToInt64():X}  {Path.GetFileName(ProcessTree.ExeOf(pid) ?? "?")}  [{Elevation(pid)}]  最小化={Native.IsIconic(hwnd)}  前台=0x{Native.GetForegroundWindow().ToInt64():X}");

                var steps = new List<string>();
                // Window operations and the sleep function are passed in. Restore appends the name
                // of each step it takes to steps, which is printed joined by arrows.
                var result = DockRestorer.Restore(hwnd, WinOps.Instance, System.Threading.Thread.Sleep, steps);
                sb.AppendLine($"结果：{result}；步骤：{string.Join(" → ", steps)}");
                sb.AppendLine($"之后：最小化={Native.IsIconic(hwnd)}  可见={Native.IsWindowVisible(hwnd)}  前台=0x{Native.GetForegroundWindow().ToInt64():X}（目标窗口 0x{hwnd.ToInt64():X}）");
                if (again)
                {
                    bool ok = DockRestorer.Minimize(hwnd, WinOps.Instance);
                    // Waits before reading IsIconic so the after-minimize state reported is less
                    // likely to be read mid-transition.
                    System.Threading.Thread.Sleep(800);
                    sb.AppendLine($"恢复原状（最小化）：{ok}  最小化={Native.IsIconic(hwnd)}");
                }
            }
            File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(false));
        }

        internal static void Run(string[] args)
        {
            // The second argument is the output path unless it looks like a flag. For example,
            // "--dock-diag report.txt" writes report.txt, while "--dock-diag --x" writes
            // dock-diag.txt beside the executable.
            var outFile = args.Length > 1 && !args[1].StartsWith("--") ? args[1]
                                                                       : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dock-diag.txt");
            var sb = new StringBuilder();
            sb.AppendLine("ClearDesk 2.2.9 Dock 窗口诊断  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("本程序权限：" + Elevation((uint)System.Diagnostics.Process.GetCurrentProcess().Id) +
                          "。普通权限的 ClearDesk 不能对管理员权限的应用调用 ShowWindow，2.2.0 起改用 WM_SYSCOMMAND（可跨权限）。\n");

            // The callback always returns true so enumeration never stops early. Any exception
            // from one window is swallowed, so that window is simply omitted.
            Native.EnumWindows((h, u) =>
            {
                try
                {
                    var title = new StringBuilder(256); GetWindowText(h, title, 256);
                    bool vis = Native.IsWindowVisible(h);
                    long style = (long)Native.GetLong(h, -16), ex = (long)Native.GetLong(h, Native.GWL_EXSTYLE);
                    var owner = GetWindow(h, 4 /*GW_OWNER*/);
                    // Visible windows are rejected if they are tool or no-activate windows, and
                    // owned windows are kept only with extended style bit 0x40000. Hidden windows
                    // go through DockRestorer's candidate test instead.
                    bool cand = vis ? (ex & Native.WS_EX_TOOLWINDOW) == 0 && (ex & Native.WS_EX_NOACTIVATE) == 0 && (owner == IntPtr.Zero || (ex & 0x40000) != 0)
                                    : DockRestorer.IsMainWindowCandidate(style, ex, owner, false, title.Length, 200, 200);
                    // Untitled windows are dropped even when they pass the candidate test.
                    if (title.Length == 0 || !cand) return true;                 // 只列“像应用窗口”的
                    Native.GetWindowThreadProcessId(h, out uint pid);
                    // The cloaked flag is read as a 4-byte int, and the call's return value is not
                    // checked.
                    int cloaked; DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out cloaked, 4);
                    string exe = ProcessTree.ExeOf(pid) ?? "(读不到路径)";
                    sb.AppendLine($"{Path.GetFileName(exe)}  [{Elevation(pid)}] {title}  可见={vis} 最小化={Native.IsIconic(h)} 被隐藏(cloaked)={cloaked != 0}  PID {pid}  {(vis ? "" : "← 隐藏窗口（托盘类应用）")}");
                    // Ancestor processes, up to four, are listed only for visible windows.
                    if (vis) sb.AppendLine("    祖先进程：" + string.Join(" ← ", ProcessTree.AncestorExes(pid, 4).Select(Path.GetFileName)));
                }
                catch { }
                return true;
            }, IntPtr.Zero);

            sb.AppendLine("\n图标解析（每个正在运行的应用，逐级来源；→ 为最终采用）：");
            // The icon section has its own catch, so a failure there adds one error line but still
            // leaves the window listing to be written.
            try
            {
                using (var running = new RunningApps())
                {
                    running.Refresh();
                    foreach (var a in running.Apps)
                    {
                        var id = a.Identity;
                        sb.AppendLine($"  {id.Name}  exe={id.Exe}  真实exe={id.RealExe ?? "-"}  AppId={id.AppId ?? "-"}  启动路径={id.LaunchPath ?? "-"}");
                        var trace = new List<string>();
                        // Icon files go into a dock-diag-icons folder beside the resolved output
                        // path, and trace collects one line per source tried.
                        var icon = AppIcons.Trace(new DockEntry { Identity = id, Running = a }.IconRequest(), trace,
                                                  Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outFile)), "dock-diag-icons"), id.Name);
                        foreach (var t in trace) sb.AppendLine(t);
                        sb.AppendLine(icon == null ? "    结果：全部失败 → 显示首字母图标，之后会重试" : "    结果：已找到图标");
                    }
                }
            }
            catch (Exception e) { sb.AppendLine("图标解析失败：" + e.Message); }

            File.WriteAllText(outFile, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
