/*
 * Runs the app's self-update cycle. A DispatcherTimer fires once after a startup delay and then
 * every 30 minutes; it starts AutoCheck only when automatic checks are on, the app is not quitting
 * and Due allows it. A completed check goes through Record, and if ShouldNotify agrees it is shown
 * in UpdateWindow. InstallAsync downloads and stages the package, then starts a temp copy of the
 * executable with --apply-update. The static fields nextTry, busy and timer, plus the Program.S
 * values saved after each change, carry state between calls; on the next start ReportLastResult
 * and Housekeeping deal with what the applier left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace ClearDesk
{
    static class UpdateService
    {
        // 版本号。
        internal const string Version = "2.2.9";

        /// <summary>
        /// The path is rebuilt from Program.Data on every read; nothing is cached.
        /// </summary>
        internal static string UpdateDir { get { return UpdateApplier.UpdateDir(Program.Data); } }
        /// <summary>
        /// The config is re-read on every access, with Program.Data passed ahead of Program.Base;
        /// the result can be null.
        /// </summary>
        internal static UpdateConfig Config { get { return UpdateSources.ReadConfig(new[] { Program.Data, Program.Base }); } }
        /// <summary>
        /// Combines the configured source and the config with the redirect base and mirrors that
        /// Record stores from signed manifests.
        /// </summary>
        internal static List<string> Sources() { return UpdateSources.Resolve(Program.S.UpdateSource, Config, Program.S.UpdateRedirect, Program.S.UpdateMirrors); }
        /// <summary>
        /// A missing config counts as true, so the GitHub fallback stays on unless a config turns
        /// it off.
        /// </summary>
        internal static bool GithubFallback { get { var c = Config; return c == null || c.GithubFallback; } }

        internal const int CheckIntervalHours = 12;
        internal const int StartupDelaySeconds = 75;
        /// <summary>
        /// Earliest UTC time for the next automatic check; it is set one hour ahead after a failure
        /// so the 30-minute timer does not retry on every tick.
        /// </summary>
        static DateTime nextTry = DateTime.MinValue;
        /// <summary>
        /// Stays set for the whole of AutoCheck, so a tick that arrives while a check is still
        /// awaiting returns at once.
        /// </summary>
        static bool busy;

        internal static Task<UpdateCheckResult> CheckAsync()
        {
            // Sources and the fallback flag are read before Task.Run, so the background work only
            // receives plain values.
            var sources = Sources();
            var gh = GithubFallback;
            return Task.Run(() => UpdateClient.Check(Version, sources, gh, null));
        }

        /// <summary>记录检查时间，并把已签名清单里的基址收进本机候选（仅通知的清单不改动候选）。</summary>
        internal static void Record(UpdateCheckResult r)
        {
            // Failed checks leave LastUpdateCheck unchanged, so Due keeps treating a check as due.
            if (r == null || !r.Completed) return;
            var t = Program.S;
            // Stored as a round-trip "o" string in UTC so that Due and LastCheckText can parse it
            // back with RoundtripKind.
            t.LastUpdateCheck = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            var m = r.Manifest;
            // Only signed manifests that are not notify-only may move the stored redirect and
            // mirrors; any other manifest just updates the check time.
            if (m.Signed && !m.NotifyOnly)
            {
                var b = UpdateSources.Normalize(m.UpdateUrl);
                if (b != null) t.UpdateRedirect = b;
                var mirrors = new List<string>();
                foreach (var x in m.Mirrors) { var n = UpdateSources.Normalize(x); if (n != null) mirrors.Add(n); }
                // Mirrors are replaced only when at least one entry normalizes, with duplicates
                // dropped; otherwise the old list is kept.
                if (mirrors.Count > 0) t.UpdateMirrors = mirrors.Distinct().ToList();
            }
            // Save errors are logged rather than thrown, so Record does not throw because of a
            // failed save.
            try { Program.Save(); } catch (Exception ex) { Program.Log(ex); }
        }

        internal static string LastCheckText()
        {
            DateTime d;
            if (DateTime.TryParse(Program.S.LastUpdateCheck, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
                return "上次检查：" + d.ToLocalTime().ToString("MM-dd HH:mm");
            return "尚未检查过更新。";
        }

        internal static bool Due(DateTime nowUtc)
        {
            // A pending nextTry after a failure overrides the 12-hour rule.
            if (nowUtc < nextTry) return false;
            DateTime d;
            // An empty or unparseable time means no check has been recorded, so one is due.
            if (!DateTime.TryParse(Program.S.LastUpdateCheck, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) return true;
            d = d.ToUniversalTime();
            // Without this, a future timestamp (for example after the clock moved back) would
            // block checks until the clock caught up.
            if (d > nowUtc) return true; // 时间异常
            // Example: last check at 08:00 UTC and now 19:59 gives 11.98 hours, so it is not due;
            // at 20:00 it is exactly 12 and due.
            return (nowUtc - d).TotalHours >= CheckIntervalHours;
        }

        internal static bool ShouldNotify(UpdateManifest m, DateTime nowUtc)
        {
            if (m == null || !UpdateVersion.IsNewer(m.Latest, Version)) return false;
            // A skip applies to one exact version string (compared case-insensitively), so any
            // later release is offered again.
            if (string.Equals(Program.S.SkipVersion, m.Latest, StringComparison.OrdinalIgnoreCase)) return false;
            DateTime later;
            // A RemindAfter time set by Remind suppresses the notice until it passes; an
            // unparseable value is ignored.
            if (DateTime.TryParse(Program.S.RemindAfter, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out later) && later.ToUniversalTime() > nowUtc) return false;
            return true;
        }

        internal static void Start()
        {
            // A second call keeps the existing timer.
            if (timer != null) return;
            // Any TestDelaySeconds of zero or more replaces the 75-second first delay; the default
            // -1 keeps it.
            int wait = TestDelaySeconds >= 0 ? TestDelaySeconds : StartupDelaySeconds;
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(wait) };
            timer.Tick += delegate
            {
                // From the first tick on, Due is polled twice an hour, and the network is only
                // touched when it returns true.
                timer.Interval = TimeSpan.FromMinutes(30);
                if (!Program.S.AutoUpdateCheck || Program.Quitting) return;
                if (!Due(DateTime.UtcNow)) return; // 节流期内别触网
                AutoCheck();
            };
            timer.Start();
        }
        internal static int TestDelaySeconds = -1;
        static DispatcherTimer timer;

        /// <summary>
        /// async void, so every exception is caught inside the method and none reaches the
        /// dispatcher.
        /// </summary>
        static async void AutoCheck()
        {
            if (busy) return;
            busy = true;
            try
            {
                var r = await CheckAsync();
                // An incomplete result skips Record, so the old check time stays in place and
                // nextTry holds retries off for an hour.
                if (!r.Completed)
                {
                    nextTry = DateTime.UtcNow.AddHours(1);
                    Program.LogText("自动检查更新失败：" + r.Error);
                    return;
                }
                Record(r);
                if (ShouldNotify(r.Manifest, DateTime.UtcNow)) UpdateWindow.ShowFor(r.Manifest, false);
            }
            catch (Exception ex) { Program.Log(ex); nextTry = DateTime.UtcNow.AddHours(1); }
            finally { busy = false; }
        }

        internal static void Remind(UpdateManifest m)
        {
            // Stores an absolute UTC time 24 hours ahead, which ShouldNotify compares against.
            Program.S.RemindAfter = DateTime.UtcNow.AddHours(24).ToString("o", CultureInfo.InvariantCulture);
            Program.Save();
        }

        internal static void Skip(UpdateManifest m)
        {
            // Later ShouldNotify calls compare m.Latest with this exact string.
            Program.S.SkipVersion = m.Latest;
            Program.Save();
        }

        /// <summary>
        /// Example: 5,242,880 bytes is shown as "5.0 MB".
        /// </summary>
        static string Mb(long n) { return (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"; }

        /// <summary>下载→校验→转交外部程序。成功返回 null。</summary>
        internal static async Task<string> InstallAsync(UpdateManifest m, Action<string, double> progress, CancellationToken ct)
        {
            // Each check returns a message instead of throwing, and no file is touched until all
            // of them pass.
            if (m.NotifyOnly) return "这个版本需要手动下载安装。";
            if (!m.Signed) return "更新清单没有通过签名验证，已拒绝。";   // 应用层再设一道
            var bad = m.ValidateInstallable();
            if (bad != null) return bad;
            // Equal or older versions are refused even when the manifest is signed and valid.
            if (!UpdateVersion.IsNewer(m.Latest, Version)) return "已是最新版本。";

            if (StartupManager.IsTemporaryLocation(Program.Base))
                return "ClearDesk 正从压缩包或临时文件夹里运行，无法原地更新。请先把整个文件夹解压到固定位置（例如 D:\\ClearDesk）再运行。";
            // The trailing backslash is stripped so CanWrite and the applier's --target get the
            // same form of the path.
            var target = Program.Base.TrimEnd('\\');
            if (!UpdateApplier.CanWrite(target))
                return "ClearDesk 所在的文件夹（" + target + "）需要管理员权限才能写入，自动更新无法替换文件。" +
                       "请把 ClearDesk 放到普通文件夹（如 D:\\ClearDesk），或手动下载新版覆盖。";

            var extra = Sources();
            progress("正在连接服务器…", 0);
            // The fraction is got/total, or 0 when total is unknown (0 or less). Example: 3 MB of
            // 12 MB reports 0.25.
            var dl = await Task.Run(() => UpdateClient.Download(m, extra, Path.Combine(UpdateDir, "download"),
                (got, total) => progress("正在下载 " + Mb(got) + " / " + Mb(total), total > 0 ? (double)got / total : 0), ct));
            if (!dl.Ok) return dl.Error;

            progress("正在校验更新包…", 1);
            // Each version gets its own stage folder under UpdateDir.
            string stage = Path.Combine(UpdateDir, "stage-" + m.Latest);
            try
            {
                await Task.Run(() => UpdatePackage.Stage(dl.Path, stage));
            }
            catch (Exception e)
            {
                // On a staging failure both the download and any partial stage are removed, and
                // cleanup errors are ignored.
                try { File.Delete(dl.Path); if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
                return "更新包内容校验失败：" + e.Message + "（已丢弃，未做任何更改）";
            }

            // The download is deleted only after the applier has started; if the launch fails, the
            // error is returned and the file is kept.
            string err = LaunchApplier(stage, m.Latest);
            if (err != null) return err;
            try { File.Delete(dl.Path); } catch { }
            return null;
        }

        /// <summary>把安装程序的副本启动起来，让它去挪文件、重启本程序。</summary>
        static string LaunchApplier(string stage, string toVersion)
        {
            try
            {
                string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // The applier runs from a copy in a fresh temp folder, outside the target folder
                // whose files it replaces.
                string dir = Path.Combine(Path.GetTempPath(), "ClearDeskUpdate-" + Guid.NewGuid().ToString("N").Substring(0, 10));   // 10 位，留够绝对路径的余量
                Directory.CreateDirectory(dir);
                string copy = Path.Combine(dir, "ClearDesk.exe");
                File.Copy(self, copy);
                // The .config file is copied along when it exists, so the copy starts with the
                // same runtime config.
                if (File.Exists(self + ".config")) File.Copy(self + ".config", copy + ".config");

                var args = new List<string>();
                args.Add("--apply-update");
                args.Add("--stage"); args.Add(stage);
                args.Add("--target"); args.Add(Program.Base.TrimEnd('\\'));
                args.Add("--data"); args.Add(Program.Data);            // 数据目录
                args.Add("--pid"); args.Add(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
                args.Add("--from"); args.Add(Version);
                args.Add("--to"); args.Add(toVersion);
                // Each restart argument becomes its own --rarg pair, so it stays a single item
                // after quoting.
                foreach (var a in UpdateApplier.RestartArgsFrom(Program.LaunchArgs)) { args.Add("--rarg"); args.Add(a); }
                if (Program.Preview) args.Add("--silent");

                // Every argument is quoted with QuoteArg and joined into one command line;
                // UseShellExecute false starts the copy directly.
                var psi = new ProcessStartInfo(copy, string.Join(" ", args.Select(UpdateApplier.QuoteArg).ToArray()));
                psi.UseShellExecute = false;
                psi.WorkingDirectory = dir;
                Process.Start(psi);
                return null;
            }
            catch (Exception e) { return "无法启动更新程序：" + e.Message; }
        }

        /// <summary>读上一轮的安装结果并清掉（成败都算）。</summary>
        internal static void ReportLastResult()
        {
            try
            {
                string path = UpdateApplier.ResultPath(Program.Data);
                if (!File.Exists(path)) return;
                // The file is deleted after parsing and before its fields are read, so a parsed
                // result is reported once; if parsing throws, the delete is skipped and the error
                // is logged.
                var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
                File.Delete(path);
                if (d == null) return;
                // ok is true only when the key exists and holds a boolean true; anything else is
                // reported as a failure.
                bool ok = d.ContainsKey("ok") && d["ok"] is bool && (bool)d["ok"];
                string msg = d.ContainsKey("message") ? Convert.ToString(d["message"]) : "";
                Program.LogText("更新结果：" + (ok ? "成功 " : "失败 ") + msg);
                Program.Balloon(ok ? "ClearDesk 已更新" : "ClearDesk 更新未完成", ok ? "现在是 " + Version + "。" : msg);
            }
            catch (Exception e) { Program.Log(e); }
        }

        /// <summary>启动后清理残留：恢复中断的更新，稍后清理遗留文件。</summary>
        internal static void Housekeeping()
        {
            Task.Run(() =>
            {
                // Recovery runs first on a background thread; after a 15-second wait, leftovers in
                // Program.Base are cleaned up, and cleanup errors are ignored.
                try { UpdateApplier.RecoverInterrupted(Program.Data, true); } catch (Exception e) { Program.Log(e); }
                Thread.Sleep(15000);
                try { UpdateApplier.CleanupLeftovers(Program.Base.TrimEnd('\\')); } catch { }
            });
        }
    }

}
