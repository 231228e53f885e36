/*
 * Manages the per-user autostart entry for the executable. The entry is a value under the current
 * user's Run key or, when that write fails, a shortcut in the Startup folder. Query reads the Run
 * value first and falls back to the shortcut, then checks the matching StartupApproved flag and
 * compares the target with this executable. Describe, Enabled and Heal all build on Query. Enable
 * registers the entry, Disable removes both kinds of entry, and StartupGate waits for the shell
 * windows before the program continues.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace ClearDesk
{
    /// <summary>
    /// Exact is true when a Run command matches Command character for character. Folder entries
    /// always count as exact, because only their target path is read.
    /// </summary>
    internal sealed class StartupInfo
    {
        public StartupMode Mode;
        public string Command;
        public string Target;
        public bool TargetExists;
        public bool PointsHere;
        public bool DisabledByWindows;
        public bool Exact;
    }

    internal sealed class StartupManager
    {
        internal const string ValueName = "ClearDesk";
        internal const string ShortcutName = "ClearDesk.lnk";
        internal const string Arguments = "--startup";
        internal const string DefaultRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
        internal const string DefaultApprovedRun = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        internal const string DefaultApprovedFolder = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

        private readonly string exe;
        private readonly string runKey;
        private readonly string approvedRun;
        private readonly string approvedFolder;
        private readonly string folder;

        /// <summary>
        /// Every path is fixed at construction. The optional arguments replace the executable path,
        /// registry keys or folder; when they are omitted, the defaults are used.
        /// </summary>
        internal StartupManager(string exePath = null, string run = null, string approvedRunKey = null, string approvedFolderKey = null, string startupFolder = null)
        {
            exe = exePath ?? Path.Combine(Program.Base, "ClearDesk.exe");
            runKey = run ?? DefaultRun;
            approvedRun = approvedRunKey ?? DefaultApprovedRun;
            approvedFolder = approvedFolderKey ?? DefaultApprovedFolder;
            folder = startupFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        }

        /// <summary>
        /// The path is quoted so that spaces in it survive; ParseTarget takes the quoted part back
        /// out.
        /// </summary>
        internal string Command { get { return "\"" + exe + "\" --startup"; } }

        private string ShortcutPath { get { return Path.Combine(folder, ShortcutName); } }

        /// <summary>
        /// Environment variables are expanded first. A leading quote takes the text up to the next
        /// quote, so "C:\Apps\x.exe" --startup gives C:\Apps\x.exe; an unclosed or empty pair
        /// returns the rest after the first quote. Otherwise it takes the text through the first
        /// .exe, or failing that up to the first space.
        /// </summary>
        internal static string ParseTarget(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            string s = Environment.ExpandEnvironmentVariables(command.Trim());
            if (s.StartsWith("\"")) { int end = s.IndexOf('"', 1); return end > 1 ? s.Substring(1, end - 1) : s.Substring(1); }
            int exeIdx = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeIdx > 0) return s.Substring(0, exeIdx + 4);
            int sp = s.IndexOf(' ');
            return sp > 0 ? s.Substring(0, sp) : s;
        }

        /// <summary>
        /// Does a case-insensitive check against the user's temp path and against path fragments
        /// left by archive extraction, mail attachments and browser caches. Enable refuses such
        /// locations and Heal leaves them alone.
        /// </summary>
        internal static bool IsTemporaryLocation(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string p = path.Replace('/', '\\').ToLowerInvariant();
            try
            {
                // If the temp path cannot be read, the check falls through to the fragment tests.
                if (p.StartsWith(Path.GetTempPath().ToLowerInvariant())) return true;
            }
            catch { }
            if (p.Contains("\\appdata\\local\\temp\\") || p.Contains("\\temp1_") || p.Contains(".zip\\")
                || p.Contains("\\content.outlook\\") || p.Contains("\\inetcache\\") || p.Contains("\\7zo")) return true;
            return false;
        }

        /// <summary>
        /// Only bit 0 of the first byte counts, so 0x03 is disabled, 0x02 is enabled, and null or
        /// empty data is enabled.
        /// </summary>
        internal static bool IsDisabledFlag(byte[] data)
        {
            return data != null && data.Length > 0 && (data[0] & 1) == 1;
        }

        /// <summary>
        /// Returns the full path without a trailing backslash, for comparison. An invalid path is
        /// returned as given, and null becomes an empty string.
        /// </summary>
        private static string Normalize(string path)
        {
            try { return Path.GetFullPath(path).TrimEnd('\\'); } catch { return path ?? ""; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFileW(string path);

        /// <summary>
        /// Opens the Zone.Identifier alternate stream for reading with the open-existing
        /// disposition; a valid handle means the mark exists.
        /// </summary>
        internal static bool HasWebMark(string file)
        {
            using (SafeFileHandle h = CreateFileW(file + ":Zone.Identifier", 0x80000000, 7, IntPtr.Zero, 3, 0, IntPtr.Zero))
                return !h.IsInvalid;
        }

        /// <summary>
        /// Creates or overwrites the stream (disposition 2) with a ZoneId=3 entry, the Internet
        /// zone.
        /// </summary>
        internal static void AddWebMark(string file)
        {
            using (SafeFileHandle h = CreateFileW(file + ":Zone.Identifier", 0x40000000, 7, IntPtr.Zero, 2, 128, IntPtr.Zero))
            using (FileStream f = new FileStream(h, FileAccess.Write))
            {
                byte[] b = System.Text.Encoding.ASCII.GetBytes("[ZoneTransfer]\r\nZoneId=3\r\n");
                f.Write(b, 0, b.Length);
            }
        }

        /// <summary>
        /// Deletes the Zone.Identifier stream from at most 4000 files under directory and returns
        /// how many deletes succeeded. Files without the stream just fail the delete. An
        /// enumeration error stops the walk but keeps the count reached so far.
        /// </summary>
        internal static int Unblock(string directory)
        {
            int n = 0;
            try
            {
                foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Take(4000))
                    if (DeleteFileW(file + ":Zone.Identifier")) n++;
            }
            catch { }
            return n;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        /// <summary>
        /// Returns null when the key or value is missing, access fails, or the value is not binary.
        /// </summary>
        private byte[] Approval(string key, string name)
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name) as byte[]; }
            catch { return null; }
        }

        /// <summary>
        /// Reads the shortcut through the late-bound WScript.Shell COM object; any COM or file
        /// error is treated as no shortcut.
        /// </summary>
        private string ShortcutTarget()
        {
            try
            {
                if (!File.Exists(ShortcutPath)) return null;
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object lnk = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { ShortcutPath });
                return lnk.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, lnk, null) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// A Run value takes precedence, and the shortcut is consulted only when no Run value can
        /// be read. In folder mode, Command holds just the target path.
        /// </summary>
        internal StartupInfo Query()
        {
            StartupInfo r = new StartupInfo { Mode = StartupMode.None };
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    string v = k == null ? null : k.GetValue(ValueName) as string;
                    if (v != null) { r.Mode = StartupMode.Registry; r.Command = v; r.Target = ParseTarget(v); r.DisabledByWindows = IsDisabledFlag(Approval(approvedRun, ValueName)); }
                }
            }
            catch { }
            if (r.Mode == StartupMode.None)
            {
                string t = ShortcutTarget();
                if (t != null) { r.Mode = StartupMode.Folder; r.Target = t; r.Command = t; r.DisabledByWindows = IsDisabledFlag(Approval(approvedFolder, ShortcutName)); }
            }
            if (r.Mode != StartupMode.None)
            {
                r.TargetExists = !string.IsNullOrEmpty(r.Target) && File.Exists(r.Target);
                // Normalizing both sides lets relative or trailing-backslash forms compare equal,
                // ignoring case.
                r.PointsHere = Normalize(r.Target).Equals(Normalize(exe), StringComparison.OrdinalIgnoreCase);
                r.Exact = r.Mode == StartupMode.Folder || string.Equals(r.Command, Command, StringComparison.Ordinal);
            }
            return r;
        }

        /// <summary>
        /// True even when Windows has disabled the entry or its target is gone; it reports only
        /// that an entry exists.
        /// </summary>
        internal bool Enabled { get { return Query().Mode != StartupMode.None; } }

        /// <summary>
        /// The checks run in a fixed order: no entry, disabled by Windows, missing target, foreign
        /// target, and finally healthy. Only the first matching message is shown.
        /// </summary>
        internal string Describe()
        {
            StartupInfo i = Query();
            if (i.Mode == StartupMode.None)
                return IsTemporaryLocation(exe)
                    ? "当前从压缩包或临时目录运行，请先把整个文件夹解压到固定位置再开启。"
                    : "未开启。开启后登录 Windows 时自动启动 ClearDesk。";
            if (i.DisabledByWindows) return "已设置，但被 Windows 禁用（任务管理器 / 设置 → 启动应用，或被安全软件关闭）。请点右侧按钮打开“启动应用”，把 ClearDesk 打开。";
            if (!i.TargetExists) return "已设置，但指向的程序已不存在：" + i.Target + "。重新打开 ClearDesk 会自动修复。";
            if (!i.PointsHere) return "已启用，当前指向：" + i.Target + (i.Mode == StartupMode.Folder ? "（启动文件夹）" : "") + "。";
            return i.Mode == StartupMode.Folder ? "已启用（通过启动文件夹）。" : "已启用。登录 Windows 时会自动启动。";
        }

        /// <summary>
        /// Deleting the StartupApproved value drops any disable flag; a missing key or value is
        /// ignored.
        /// </summary>
        private void ClearApproval(string key, string name)
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key, true)) if (k != null) k.DeleteValue(name, false); }
            catch { }
        }

        /// <summary>
        /// The value is read back after writing, so a write that is blocked or silently reverted
        /// counts as a failure.
        /// </summary>
        private bool WriteRun()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(runKey)) k.SetValue(ValueName, Command);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey))
                    return k != null && string.Equals(k.GetValue(ValueName) as string, Command, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Gives the shortcut the same executable and --startup argument as Command, with the
        /// working directory set to the executable's folder. Success is judged only by the .lnk
        /// file existing afterwards.
        /// </summary>
        private bool WriteShortcut()
        {
            try
            {
                Directory.CreateDirectory(folder);
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object lnk = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { ShortcutPath });
                Type lt = lnk.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { exe });
                lt.InvokeMember("Arguments", BindingFlags.SetProperty, null, lnk, new object[] { Arguments });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Path.GetDirectoryName(exe) });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { ValueName });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                return File.Exists(ShortcutPath);
            }
            catch { return false; }
        }

        /// <summary>
        /// Download marks are stripped from the whole folder before registering. The Run key is
        /// preferred, and a successful Run write deletes any shortcut so only one entry remains.
        /// The shortcut is tried only when the Run write fails its read-back check.
        /// </summary>
        internal bool Enable(out string message)
        {
            if (IsTemporaryLocation(exe))
            {
                message = "当前是从压缩包或临时目录运行，重启后该位置会消失。请先把整个文件夹解压到固定位置（如 D:\\ClearDesk），再从那里运行并开启。";
                return false;
            }
            if (!File.Exists(exe)) { message = "找不到 ClearDesk.exe。"; return false; }
            Unblock(Path.GetDirectoryName(exe));
            if (WriteRun())
            {
                ClearApproval(approvedRun, ValueName);
                try { if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath); } catch { }
                message = "已开启开机自启动。";
                return true;
            }
            if (WriteShortcut())
            {
                ClearApproval(approvedFolder, ShortcutName);
                message = "注册表启动项被拦截，已改用“启动”文件夹开启开机自启动。";
                return true;
            }
            message = "无法写入启动项（可能被安全软件拦截），请在安全软件里允许 ClearDesk 开机启动。";
            return false;
        }

        /// <summary>
        /// Removes both entry kinds and both approval values. Each step swallows its own error so
        /// that one failure does not stop the rest.
        /// </summary>
        internal void Disable()
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(runKey, true)) if (k != null) k.DeleteValue(ValueName, false); }
            catch { }
            try { if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath); } catch { }
            ClearApproval(approvedRun, ValueName);
            ClearApproval(approvedFolder, ShortcutName);
        }

        /// <summary>
        /// Reset by every Heal call, and set only when an entry was rewritten.
        /// </summary>
        internal string Log = "";

        /// <summary>
        /// Rewrites an existing entry but never creates one. An entry pointing here is stale only
        /// when it is not Exact, such as a Run command without --startup. One pointing elsewhere is
        /// stale if its target is gone or has an older last-write time than this executable.
        /// Returns true only when a rewrite happened and succeeded.
        /// </summary>
        internal bool Heal()
        {
            Log = "";
            StartupInfo i = Query();
            if (i.Mode == StartupMode.None) return false;
            if (IsTemporaryLocation(exe) || !File.Exists(exe)) return false;
            bool stale;
            if (i.PointsHere) stale = !i.Exact;
            else if (!i.TargetExists) stale = true;
            else
            {
                // An unreadable timestamp leaves the entry untouched.
                try { stale = File.GetLastWriteTimeUtc(exe) > File.GetLastWriteTimeUtc(i.Target); }
                catch { stale = false; }
            }
            if (!stale) return false;
            Unblock(Path.GetDirectoryName(exe));
            // Keeps the entry's current mode with no fallback, so a folder entry is rewritten as a
            // shortcut again.
            bool ok = i.Mode == StartupMode.Registry ? WriteRun() : WriteShortcut();
            Log = (i.TargetExists ? "更新" : "修复失效的") + "开机自启动：" + (i.Target ?? "?") + " → " + exe + (ok ? "" : "（失败）");
            return ok;
        }
    }

    internal static class StartupGate
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string cls, string title);

        /// <summary>
        /// Polls every 250 ms until both the taskbar window and the desktop window exist or
        /// timeoutMs runs out. If any polling was needed, it adds a 1.5 s pause. Returns the
        /// milliseconds spent polling, excluding that pause, so 0 means the shell was already up.
        /// </summary>
        internal static int WaitForShell(int timeoutMs = 30000)
        {
            int waited = 0;
            while (waited < timeoutMs && (FindWindow("Shell_TrayWnd", null) == IntPtr.Zero || FindWindow("Progman", null) == IntPtr.Zero))
            {
                System.Threading.Thread.Sleep(250);
                waited += 250;
            }
            if (waited > 0) System.Threading.Thread.Sleep(1500);
            return waited;
        }
    }
}
