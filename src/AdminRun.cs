/*
 * Decides whether a path may be started elevated and, if so, starts it through the shell with the
 * runas verb. Supported rejects empty paths, shell: links, system items, folders, and anything
 * whose own extension, or whose shortcut target's extension, is not in Runnable. Run repeats that
 * check before starting anything, so callers can call Run directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ClearDesk
{
    // ── 以管理员身份打开 ────
    // UseShellExecute = true + Verb=runas 触发 UAC；用户拒绝则静默忽略。
    //  shell: 伪协议、文件夹、系统保护项一律不提权。
    internal static class AdminRun
    {
        private static readonly string[] Runnable = { ".exe", ".bat", ".cmd", ".msc", ".com" };

        /// <summary>
        /// Run starts processes only through this field, so assigning another function replaces
        /// Process.Start. The returned Process is disposed at once and may be null.
        /// </summary>
        internal static Func<ProcessStartInfo, Process> Starter = psi => Process.Start(psi);

        /// <summary>
        /// Supported reads .lnk targets only through this field. A null or empty result makes the
        /// shortcut unsupported.
        /// </summary>
        internal static Func<string, string> ShortcutTarget = ReadShortcut;

        internal static bool Supported(string path)
        {
            if (string.IsNullOrEmpty(path) || path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                || SystemItems.IsSystem(path)) return false;
            if (Directory.Exists(path)) return false;                  // 文件夹不走提权
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // A plain executable must also exist on disk. A shortcut is judged by its target
            // instead; for example, a .lnk pointing at tool.cmd passes.
            if (Array.IndexOf(Runnable, ext) >= 0) return File.Exists(path);
            if (ext == ".lnk")
            {
                string target = ShortcutTarget(path);
                if (string.IsNullOrEmpty(target) || target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                    || Directory.Exists(target)) return false;
                // 指向 Windows 自带 explorer.exe 的快捷方式不提权。
                if (target.EndsWith("\\explorer.exe", StringComparison.OrdinalIgnoreCase)
                    && target.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                return Array.IndexOf(Runnable, Path.GetExtension(target).ToLowerInvariant()) >= 0;
            }
            return false;
        }

        internal static bool Run(string path, bool quiet = false)
        {
            if (!Supported(path)) return false;
            try
            {
                var psi = new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas",
                    // 以程序所在目录作为工作目录。
                    WorkingDirectory = Path.GetDirectoryName(path) ?? "" };
                // The using block only releases the Process handle. The started program keeps
                // running on its own.
                using (var p = Starter(psi)) { }
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            { return false; }            // 用户点了 UAC 的「否」—— 取消，不是故障
            catch (Exception ex)
            {
                Program.Log(ex);
                if (!quiet) System.Windows.MessageBox.Show("无法以管理员身份运行：" + ex.Message, "ClearDesk");
                return false;
            }
        }

        private static string ReadShortcut(string path)
        {
            object shell = null, link = null;
            try
            {
                // This uses late-bound COM through the WScript.Shell ProgID. Any failure along the
                // way, including an unknown ProgID, lands in the catch and yields null.
                shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                link = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
                return (string)link.GetType().InvokeMember("TargetPath",
                    System.Reflection.BindingFlags.GetProperty, null, link, null);
            }
            catch { return null; }
            finally
            {
                // Both COM objects are released whether or not reading the target succeeded, link
                // first and then shell.
                if (link != null) Marshal.ReleaseComObject(link);
                if (shell != null) Marshal.ReleaseComObject(shell);
            }
        }
    }
}
