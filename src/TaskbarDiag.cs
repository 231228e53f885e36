/*
 * Builds a read-only diagnostic text report for the translucent-taskbar component and saves it to
 * a file. Run first sets Program.Data and loads Program.S from the config file, because Report
 * reads both. Report collects the autostart entry, the running ClearDesk processes and the
 * options. It then appends TaskbarComponent.Describe and Extra. Extra adds the running taskbar
 * processes, retried signature reads with their file lockers, a signature check on a temporary
 * copy of the packed executable, and the startup timeline file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ClearDesk
{
    /// <summary>把透明任务栏组件的完整性情况写成文件，不启动任何界面。</summary>
    static class TaskbarDiag
    {
        /// <summary>完整诊断报告：自启动项、正在运行的副本、选项，再加上 TaskbarComponent.Describe 的基础诊断和附加诊断。</summary>
        internal static string Report()
        {
            var b = new StringBuilder();
            b.AppendLine("ClearDesk 2.2.9 —— 透明任务栏组件诊断（只读）  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            b.AppendLine("程序：" + Assembly.GetExecutingAssembly().Location);
            b.AppendLine("数据文件夹：" + Program.Data);

            try
            {
                string s = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "ClearDesk", null) as string;
                b.AppendLine("开机自启动项：" + (s ?? "（没有）"));
                if (!string.IsNullOrEmpty(s))
                {
                    // The command is parsed in one of two ways. If it starts with a quote, the
                    // text up to the next quote is taken; otherwise the first space-separated
                    // token is taken. Its directory is then kept. For example, "C:\A
                    // B\ClearDesk.exe" /min gives C:\A B. Math.Max clamps the length to zero when
                    // there is no closing quote.
                    string target = Path.GetDirectoryName(s.Trim().StartsWith("\"") ? s.Trim().Substring(1, Math.Max(0, s.Trim().IndexOf('"', 1) - 1)) : s.Trim().Split(' ')[0]) ?? "";
                    // Trailing backslashes are trimmed and case is ignored, so C:\X\ and c:\x
                    // count as the same folder.
                    bool same = String.Equals(target.TrimEnd('\\'), Program.Base.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    b.AppendLine("  自启动指向的文件夹" + (same ? "与当前运行的相同。" : "★与当前运行的不同：" + target + "（开机时用的是那个文件夹里的 ClearDesk 和 taskbar）"));
                }
            }
            catch (Exception ex) { b.AppendLine("读取自启动项失败：" + ex.Message); }

            try
            {
                foreach (Process p in Process.GetProcessesByName("ClearDesk"))
                {
                    string path = "";
                    // Reading MainModule can throw. In that case a placeholder is shown and the
                    // loop moves on to the next process.
                    try { path = p.MainModule.FileName; } catch { path = "（读不到）"; }
                    b.AppendLine("正在运行的 ClearDesk：PID " + p.Id + "，" + path);
                    p.Dispose();
                }
            }
            catch { }

            // When no settings are loaded, both options print False.
            b.AppendLine("选项：透明任务栏=" + (Program.S != null && Program.S.Taskbar)
                         + "；允许未通过校验的组件=" + (Program.S != null && Program.S.AllowUnverifiedTaskbar));
            b.AppendLine();
            var pack = ComponentPack.Current; var dir = Path.Combine(Program.Base, "taskbar");
            b.Append(TaskbarComponent.Describe(dir, TaskbarComponent.CacheDir, pack, true));
            b.Append(Extra(dir, pack));
            return b.ToString();
        }

        /// <summary>附加诊断：多进程/占用/签名读不了的短暂情况。</summary>
        internal static string Extra(string dir, ComponentPack pack)
        {
            var b = new StringBuilder();
            b.AppendLine();
            b.AppendLine("—— 2.2.5 补充 ——");
            try
            {
                var procs = TaskbarProcesses.List(dir);
                if (procs.Count == 0) b.AppendLine("正在运行的 TranslucentTB：无");
                foreach (var p in procs) b.AppendLine("正在运行的 TranslucentTB：" + TaskbarProcesses.Describe(p));
            }
            catch (Exception ex) { b.AppendLine("列出 TranslucentTB 进程失败：" + ex.Message); }

            // The manifest values are used as file names inside the taskbar folder. Without a
            // manifest, only TranslucentTB.exe is checked. Missing files are skipped.
            var names = pack != null && pack.Manifest != null
                ? pack.Manifest.Select(m => m.Value).ToList()
                : new System.Collections.Generic.List<string> { "TranslucentTB.exe" };
            foreach (string n in names)
            {
                string p = Path.Combine(dir, n);
                if (!File.Exists(p)) continue;
                var tries = new System.Collections.Generic.List<string>();
                string last = null;
                var started = DateTime.Now;
                // There are up to four attempts, with sleeps of 500, 1000 and 1500 ms before
                // attempts two to four. This places the attempts at about 0, 0.5, 1.5 and 3.0
                // seconds. Probe returning null means the file was readable, which ends the loop.
                // Otherwise last keeps the final failure text.
                for (int i = 0; i < 4; i++)
                {
                    if (i > 0) Thread.Sleep(500 * i);
                    last = Authenticode.Probe(p);
                    tries.Add("+" + (DateTime.Now - started).TotalSeconds.ToString("0.0") + "s " + (last == null ? "可读" : "读不了"));
                    if (last == null) break;
                }
                var lockers = FileLockers.Of(p);
                b.AppendLine(n + "：读取 " + String.Join("，", tries) + (last != null ? "（" + last + "）" : "")
                             + "；占用者：" + (lockers.Count == 0 ? "无（或查不到）" : String.Join("；", lockers.Select(h => h.ToString()))));
            }

            if (pack != null && pack.HasFiles)
            {
                // The random 8-character name keeps runs from clashing. The finally block deletes
                // the copy and ignores any delete failure.
                string tmp = Path.Combine(Path.GetTempPath(), "cd-factory-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                try
                {
                    File.WriteAllBytes(tmp, pack.Get("TranslucentTB.exe"));
                    string sigSigner;
                    string sig = Authenticode.Status(tmp, out sigSigner);
                    b.AppendLine("出厂副本里的 TranslucentTB.exe：签名 " + sig + (sigSigner.Length > 0 ? "（" + sigSigner + "）" : "") + "，版本 " + TaskbarComponent.FileVer(tmp) + "，大小 " + new FileInfo(tmp).Length + " 字节");
                }
                catch (Exception ex) { b.AppendLine("检查出厂副本签名失败：" + ex.Message); }
                finally { try { File.Delete(tmp); } catch { } }
            }
            b.AppendLine("说明：签名显示“未知（文件读不了…）”时只表示当时打不开文件，不表示没有签名；2.2.4 会把这种情况误报成“无签名”。");

            try
            {
                string path = TaskbarTimeline.FilePath;
                b.AppendLine();
                // If the timeline file exists, its text is appended along with its path and last
                // write time. Otherwise a fixed note is written. Read errors leave this section
                // out.
                b.AppendLine(File.Exists(path)
                    ? File.ReadAllText(path).TrimEnd() + Environment.NewLine + "（时间线文件：" + path + "，" + File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss") + "）"
                    : "启动时间线：没有记录（这台电脑上组件启动时没有遇到“被占用”）");
            }
            catch { }
            return b.ToString();
        }

        /// <summary>
        /// AttachConsole(-1) attaches to the parent process's console, so output reaches the shell
        /// that started the program.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

        /// <summary>命令行入口：写文件并（如果是 windows 子系统程序）打印到控制台。</summary>
        internal static void Run(string[] args)
        {
            try
            {
                // The data folder is set here because Report and the fallback output path both use
                // Program.Data.
                Program.Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClearDesk");
            }
            catch { }
            try
            {
                if (File.Exists(Program.Config))
                {
                    var js = new JavaScriptSerializer();
                    // Loading the settings makes the options line reflect the saved configuration.
                    // A failure leaves Program.S unchanged.
                    Program.S = js.Deserialize<Settings>(File.ReadAllText(Program.Config));
                }
            }
            catch { }

            string text = Report();
            // If a second argument is given, it is used as the output path. Otherwise the report
            // goes next to the program.
            string file = args.Length > 1 ? args[1] : Path.Combine(Program.Base, "taskbar-diag.txt");
            try
            {
                // UTF8Encoding(true) writes a byte order mark, which helps editors detect the
                // Chinese text correctly.
                File.WriteAllText(file, text, new UTF8Encoding(true));
            }
            catch
            {
                try
                {
                    // If the first write fails, the report is retried in the data folder. If that
                    // also fails, file becomes null, so the "saved" line is not printed.
                    file = Path.Combine(Program.Data, "taskbar-diag.txt");
                    Directory.CreateDirectory(Program.Data);
                    File.WriteAllText(file, text, new UTF8Encoding(true));
                }
                catch { file = null; }
            }
            try
            {
                AttachConsole(-1);
                // Setting UTF-8 output lets the Chinese report print correctly on the console.
                Console.OutputEncoding = Encoding.UTF8;
                Console.WriteLine(text);
                if (file != null) Console.WriteLine("已保存：" + file);
            }
            catch { }
        }
    }
}
