/*
 * Finds which processes hold a given file open, through a Restart Manager session, and lists
 * running TranslucentTB processes with their image paths. Each listed process is tagged as lying
 * under a WindowsApps folder or as a top-level copy in a given folder. Both lookups check a static
 * Provider delegate first, and when it is set the system is not queried. TaskbarProcesses still
 * runs an injected list through the same tagging. A failure in either lookup yields an empty or
 * partial list instead of an exception, so an empty result can mean nothing found or nothing
 * readable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ClearDesk {
    /// <summary>谁在占用指定文件（重启管理器）。只负责「查」，不关闭别人——释放由用户自己决定。</summary>
    internal static class FileLockers
    {
        /// <summary>
        /// One process holding the file. ToString appends the service name and the image path only
        /// when they are non-empty, so Name x with Pid 42 and nothing else gives "x (PID 42)".
        /// </summary>
        internal sealed class Holder {
            public int Pid;
            public string Name = "";
            public string Path = "";
            public string Service = "";
            public override string ToString() {
                return Name + " (PID " + Pid + (Service.Length > 0 ? "，服务 " + Service : "") + ")" + (Path.Length > 0 ? " " + Path : "");
            }
        }
        /// <summary>
        /// When set, Of returns this delegate's result and never opens a native session.
        /// </summary>
        internal static Func<string, List<Holder>> Provider;

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmStartSession(out uint handle, int flags, StringBuilder key);
        [DllImport("rstrtmgr.dll")]
        static extern int RmEndSession(uint handle);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmRegisterResources(uint handle, uint nFiles, string[] files, uint nApps, RM_UNIQUE_PROCESS[] apps, uint nServices, string[] services);
        [DllImport("rstrtmgr.dll")]
        static extern int RmGetList(uint handle, out uint needed, ref uint count, [In, Out] RM_PROCESS_INFO[] info, ref uint reasons);

        /// <summary>
        /// The layout must match the native record field for field, with name buffers fixed at 256
        /// and 64 characters. RmGetList fills an array of these, so a mismatch misreads every
        /// entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
            public int ApplicationType, AppStatus, TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }
        private struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

        /// <summary>
        /// Any failing native step returns what has been collected so far, which is empty before
        /// the loop. The session is ended in the finally block once it was started.
        /// </summary>
        internal static List<Holder> Of(string path) {
            if (Provider != null) return Provider(path);
            var result = new List<Holder>();
            try {
                uint handle;
                if (RmStartSession(out handle, 0, new StringBuilder(64)) != 0) return result;
                try {
                    if (RmRegisterResources(handle, 1, new[] { path }, 0, null, 0, null) != 0) return result;
                    uint needed, count = 0, reasons = 0;
                    // The first call passes no array and is used only to learn the size. Any
                    // return other than 234, or a needed count of zero, ends with an empty list.
                    if (RmGetList(handle, out needed, ref count, null, ref reasons) != 234 || needed == 0) return result;
                    var info = new RM_PROCESS_INFO[needed];
                    // count tells the second call how many slots the array has. On return it holds
                    // the number actually filled, which bounds the loop.
                    count = needed;
                    if (RmGetList(handle, out needed, ref count, info, ref reasons) != 0) return result;
                    for (var i = 0; i < count; i++) {
                        var holder = new Holder { Pid = info[i].Process.dwProcessId, Name = info[i].strAppName ?? "", Service = info[i].strServiceShortName ?? "" };
                        // The process lookup can fail if the process has exited or is
                        // inaccessible. The holder is still added with the name and service the
                        // session reported.
                        try {
                            using (var p = Process.GetProcessById(holder.Pid)) {
                                if (holder.Name.Length == 0) holder.Name = p.ProcessName;
                                // MainModule is read in its own try, so a denied path read still
                                // keeps the process name filled in just above.
                                try { holder.Path = p.MainModule.FileName; } catch { }
                            }
                        } catch { }
                        result.Add(holder);
                    }
                } finally { RmEndSession(handle); }
            } catch { }
            return result;
        }
    }

    /// <summary>TranslucentTB 的进程取样。常驻进程就是 TranslucentTB.exe，任何安装形态都一样，进程名足够。</summary>
    internal sealed class RunningCopy
    {
        public int Pid;
        public string Path = "";
        public bool Store;   // 路径落在 WindowsApps 下（商店版原软件）
        public bool Own;     // 落在 ClearDesk 自己的组件文件夹顶层
    }

    /// <summary>TranslucentTB 进程的枚举，托管源也走这里。</summary>
    internal static class TaskbarProcesses
    {
        /// <summary>
        /// When set, its list replaces the process scan but is still tagged by Mark against ownDir.
        /// </summary>
        internal static Func<List<RunningCopy>> Provider;
        internal static List<RunningCopy> List(string ownDir) {
            if (Provider != null) return Mark(Provider(), ownDir);
            var found = new List<RunningCopy>();
            // Matching is by process name only, so copies from every folder are returned.
            foreach (var p in Process.GetProcessesByName("TranslucentTB")) {
                var c = new RunningCopy { Pid = p.Id };
                try { c.Path = p.MainModule.FileName; }
                catch { c.Path = QueryPath(p.Id) ?? ""; }   // 受保护或常驻进程看不到 MainModule 时退回快速接口
                found.Add(c);
                // Each Process is disposed after its path is read, and only plain values leave the
                // loop.
                p.Dispose();
            }
            return Mark(found, ownDir);
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        private static List<RunningCopy> Mark(List<RunningCopy> list, string ownDir) {
            // ownDir becomes a full path with exactly one trailing backslash, so C:\a does not
            // also match C:\ab. Own is then true for C:\a\TranslucentTB.exe, whose remainder has
            // no backslash, but false for C:\a\sub\TranslucentTB.exe. A null ownDir makes no copy
            // Own.
            var own = ownDir == null ? null : System.IO.Path.GetFullPath(ownDir).TrimEnd('\\') + '\\';
            foreach (var c in list) {
                // Store is a case-insensitive substring test on the path. An empty path is neither
                // Store nor Own.
                c.Store = c.Path.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0;
                c.Own = own != null && c.Path.StartsWith(own, StringComparison.OrdinalIgnoreCase)
                     && c.Path.Substring(own.Length).IndexOf('\\') < 0;   // 只认顶层，子目录里的副本不算自己
            }
            return list;
        }
        private static string QueryPath(int pid)
        {
            // The process is opened with access mask 0x1000 for the name query. A zero handle
            // returns null, which the caller stores as an empty path.
            var h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                var sb = new StringBuilder(1024);
                // size goes in as the buffer capacity in characters and comes back as the length
                // written. A false return gives null.
                var size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            } finally { CloseHandle(h); }
        }
        /// <summary>
        /// Builds a one-line description from the PID, the path or a placeholder, and a location
        /// tag. Own takes precedence over Store.
        /// </summary>
        internal static string Describe(RunningCopy c)
        {
            return "PID " + c.Pid + "，" + (c.Path.Length > 0 ? c.Path : "（路径读不到）")
                 + (c.Own ? "（ClearDesk 自己的组件文件夹）" : c.Store ? "（商店版 TranslucentTB）" : "（其他位置）");
        }
    }
}
