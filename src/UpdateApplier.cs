/*
 * Applies a staged update to an install folder from a separate helper process. It verifies the
 * staged files, waits for (or kills) programs running from the install folder, and plans per-file
 * add, replace and remove steps. It then backs up affected files, writes a journal, swaps files by
 * moving old ones aside to .cdold-* names, re-hashes the results, relaunches and writes a result
 * file. The journal and a per-user named mutex are the state shared by Apply and
 * RecoverInterrupted: the journal exists on disk while a swap may be partial, and the mutex keeps
 * recovery from running during an apply. After a failure, Rollback undoes journal entries in
 * reverse, and the journal is kept for the next launch if any step fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ClearDesk
{
    // 独立更新程序：let the old ClearDesk exit → journal → atomic-per-file swap → relaunch.
    //
    //   ClearDesk.exe --apply-update --stage <dir> --target <installDir> --data <dataDir>
    //                 --from <old> --to <new> --pid <pid> [--silent] [--no-restart] [--rarg <arg>]...
    internal static class UpdateApplier
    {
        // 更新时绝不删除/覆盖的路径（不区分大小写，相对安装目录）。
        internal static readonly string[] Preserve = new[]
        {
            "update-source.json",                 // 用户自己挑的更新源
            "startup-error.txt",                  // 诊断证据
        };

        /// <summary>
        /// Backslashes are normalised first, so both path styles match. A path is preserved when it
        /// equals a listed name, lies under preview-data/, or contains .cdold anywhere, which keeps
        /// moved-aside files out of later plans. For example, Preview-Data\a.png becomes
        /// Preview-Data/a.png and is preserved.
        /// </summary>
        internal static bool IsPreserved(string rel)
        {
            string r = rel.Replace('\\', '/');
            return Preserve.Any(p => r.Equals(p, StringComparison.OrdinalIgnoreCase))
                   || r.StartsWith("preview-data/", StringComparison.OrdinalIgnoreCase)
                   || r.IndexOf(".cdold", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static string UpdateDir(string data) { return Path.Combine(data, "update"); }
        /// <summary>
        /// The journal lives under data/update, outside the install folder, so the swap never
        /// touches it; its presence is what RecoverInterrupted treats as an unfinished update.
        /// </summary>
        internal static string JournalPath(string data) { return Path.Combine(UpdateDir(data), "journal.json"); }
        /// <summary>
        /// Apply writes its outcome here after every run, whether it succeeded or failed.
        /// </summary>
        internal static string ResultPath(string data) { return Path.Combine(data, "update-result.json"); }

        // MSIX / 被管控的环境没有安装文件夹写入权。改成只读目录是常见的企业加固做法。
        internal static bool CanWrite(string dir)
        {
            // Probes by actually creating and deleting a uniquely named file, so the answer
            // reflects permissions and read-only folders rather than attributes. Any exception,
            // including a missing folder, yields false.
            try
            {
                string probe = Path.Combine(dir, ".cd-write-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                File.WriteAllText(probe, "x");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Quotes only when the argument is empty or contains a space, tab or quote, and escapes
        /// inner quotes with a backslash. For example, a b"c becomes "a b\"c".
        /// </summary>
        internal static string QuoteArg(string a)
        {
            if (a.Length == 0 || a.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0)
                return "\"" + a.Replace("\"", "\\\"") + "\"";
            return a;
        }

        // 更新完成后重新启动时带回的参数。只带可识别的，防止被注入任意参数。
        internal static List<string> RestartArgsFrom(string[] args)
        {
            // A null array gives an empty list. Matching is exact and case-sensitive except for
            // the --update-e2e prefix: {"--startup","--x","--update-e2e-fail"} yields
            // {"--startup","--update-e2e-fail"}.
            var list = new List<string>();
            foreach (string a in args ?? new string[0])
            {
                if (a == "--startup" || a == "--preview" || a.StartsWith("--update-e2e", StringComparison.Ordinal))
                    list.Add(a);
            }
            return list;
        }

        // --- 等待旧版本退出（用“事实”判断，而不是盲等）---

        private static List<Process> RunningFrom(string target, int selfId)
        {
            // Matches on executable path, not just the name, so the same programs running from
            // other folders are ignored. The trailing backslash stops C:\App from matching
            // C:\App2. Processes whose MainModule cannot be read are skipped. Rejected processes
            // are disposed here; the caller must dispose the returned ones.
            var result = new List<Process>();
            string prefix = target.TrimEnd('\\') + "\\";
            foreach (string name in new[] { "ClearDesk", "TranslucentTB" })
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    bool keep = false;
                    try { keep = p.Id != selfId && p.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }
                    catch { /* 没有权限的进程不归我们管 */ }
                    if (keep) result.Add(p); else p.Dispose();
                }
            }
            return result;
        }

        internal static void WaitForShutdown(ApplyOptions o)
        {
            // One deadline covers both the PID wait and the polling loop below, so the total wait
            // stays near WaitMs (plus kill time) instead of doubling.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(o.WaitMs);

            // 有 PID 就先等那个进程；之后再按路径找出安装文件夹里仍在运行的程序。
            if (o.Pid > 0)
            {
                try { using (Process p = Process.GetProcessById(o.Pid)) p.WaitForExit(o.WaitMs); }
                catch (ArgumentException) { /* 已经不存在了 */ }
                catch { }
            }
            // The helper itself is started as ClearDesk.exe (see the usage above), so it is
            // excluded from the search.
            int selfId = Process.GetCurrentProcess().Id;
            // Polls every 200 ms. Past the deadline, each remaining process is killed and given up
            // to 3 s to exit, and the loop ends whether or not they died.
            while (true)
            {
                List<Process> left = RunningFrom(o.Target, selfId);
                if (left.Count == 0) break;
                if (DateTime.UtcNow > deadline)
                {
                    foreach (Process p in left)
                    {
                        try { p.Kill(); p.WaitForExit(3000); } catch { }
                    }
                    foreach (Process p in left) p.Dispose();
                    break; // 仍未退出的交给文件替换去尝试。
                }
                foreach (Process p in left) p.Dispose();
                System.Threading.Thread.Sleep(200);
            }

            // 遗留的“这次启动没退出去”的恢复点不能留到下次——它会让下一次启动做错事。
            try
            {
                // Read only after the old process is gone. If the file says the top taskbar was
                // hidden, the callback restores it before the file is deleted. Parse or IO errors
                // are swallowed, and in that case the file may remain.
                string rec = Path.Combine(o.Data, "recovery-v11.json");
                if (File.Exists(rec))
                {
                    var st = new JavaScriptSerializer().Deserialize<RestoreState>(File.ReadAllText(rec));
                    if (st != null && st.TopTaskbarHidden && o.RestoreTaskbar != null) o.RestoreTaskbar();
                    File.Delete(rec);
                }
            }
            catch { }
        }

        // --- 日志 + 回滚 ---

        private static void WriteJournal(string data, UpdateJournal j)
        {
            // Writing to a .tmp file and then moving it into place means the journal is never
            // half-written. The delete is needed because File.Move will not overwrite an existing
            // file.
            Directory.CreateDirectory(UpdateDir(data));
            string tmp = JournalPath(data) + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(j));
            if (File.Exists(JournalPath(data))) File.Delete(JournalPath(data));
            File.Move(tmp, JournalPath(data));
        }

        // 把安装文件夹放回更新前的样子。每一步都容错：一个文件恢复失败不应阻止恢复其它文件。
        internal static List<string> Rollback(UpdateJournal j)
        {
            // Entries are undone in reverse, so later steps come off first. An add is undone by
            // deleting Dest. A replace or remove is undone by moving Old back over Dest, but only
            // when Old exists, so entries that never ran are left alone and a repeated rollback
            // does nothing more. Errors are collected by file name rather than thrown.
            var errors = new List<string>();
            foreach (JournalEntry e in j.Entries.Reverse())
            {
                try
                {
                    if (e.Kind == "add")
                    {
                        if (File.Exists(e.Dest)) File.Delete(e.Dest);
                    }
                    else if (File.Exists(e.Old))
                    {
                        if (File.Exists(e.Dest)) File.Delete(e.Dest);
                        File.Move(e.Old, e.Dest);
                    }
                }
                catch (Exception ex) { errors.Add(Path.GetFileName(e.Dest) + "：" + ex.Message); }
            }
            return errors;
        }

        // ClearDesk 下次启动时调用。上次更新留下了 journal.json 说明更新没完成——把旧版本的文件放回去。
        // 用 mutex 与正在运行的更新程序串行化，避免把“更新刚写到一半”误判成“需要恢复”。
        internal static bool RecoverInterrupted(string data, bool log = true)
        {
            // Returns false without touching files when there is no journal or the mutex is
            // already held. Returns true once a rollback has been attempted, even if some files
            // failed.
            string jp = JournalPath(data);
            if (!File.Exists(jp)) return false;
            bool created;
            using (var m = new System.Threading.Mutex(true, "Local\\ClearDesk.Updater." + Environment.UserName, out created))
            {
                // With initial ownership requested, created is false when another process already
                // made the mutex; in that case this call does not own it and does not release it.
                if (!created) return false; // 更新正在进行，别碰这些文件
                try
                {
                    var j = new JavaScriptSerializer().Deserialize<UpdateJournal>(File.ReadAllText(jp));
                    // A journal that deserialises to null counts as nothing to restore, so it is
                    // deleted.
                    List<string> errors = j == null ? new List<string>() : Rollback(j);
                    // 只有在真的把文件放回去了（或根本无文件可恢复）后才删除 journal。
                    // 部分失败一定要保留，避免半更新状态下删除 journal 造成永久脑裂。
                    if (errors.Count == 0) File.Delete(jp);
                    if (log) Program.LogText("检测到上次更新未完成，已恢复旧文件" + (errors.Count > 0 ? "（部分失败：" + string.Join("；", errors) + "）" : "。"));
                    return true;
                }
                catch (Exception ex) { Program.Log(ex); return false; }
                finally { m.ReleaseMutex(); }
            }
        }

        // 顺手清理历史遗留的 .cdold-* 文件和很久前留下的临时文件夹。
        internal static int CleanupLeftovers(string target)
        {
            // Counts each file and folder actually deleted. At most 500 .cdold-* files are handled
            // per call. Temp ClearDeskUpdate-* folders are removed only when last written more
            // than 6 hours ago, so recently staged folders are kept. An enumeration error ends the
            // rest of the sweep silently.
            int n = 0;
            try
            {
                foreach (string f in Directory.EnumerateFiles(target, "*.cdold-*", SearchOption.AllDirectories).Take(500))
                {
                    try { File.Delete(f); n++; } catch { }
                }
                foreach (string d in Directory.GetDirectories(Path.GetTempPath(), "ClearDeskUpdate-*"))
                {
                    try { if ((DateTime.UtcNow - Directory.GetLastWriteTimeUtc(d)).TotalHours > 6) { Directory.Delete(d, true); n++; } } catch { }
                }
            }
            catch { }
            return n;
        }

        // --- 一次更新 ---

        internal static ApplyResult Apply(ApplyOptions o)
        {
            // Update failures are returned, not thrown: exceptions are turned into a result
            // message, and the result file is written afterwards. journal and swapped together
            // decide whether rollback is needed. old collects the moved-aside .cdold paths, which
            // are deleted only on success.
            var result = new ApplyResult { From = o.FromVersion, To = o.ToVersion, Time = DateTime.Now.ToString("s") };
            // Errors from the status callback, such as a closed window, are swallowed so UI
            // trouble cannot fail an update.
            Action<string> status = s => { if (o.Status != null) { try { o.Status(s); } catch { } } };
            UpdateJournal journal = null;
            var old = new List<string>();
            bool swapped = false;

            bool created;
            // Uses the same per-user name as RecoverInterrupted, so a ClearDesk launching mid-swap
            // will not roll files back under this run.
            var mutex = new System.Threading.Mutex(true, "Local\\ClearDesk.Updater." + Environment.UserName, out created);
            try
            {
                // When another process owns the mutex, this waits up to 60 s and then fails before
                // any file is touched.
                if (!created && !mutex.WaitOne(60000)) throw new IOException("另一个更新程序正在运行。");

                // 1) 校验包本身（它可能在暂存之后被动过——例如杀毒刚改完 exe）
                status("正在校验更新文件…");
                var pkg = new StagedPackage { Dir = o.Stage };
                foreach (string f in Directory.EnumerateFiles(o.Stage, "*", SearchOption.AllDirectories))
                    pkg.Files.Add(f.Substring(o.Stage.TrimEnd('\\').Length + 1).Replace('\\', '/'));
                UpdatePackage.Verify(pkg);

                // 2) 等旧版本退出
                status("正在等待 ClearDesk 退出…");
                WaitForShutdown(o);
                // Checked after the wait, so the folder's final state is tested. No file has moved
                // yet, so this failure reports the folder as untouched.
                if (!CanWrite(o.Target))
                    throw new UnauthorizedAccessException("没有权限写入安装文件夹（" + o.Target + "）。");

                // 磁盘上现在这份 SHA256SUMS 记录了旧版本的文件——用它找出新版本里已不存在的旧文件。
                var currentSums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string sumsPath = Path.Combine(o.Target, "SHA256SUMS.txt");
                    // A missing or unreadable old sums file leaves currentSums empty. That
                    // disables stale-file removal but does not stop the update.
                    if (File.Exists(sumsPath)) currentSums = UpdatePackage.ParseSums(File.ReadAllText(sumsPath, Encoding.UTF8));
                }
                catch { }

                // 3) 先算一遍要做什么（写日志前就得知道目标路径）
                var plan = new List<JournalEntry>();
                // The stamp plus a running counter makes each moved-aside name unique within a
                // run, for example app.dll.cdold-<stamp>0, then <stamp>1.
                string stamp = Guid.NewGuid().ToString("N").Substring(0, 8);
                int n = 0;
                Func<string, string> oldName = d => d + ".cdold-" + stamp + (n++);
                // The main set skips preserved paths and holds back ClearDesk.exe and
                // SHA256SUMS.txt, so those two are swapped after every other file and removal.
                // Ordinal sorting makes the plan, and so the rollback order, deterministic.
                List<string> files = pkg.Files.Where(f => !IsPreserved(f) && !f.Equals("ClearDesk.exe", StringComparison.OrdinalIgnoreCase)
                                                       && !f.Equals("SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal).ToList();
                string[] lastly = { "ClearDesk.exe", "SHA256SUMS.txt" };
                // Adds no step when the installed file already has the same size and hash, so
                // unchanged files are never moved. Otherwise it plans a replace with a fresh
                // .cdold name, or an add when nothing exists at the destination. SHA256SUMS.txt is
                // compared against the hash of the staged copy because it is not listed in itself.
                Action<string> add = rel =>
                {
                    string dest = Path.Combine(o.Target, rel.Replace('/', '\\'));
                    string srcFile = Path.Combine(o.Stage, rel.Replace('/', '\\'));
                    // A folder at the destination path is rejected during planning, before any
                    // file moves.
                    if (Directory.Exists(dest)) throw new IOException("目标位置是文件夹：" + rel);
                    if (File.Exists(dest))
                    {
                        string wantSum = rel.Equals("SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase)
                                         ? UpdateCrypto.Sha256Hex(srcFile) : pkg.Sums[rel];
                        // 大小 + 哈希双重核对才算“已经一样”。
                        if (new FileInfo(dest).Length == new FileInfo(srcFile).Length && UpdateCrypto.Sha256Hex(dest) == wantSum) return;
                        plan.Add(new JournalEntry { Kind = "replace", Dest = dest, Old = oldName(dest) });
                    }
                    else plan.Add(new JournalEntry { Kind = "add", Dest = dest });
                };
                foreach (string rel in files) add(rel);
                // 不在新版本里的旧文件：占位、文档、资料这类会越攒越多。只有当它们确实属于旧版本
                // （SHA256SUMS 里有记录且现在还是原样）时才删；用户自己放进来的文件一律不碰。
                foreach (var kv in currentSums)
                {
                    if (IsPreserved(kv.Key)) continue;
                    if (pkg.Files.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)) continue;
                    string stale = Path.Combine(o.Target, kv.Key.Replace('/', '\\'));
                    if (File.Exists(stale) && UpdateCrypto.Sha256Hex(stale) == kv.Value)
                        plan.Add(new JournalEntry { Kind = "remove", Dest = stale, Old = oldName(stale) });
                }
                foreach (string rel in lastly) add(rel);

                // 4) 备份要覆盖或移走的旧文件（失败不阻止更新，但会记录）
                status("正在备份旧版本…");
                string backupRoot = Path.Combine(UpdateDir(o.Data), "backup");
                // Keeps one backup per run. Earlier backup folders are deleted first. Each
                // replaced or removed file is copied to backup/<from version>/<relative path>, or
                // to backup/previous when the from version is empty. The first copy error stops
                // the remaining copies but is only logged.
                string backup = Path.Combine(backupRoot, string.IsNullOrEmpty(o.FromVersion) ? "previous" : o.FromVersion);
                try
                {
                    if (Directory.Exists(backupRoot))
                        foreach (string prev in Directory.GetDirectories(backupRoot)) { try { Directory.Delete(prev, true); } catch { } }
                    foreach (JournalEntry e in plan.Where(x => x.Kind != "add"))
                    {
                        string rel = e.Dest.Substring(o.Target.TrimEnd('\\').Length + 1);
                        string b = Path.Combine(backup, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(b));
                        File.Copy(e.Dest, b, true);
                    }
                }
                catch (Exception ex) { Program.LogText("更新备份未完整：" + ex.Message); }

                // 5) 写日志 —— 从这一刻起，一切改动都可以被回滚
                journal = new UpdateJournal { From = o.FromVersion, To = o.ToVersion, Entries = plan };
                // Written before the first move, so an interrupted swap can always be undone. It
                // lists the whole plan, including steps that never ran, which Rollback tolerates.
                WriteJournal(o.Data, journal);

                // 6) 替换
                status("正在安装新版本…");
                // Set before the loop because even a failure on the first entry may already have
                // moved a file.
                swapped = true;
                // A remove only moves Dest to Old. A replace moves Dest to Old, then copies the
                // staged file in with overwrite off. An add copies with overwrite off, so a file
                // that appears at Dest makes the step fail instead of being replaced.
                foreach (JournalEntry e in plan)
                {
                    string rel = e.Dest.Substring(o.Target.TrimEnd('\\').Length + 1);
                    // Test hook: when FailFor returns true for a relative path, that step throws
                    // before touching the file, which exercises rollback.
                    if (o.FailFor != null && o.FailFor(rel)) throw new IOException("模拟失败：" + rel);
                    if (e.Kind == "remove")
                    {
                        // 只挪开、不删除 —— 回滚时才能放回去。
                        File.Move(e.Dest, e.Old); old.Add(e.Old);
                        continue;
                    }
                    if (e.Kind == "replace")
                    {
                        // 正在运行的 exe 不能直接覆盖；它可以被“移走”——句柄保持指向移走后的文件，
                        // 所以 Windows 允许这件事。旧文件会被移到 .cdold-*，回滚时再挪回来。
                        string src = Path.Combine(o.Stage, rel.Replace('/', '\\'));
                        File.Move(e.Dest, e.Old);
                        old.Add(e.Old);
                        Directory.CreateDirectory(Path.GetDirectoryName(e.Dest));
                        File.Copy(src, e.Dest, false);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(e.Dest));
                        File.Copy(Path.Combine(o.Stage, rel), e.Dest, false);
                    }
                }

                // 7) 写完就读回来核对一遍（防止磁盘错误/杀毒拦截）
                foreach (JournalEntry e in plan.Where(x => x.Kind != "remove"))
                {
                    string rel = e.Dest.Substring(o.Target.TrimEnd('\\').Length + 1);
                    // The relative path is rebuilt from Dest with backslashes, then converted back
                    // to forward slashes for the pkg.Sums lookup. SHA256SUMS.txt is checked
                    // against its staged copy again.
                    string sum = rel.Equals("SHA256SUMS.txt", StringComparison.OrdinalIgnoreCase)
                                 ? UpdateCrypto.Sha256Hex(Path.Combine(o.Stage, rel)) : pkg.Sums[rel.Replace('\\', '/')];
                    if (UpdateCrypto.Sha256Hex(e.Dest) != sum) throw new IOException("写入后校验失败：" + rel);
                }

                // 8) 重新启动
                if (!o.NoRestart)
                {
                    status("正在重新启动 ClearDesk…");
                    Process p = StartApp(o);
                    // Restarted only means the process started. A non-zero exit within 4 s is
                    // treated as a failed update: the catch below rolls back and starts the old
                    // version again.
                    result.Restarted = p != null;
                    // 4 秒之内就带错误码退出了，基本是启动失败。给出退出码，方便用户反馈。
                    if (p != null && p.WaitForExit(4000) && p.ExitCode != 0)
                        throw new IOException("新版本启动后立即退出（代码 " + p.ExitCode + "）。");
                }

                result.Ok = true;
                result.Message = "已更新到 " + o.ToVersion + "。";
                // Cleanup runs only after verification and restart have passed. Delete failures
                // are ignored; leftover .cdold-* files are removed later by CleanupLeftovers.
                foreach (string f in old) { try { File.Delete(f); } catch { } }
                try { File.Delete(JournalPath(o.Data)); } catch { }
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.Message = ex.Message;

                // Rollback runs only when the journal was written and the swap began. RolledBack
                // is true only when every entry was restored.
                if (journal != null && swapped)
                {
                    status("更新失败，正在恢复旧版本…");
                    List<string> rb = Rollback(journal);
                    result.RolledBack = rb.Count == 0;
                    // 恢复没有完全成功时 journal 必须保留——UpdateApplier.RecoverInterrupted()
                    // 会在下次启动 ClearDesk 时重试。只删“没出问题”的日志，绝不让用户卡在两份版本之间。
                    if (rb.Count == 0) { try { File.Delete(JournalPath(o.Data)); } catch { } }
                    result.Message = "更新失败：" + ex.Message +
                        (rb.Count == 0 ? " 已自动恢复为原来的版本，没有丢失任何设置。"
                                       : " 恢复旧文件时出现问题：" + string.Join("；", rb));
                }
                else
                {
                    result.Message = "更新失败：" + ex.Message + " 安装文件夹没有被改动。";
                }

                // 更新失败也要把程序重新打开，别让用户没有程序可用。
                if (!o.NoRestart)
                {
                    // The relaunch is attempted even after a partial rollback; a start error here
                    // only leaves Restarted false.
                    try { result.Restarted = StartApp(o) != null; }
                    catch { result.Restarted = false; }
                }
            }
            finally
            {
                // The stage folder is deleted whatever the outcome, so it is not kept for a retry.
                // ReleaseMutex throws when this thread does not own the mutex, for example after
                // the 60 s wait timed out, and that is swallowed.
                try { if (Directory.Exists(o.Stage)) Directory.Delete(o.Stage, true); } catch { }
                try { mutex.ReleaseMutex(); } catch { }
                mutex.Dispose();
            }

            try
            {
                // Written after the mutex is released and regardless of success, with lower-case
                // keys; write errors are ignored.
                Directory.CreateDirectory(o.Data);
                File.WriteAllText(ResultPath(o.Data), new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "ok", result.Ok }, { "rolledBack", result.RolledBack }, { "from", result.From },
                    { "to", result.To }, { "message", result.Message }, { "time", result.Time }
                }));
            }
            catch { }
            return result;
        }

        private static Process StartApp(ApplyOptions o)
        {
            // Always launches ClearDesk.exe from the target folder, with the target as working
            // directory and only RestartArgs, each passed through QuoteArg.
            return Process.Start(new ProcessStartInfo(Path.Combine(o.Target, "ClearDesk.exe"),
                string.Join(" ", o.RestartArgs.Select(QuoteArg)))
            { WorkingDirectory = o.Target, UseShellExecute = false });
        }

        /// <summary>
        /// Each value option consumes the next argument, which is an empty string at the end of the
        /// array. Unknown options, including --apply-update, are skipped. Trailing backslashes are
        /// trimmed from --target and --data so Apply's prefix arithmetic lines up. A non-numeric
        /// --pid leaves Pid at 0, which skips the PID wait. --rarg may repeat.
        /// </summary>
        internal static ApplyOptions ParseArgs(string[] args)
        {
            var o = new ApplyOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string v = i + 1 < args.Length ? args[i + 1] : "";
                switch (a)
                {
                    case "--stage": o.Stage = v; i++; break;
                    case "--target": o.Target = v.TrimEnd('\\'); i++; break;
                    case "--data": o.Data = v.TrimEnd('\\'); i++; break;
                    case "--from": o.FromVersion = v; i++; break;
                    case "--to": o.ToVersion = v; i++; break;
                    case "--pid": int.TryParse(v, out o.Pid); i++; break;
                    case "--rarg": o.RestartArgs.Add(v); i++; break;
                    case "--silent": o.Silent = true; break;
                    case "--no-restart": o.NoRestart = true; break;
                }
            }
            return o;
        }

        internal static void RunHelper(string[] args)
        {
            var o = ParseArgs(args);
            o.RestoreTaskbar = () => TopTaskbar.Restore();
            // Returns quietly when stage, target or data is missing or the stage folder does not
            // exist, so nothing is touched.
            if (string.IsNullOrEmpty(o.Stage) || string.IsNullOrEmpty(o.Target) || string.IsNullOrEmpty(o.Data)
                || !Directory.Exists(o.Stage)) return;

            if (o.Silent)
            {
                // Silent mode runs Apply on this thread with no window and no error message.
                Apply(o);
                return;
            }

            // With explicit shutdown, the app ends only when the continuation calls Shutdown,
            // after any error message has been dismissed.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var win = new UpdateProgressWindow();
            // Status calls arrive from the worker thread and are queued onto the window's
            // dispatcher without waiting.
            o.Status = s => win.Dispatcher.BeginInvoke(new Action(() => win.SetStatus(s)));
            win.Loaded += (s, e) =>
            {
                // Apply starts only once the window has loaded, so its dispatcher can take status
                // updates. A faulted task still produces a result, with Ok false and the base
                // exception message.
                System.Threading.Tasks.Task.Run(() => Apply(o)).ContinueWith(t =>
                {
                    ApplyResult r = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result
                        : new ApplyResult { Message = t.Exception == null ? "未知错误" : t.Exception.GetBaseException().Message };
                    win.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        win.Hide();
                        if (!r.Ok)
                            MessageBox.Show(r.Message, "ClearDesk 更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                        app.Shutdown();
                    }));
                });
            };
            app.Run(win);
        }
    }

    /// <summary>
    /// A fixed-width, topmost, non-resizable window with an indeterminate progress bar. Only the
    /// status text changes, through SetStatus, which must run on the window's thread.
    /// </summary>
    internal sealed class UpdateProgressWindow : Window
    {
        private readonly TextBlock status = new TextBlock
        {
            Text = "正在准备更新…", FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x67, 0x7C)),
            Margin = new Thickness(0, 10, 0, 14), TextWrapping = TextWrapping.Wrap
        };

        internal UpdateProgressWindow()
        {
            Title = "ClearDesk 更新";
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            Topmost = true;
            // A failure loading the icon is ignored, so the window still opens.
            try { Icon = AppBrand.Icon; } catch { }

            var panel = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
            panel.Children.Add(new TextBlock
            {
                Text = "正在更新 ClearDesk", FontSize = 18, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x10, 0x18, 0x28))
            });
            panel.Children.Add(status);
            panel.Children.Add(new ProgressBar
            {
                IsIndeterminate = true, Height = 5, Foreground = new SolidColorBrush(Color.FromRgb(0x16, 0x77, 0xFF)),
                Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xEA, 0xF1))
            });
            panel.Children.Add(new TextBlock
            {
                Text = "完成后会自动重新打开，请不要关闭此窗口。", FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x8C, 0x97, 0xA9)), Margin = new Thickness(0, 12, 0, 0)
            });
            Content = panel;
        }

        internal void SetStatus(string s) { status.Text = s; }
    }
}
