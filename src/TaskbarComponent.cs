/*
 * Checks a folder of taskbar component files against a SHA-256 manifest and restores it when files
 * are missing or changed. Ensure drives the flow: it verifies the folder and, on success, Remember
 * copies it into a cache folder. On failure, unless a file is only busy, Repair overwrites the
 * folder from the cache, fills gaps from the pack, and the folder is verified again. If that still
 * fails, the pack is extracted into a per-user run folder; as a last step, a hash mismatch may be
 * accepted when the executable's signature is valid and its version matches the pack. Describe and
 * Running produce diagnostic text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ClearDesk
{
    /// <summary>ClearDesk 的透明任务栏组件（TranslucentTB）的完整性校验与修复。</summary>
    internal static class TaskbarComponent
    {
        /// <summary>
        /// With 4 retries and a 250 ms delay, a locked file is tried 5 times over about one second
        /// before it is reported as busy.
        /// </summary>
        internal static int BusyRetries = 4;
        internal static int BusyDelayMs = 250;
        // 计算指纹只读文件：遇到被占用时稍等再试，不遇到被占用就与原先一样
        internal static Func<string, string> HashFile = Sha;

        /// <summary>文件签名检查的替代验证器（只供测试）。
        /// 真正运行时为空，仍按 <see cref="Authenticode.Status"/> 的结果做判断。</summary>
        internal static Func<string, string, bool> SignatureOk;
        /// <summary>
        /// The good-copy backup and the per-user extraction both live under the program's data
        /// folder.
        /// </summary>
        internal static string CacheDir
        {
            get { return Path.Combine(Program.Data, "taskbar-good"); }
        }
        internal static string RunDir
        {
            get { return Path.Combine(Program.Data, "taskbar-run"); }
        }

        static string Sha(string path)
        {
            // Opened with full sharing so a file held open by the running component can still be
            // hashed; the result is 64 uppercase hex characters without dashes.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        internal static string HashBytes(byte[] b)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
        }

        /// <summary>
        /// Worked case: a file that stays locked throws on attempts 0 to 4; on attempt 4, i equals
        /// BusyRetries, so Busy is returned after four sleeps.
        /// </summary>
        static string HashRetry(string path, out ComponentState bad)
        {
            bad = ComponentState.Ok;
            // Both not-found catches must stay before the IOException catch because both types
            // derive from it; not-found ends at once as Missing.
            for (int i = 0; ; i++)
            {
                try { return HashFile(path); }
                catch (FileNotFoundException) { bad = ComponentState.Missing; return null; }
                catch (DirectoryNotFoundException) { bad = ComponentState.Missing; return null; }
                catch (IOException)
                {
                    if (i >= BusyRetries) { bad = ComponentState.Busy; return null; }
                    System.Threading.Thread.Sleep(BusyDelayMs);
                }
                catch (UnauthorizedAccessException)
                {
                    if (i >= BusyRetries) { bad = ComponentState.Busy; return null; }
                    System.Threading.Thread.Sleep(BusyDelayMs);
                }
            }
        }

        /// <summary>
        /// Each line must be a 64-character hash, two spaces, then a file name; any bad line
        /// invalidates the whole manifest, and a manifest with no entries is also invalid. The hash
        /// characters are not checked beyond their count.
        /// </summary>
        internal static List<KeyValuePair<string, string>> ParseManifest(IEnumerable<string> lines, out ComponentState bad)
        {
            bad = ComponentState.Ok;
            var list = new List<KeyValuePair<string, string>>();
            foreach (var raw in lines)
            {
                string s = raw.TrimEnd('\r', '\n').TrimStart('\uFEFF');
                if (string.IsNullOrWhiteSpace(s)) continue;
                // The minimum length is 67: 64 hash characters, two spaces and at least one name
                // character.
                if (s.Length < 64 + 2 + 1 || s[64] != ' ' || s[65] != ' ') { bad = ComponentState.Invalid; return null; }
                string name = s.Substring(66).Trim();
                // Rejecting separators and colons keeps every name a plain file directly inside
                // the folder.
                if (name.Length == 0 || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) { bad = ComponentState.Invalid; return null; }
                list.Add(new KeyValuePair<string, string>(s.Substring(0, 64), name));
            }
            if (list.Count == 0) { bad = ComponentState.Invalid; return null; }
            return list;
        }

        internal static List<KeyValuePair<string, string>> ReadManifest(string dir, out ComponentState bad)
        {
            bad = ComponentState.Ok;
            string mf = Path.Combine(dir, "verified.sha256");
            string[] lines;
            try
            {
                // A missing file and an unreadable file both report NoManifest; only a file that
                // reads but fails to parse reports Invalid.
                if (!File.Exists(mf)) { bad = ComponentState.NoManifest; return null; }
                using (var fs = new FileStream(mf, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8, true))
                    lines = sr.ReadToEnd().Split('\n');
            }
            catch { bad = ComponentState.NoManifest; return null; }
            return ParseManifest(lines, out bad);
        }

        /// <summary>选定用来核对的清单：优先用出厂副本里的清单。</summary>
        internal static List<KeyValuePair<string, string>> Expected(string dir, ComponentPack pack, out ComponentState bad, out string source)
        {
            bad = ComponentState.Ok; source = "校验清单文件";
            // When the pack has a manifest, it is used even if the folder has its own
            // verified.sha256; the folder's file is read only when the pack has none.
            if (pack != null && pack.Manifest != null) { source = "出厂副本"; return pack.Manifest; }
            return ReadManifest(dir, out bad);
        }

        public static ComponentCheck Verify(string dir)
        {
            return Verify(dir, null);
        }

        public static ComponentCheck Verify(string dir, ComponentPack pack)
        {
            ComponentState bad; string source;
            var expect = Expected(dir, pack, out bad, out source);
            // Without a manifest, the result names verified.sha256 as the failing file and has no
            // per-file entries.
            if (expect == null) return new ComponentCheck { State = bad, File = "verified.sha256", Dir = dir, Source = source };
            var worst = new ComponentCheck { State = ComponentState.Ok, Dir = dir, Source = source };
            foreach (var kv in expect)
            {
                // Hashes are compared in upper case; a file's State is assigned only when it
                // fails.
                var f = new ComponentFile { Name = kv.Value, Expected = kv.Key.ToUpperInvariant() };
                string act = HashRetry(Path.Combine(dir, kv.Value), out bad);
                if (act == null)
                {
                    f.State = bad;
                    f.Error = bad == ComponentState.Missing ? "文件不存在" : "文件被占用或无法读取";
                }
                else
                {
                    f.Actual = act.ToUpperInvariant();
                    if (!f.Actual.Equals(f.Expected, StringComparison.OrdinalIgnoreCase)) f.State = ComponentState.Mismatch;
                }
                worst.Files.Add(f);
                // Only the first failure sets the overall State and File, while later failures are
                // still listed in Files. Example: file a missing and file b mismatched gives
                // Missing with File a.
                if (f.State != ComponentState.Ok && worst.State == ComponentState.Ok)
                {
                    worst.State = f.State;
                    worst.File = f.Name;
                }
            }
            return worst;
        }

        /// <summary>把一份已验证通过的副本记到缓存里。</summary>
        public static void Remember(string dir, string cache)
        {
            Remember(dir, cache, null);
        }

        public static void Remember(string dir, string cache, ComponentPack pack)
        {
            try
            {
                // Nothing is copied when the folder is the cache itself; full paths are compared
                // without a trailing backslash and ignoring case.
                if (string.Equals(Path.GetFullPath(dir).TrimEnd('\\'),
                                  Path.GetFullPath(cache).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
                // Copying is also skipped when the cache already verifies and has the same
                // manifest text, so a good cache is not rewritten on every check.
                if (Verify(cache, pack).Ok && SameManifest(dir, cache)) return;
                CopyTree(dir, cache, false);
            }
            catch (Exception ex) { Program.Log(ex); }
        }

        static bool SameManifest(string a, string b)
        {
            // The comparison is exact text; any read error counts as different, which leads to a
            // fresh copy.
            try { return File.ReadAllText(Path.Combine(a, "verified.sha256")) == File.ReadAllText(Path.Combine(b, "verified.sha256")); }
            catch { return false; }
        }

        /// <summary>用完好备份覆盖安装文件夹里的组件；没有备份就用 出厂副本（taskbar-factory.zip）。</summary>
        public static bool Repair(string dir, string cache, out string how)
        {
            return Repair(dir, cache, null, out how);
        }

        public static bool Repair(string dir, string cache, ComponentPack pack, out string how)
        {
            how = null;
            // The cache counts only if it verifies against the same expected manifest as the
            // folder.
            ComponentCheck good = cache == null ? null : Verify(cache, pack);
            bool cacheOk = good != null && good.Ok;
            bool factoryOk = pack != null && pack.SelfCheck();
            if (!cacheOk && !factoryOk) { how = "没有可用的完好备份"; return false; }
            try
            {
                // 先用备份（可以整个覆盖，它是完整副本）
                if (cacheOk) CopyTree(cache, dir, true);
                // 再用出厂副本补：缺的补上，内容不对的换掉，自己多出来的文件（含自身）不动
                if (factoryOk) ExtractMissingOrWrong(pack, dir);
            }
            catch (Exception ex) { how = "还原失败：" + ex.Message; return false; }
            // The pack is named whenever it was usable, even if the cache was copied first.
            how = cacheOk && !factoryOk ? "已从备份还原组件"
                                        : "已从 出厂副本（taskbar-factory.zip）还原组件";
            return true;
        }

        internal static void ExtractMissingOrWrong(ComponentPack pack, string dir)
        {
            Directory.CreateDirectory(dir);
            var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Names in the pack that are not listed here, except verified.sha256, are written only
            // when absent.
            foreach (var kv in pack.Manifest) expected[kv.Value] = kv.Key;  // 文件名 -> 期望哈希
            foreach (string name in pack.Names)
            {
                // Zip names use / and are converted to the local separator; names can include
                // subfolders.
                string dest = Path.Combine(dir, name.Replace('/', Path.DirectorySeparatorChar));
                string parent = Path.GetDirectoryName(dest);
                if (!Directory.Exists(parent)) Directory.CreateDirectory(parent);
                byte[] content = pack.Get(name);
                bool exists = File.Exists(dest);
                bool listed = expected.ContainsKey(name);
                if (exists)
                {
                    // 不在清单里的文件不属于我们（用户自己的）：不动。verified.sha256 本身要保证是正确的
                    if (!listed && !name.Equals("verified.sha256", StringComparison.OrdinalIgnoreCase)) continue;
                    string act = null;
                    try { act = HashFile(dest); } catch { }
                    // An existing file that cannot be hashed is treated as wrong and replaced.
                    if (act != null && act.Equals(HashBytes(content), StringComparison.OrdinalIgnoreCase)) continue;
                }
                // 写到一次性文件名再改名：被占用的旧文件改名为 bad-*，之后再清理
                string tmp = dest + ".new-" + Guid.NewGuid().ToString("N").Substring(0, 6);
                File.WriteAllBytes(tmp, content);
                if (exists)
                {
                    // A file in use can often be renamed but not deleted, and the renamed copy is
                    // removed later. If both rename and delete fail, tmp is removed and an
                    // IOException stops the whole extraction.
                    string held = dest + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    try { File.Move(dest, held); }
                    catch
                    {
                        try { File.Delete(dest); }
                        catch
                        {
                            try { File.Delete(tmp); } catch { }
                            throw new IOException("无法替换 " + Path.GetFileName(dest) + "（被占用）");
                        }
                    }
                }
                // File.Move fails while dest still exists, so this step depends on the rename or
                // delete above.
                File.Move(tmp, dest);
            }
            // 清掉上一轮被占用留下来的 bad-*（此刻可能已经能删了）
            foreach (string bad in Directory.GetFiles(dir, "*.bad-*", SearchOption.AllDirectories))
                try { File.Delete(bad); } catch { }
        }

        /// <summary>
        /// onlyDifferent true is the restore direction: zips are copied and identical files are
        /// skipped. False is the backup direction: zips are left out and every file is copied.
        /// </summary>
        internal static void CopyTree(string from, string to, bool onlyDifferent)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                // 备份只含组件本身，不含自己收藏的 出厂副本（taskbar-factory.zip）
                if (f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && !onlyDifferent) continue;
                // Leftover .bad- and .new- files from earlier replacements are never copied.
                if (f.IndexOf(".bad-", StringComparison.OrdinalIgnoreCase) >= 0
                    || f.IndexOf(".new-", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string dst = Path.Combine(to, Path.GetFileName(f));
                if (File.Exists(dst))
                {
                    if (onlyDifferent && SameFile(f, dst)) continue;
                    string held = dst + ".bad-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    // This uses the same rename-then-delete fallback as extraction, but failures
                    // are ignored; if File.Copy then throws, the whole copy stops.
                    try { File.Move(dst, held); }
                    catch { try { File.Delete(dst); } catch { } }
                }
                File.Copy(f, dst, true);
            }
            // Each recursion level copies with the same mode and cleans its own .bad- files.
            foreach (string d in Directory.GetDirectories(from))
                CopyTree(d, Path.Combine(to, Path.GetFileName(d)), onlyDifferent);
            // 清掉打不开的旧换出文件（旧进程已结束的话这里就删掉了）
            foreach (string b in Directory.GetFiles(to, "*.bad-*"))
                try { File.Delete(b); } catch { }
        }

        static bool SameFile(string a, string b)
        {
            try
            {
                var fa = new FileInfo(a); var fb = new FileInfo(b);
                // Lengths are compared first so files of different sizes are not hashed; any error
                // counts as different, which causes a copy.
                return fa.Length == fb.Length && HashFile(a) == HashFile(b);
            }
            catch { return false; }
        }

        public static ComponentCheck Ensure(string dir, string cache, out string note)
        {
            return Ensure(dir, cache, null, false, null, out note);
        }

        public static ComponentCheck Ensure(string dir, string cache, ComponentPack pack,
                                            bool allowUnverified, string runDir, out string note)
        {
            note = null;
            ComponentCheck check = Verify(dir, pack);
            // A folder that verifies is backed up on every successful check.
            if (check.Ok) { Remember(dir, cache, pack); return check; }
            if (check.State == ComponentState.Busy) { note = check.Text; return check; }  // 文件只是被占用：还原也没用，等不占用了再说
            string how;
            if (Repair(dir, cache, pack, out how))
            {
                // Repair returning true only means the copy ran, so the folder is verified again
                // before it is trusted.
                ComponentCheck again = Verify(dir, pack);
                if (again.Ok) { note = how; Remember(dir, cache, pack); return again; }
                if (again.State == ComponentState.Busy) { note = again.Text; return again; }
                check = again;
            }
            // 安装文件夹 / 备份都不行：出厂副本自检完好时，把它只释放到每用户目录再用（安装文件夹仍只读）
            if (pack != null && runDir != null && pack.SelfCheck())
            {
                try
                {
                    // The run folder is filled from the pack alone, never from the cache.
                    ExtractMissingOrWrong(pack, runDir);
                    ComponentCheck fromFac = Verify(runDir, pack);
                    if (fromFac.Ok)
                    {
                        note = "安装文件夹里的组件无法修复（" + check.Text
                             + (how != null ? "；" + how : "") + "），已改用 出厂副本释放到：" + runDir;
                        return fromFac;
                    }
                    if (fromFac.State == ComponentState.Busy) { note = fromFac.Text; return fromFac; }
                }
                catch (Exception ex) { how = (how == null ? "" : how + "；") + "出厂副本释放失败：" + ex.Message; }
            }
            // 文件不是比特完全相同，但签名有效、版本与出厂相同：可选地放行
            if (allowUnverified && check.State == ComponentState.Mismatch)
            {
                string why;
                if (UnverifiedAcceptable(dir, pack, out why))
                {
                    // The returned check keeps its per-file mismatch list but reports Ok, and Code
                    // switches to the unverified variant.
                    check.UnverifiedAllowed = true;
                    check.State = ComponentState.Ok;
                    note = "按设置允许使用未通过哈希校验的 TranslucentTB（" + why + "）";
                    return check;
                }
                how = (how == null ? "" : how + "；") + "未通过校验的文件也不符合“版本相同且签名有效”：" + why;
            }
            note = check.Text + (how != null ? "（" + how + "）" : "");
            return check;
        }

        /// <summary>文件不是出厂副本的一字不差的拷贝时，再看这两条放不放行：签名无效就不行，版本与出厂不同的也不行。</summary>
        internal static bool UnverifiedAcceptable(string dir, ComponentPack pack, out string why)
        {
            why = "";
            string exe = Path.Combine(dir, "TranslucentTB.exe");
            try
            {
                if (!File.Exists(exe)) { why = "没有 TranslucentTB.exe"; return false; }
                string signer;
                string sig = Authenticode.Status(exe, out signer);
                // When the test hook is set, its answer alone decides; otherwise only the exact
                // valid-status string from Authenticode passes.
                if (!(SignatureOk != null ? SignatureOk(exe, signer) : sig == "有效"))
                {
                    why = "签名：" + sig;
                    return false;
                }
                string ver = FileVer(exe);
                string expect = pack != null ? pack.Version : "";
                // An empty pack version, as with a manifest that has no version line, skips the
                // version test so the signature alone decides.
                if (!String.IsNullOrEmpty(expect) && !String.Equals(ver, expect, StringComparison.OrdinalIgnoreCase))
                {
                    why = "版本 " + ver + " 与出厂版本 " + expect + " 不同";
                    return false;
                }
                why = "版本 " + ver + "，签名有效" + (signer.Length > 0 ? "（" + signer + "）" : "");
                return true;
            }
            catch (Exception ex) { why = ex.Message; return false; }
        }

        internal static string FileVer(string path)
        {
            // A missing version resource and a read error both give an empty string.
            try { return FileVersionInfo.GetVersionInfo(path).FileVersion ?? ""; } catch { return ""; }
        }

        /// <summary>诊断文本：组件文件夹、出厂副本、备份和每个文件的校验情况。</summary>
        public static string Describe(string dir, string cache, ComponentPack pack, bool full)
        {
            var b = new System.Text.StringBuilder();
            // 先给出路径：有时文件夹名相同但差一个字符，或实际装在别处，光看“缺失”猜不出来
            b.AppendLine("ClearDesk 所在文件夹：" + Program.Base);
            b.AppendLine("检查的组件文件夹：" + dir + (Directory.Exists(dir) ? "" : "（不存在）"));
            // Covers three pack states: self-check passed, zip present but failing, or manifest
            // only; Origin names the source in each case.
            b.AppendLine("出厂副本：" + (pack == null ? "此版本没有（只能用文件夹里的校验清单）"
                : (pack.SelfCheck() ? "完好，" + pack.Origin : pack.HasFiles ? "自检未通过，" + pack.Origin : "清单已编译进 ClearDesk.exe，文件：" + pack.Origin)
                    + (String.IsNullOrEmpty(pack.Version) ? "" : "，TranslucentTB " + pack.Version)));
            b.AppendLine("完好备份：" + CacheText(cache, pack));
            b.AppendLine("每用户副本：" + (Directory.Exists(RunDir) ? RunDir : "无"));

            // Verify runs again here so the file list reflects the folder at the moment of the
            // report.
            ComponentCheck check = Verify(dir, pack);
            b.AppendLine("校验依据：" + check.Source + "；结果：" + check.Code + " " + check.Text);
            foreach (ComponentFile f in check.Files)
            {
                string path = Path.Combine(dir, f.Name);
                try
                {
                    if (File.Exists(path))
                    {
                        var fi = new FileInfo(path);
                        f.Size = fi.Length;
                        f.Mtime = fi.LastWriteTime;
                        f.Attributes = fi.Attributes.ToString();
                        f.Version = FileVer(path);
                        string sigSigner;
                        f.Signature = Authenticode.Status(path, out sigSigner)
                            + (sigSigner.Length > 0 ? " " + sigSigner : "");
                        // Checks for the Zone.Identifier alternate data stream in two ways: by
                        // File.Exists, then by opening it directly.
                        f.Zone = File.Exists(path + ":Zone.Identifier") || ZoneExists(path);
                    }
                }
                catch (Exception ex) { f.Error = f.Error + " " + ex.Message; }
                // Any state other than Ok, Mismatch or Missing prints as busy.
                b.AppendLine("  " + f.Name + "  " + (f.State == ComponentState.Ok ? "一致" : f.State == ComponentState.Mismatch ? "★不一致" : f.State == ComponentState.Missing ? "★缺失" : "★被占用"));
                b.AppendLine("     期望 " + f.Expected);
                b.AppendLine("     实际 " + (f.Actual ?? "（读不到：" + f.Error + "）"));
                if (f.Size >= 0) b.AppendLine("     大小 " + f.Size + " 字节，修改时间 " + f.Mtime.ToString("yyyy-MM-dd HH:mm:ss")
                                              + "，版本 " + f.Version + "，签名 " + f.Signature + (f.Zone ? "，带“来自网络”标记" : "") + "，属性 " + f.Attributes);
            }

            ComponentState vbad;
            var fromDisk = ReadManifest(dir, out vbad);
            if (fromDisk == null)
                b.AppendLine("文件夹里的 verified.sha256：" + (vbad == ComponentState.NoManifest ? "缺失或读不了" : "格式无效"));
            else if (pack != null && pack.Manifest != null)
            {
                // Order is ignored; names are compared case-sensitively and hashes ignoring case,
                // while ComponentPack.SameManifest ignores case for both.
                bool same = fromDisk.Count == pack.Manifest.Count && fromDisk.TrueForAll(kv => pack.Manifest.Exists(p => p.Value == kv.Value && p.Key.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)));
                b.AppendLine("文件夹里的 verified.sha256：" + (same ? "与出厂清单相同" : "与出厂清单不同（可能是从别的版本复制来的旧清单；已不影响判断）"));
            }

            // Process details are added only to the full report.
            if (full) b.Append(Running(dir));
            return b.ToString();
        }

        static bool ZoneExists(string path)
        {
            try { using (new FileStream(path + ":Zone.Identifier", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return true; }
            catch { return false; }
        }

        static string CacheText(string cache, ComponentPack pack)
        {
            if (cache == null || !Directory.Exists(cache)) return "无（" + cache + "）";
            ComponentCheck c = Verify(cache, pack);
            return cache + (c.Ok ? "，完好" : "，不可用：" + c.Text);
        }

        /// <summary>当前正在运行的组件：是不是这个文件夹里的那份。</summary>
        public static string Running(string dir)
        {
            var b = new System.Text.StringBuilder();
            try
            {
                foreach (Process p in Process.GetProcessesByName("TranslucentTB"))
                {
                    string path = "";
                    try { path = p.MainModule.FileName; } catch (Exception ex) { path = "（读不到：" + ex.Message + "）"; }
                    // A path counts as inside dir only when it starts with dir plus a backslash,
                    // so a sibling folder such as dir2 does not match.
                    b.AppendLine("正在运行的 TranslucentTB：PID " + p.Id + "，" + path
                        + (path.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ? "（就是这个文件夹里的）" : "（不是这个文件夹里的）"));
                    p.Dispose();
                }
            }
            catch { }
            try
            {
                foreach (Process p in Process.GetProcessesByName("explorer"))
                {
                    try
                    {
                        foreach (ProcessModule m in p.Modules)
                        {
                            // Every explorer process is searched for modules with either name
                            // prefix; access errors for one process are skipped and the next
                            // process is tried.
                            if (m.ModuleName.StartsWith("ExplorerTAP", StringComparison.OrdinalIgnoreCase)
                                || m.ModuleName.StartsWith("ExplorerHooks", StringComparison.OrdinalIgnoreCase))
                            {
                                string h;
                                try { h = HashFile(m.FileName); } catch { h = "读不到"; }
                                string note = "";
                                try
                                {
                                    // The loaded module is compared with the file of the same name
                                    // in dir; there is no note when dir has no such file.
                                    string want = Path.Combine(dir, m.ModuleName);
                                    if (File.Exists(want))
                                        note = h.Equals(HashFile(want), StringComparison.OrdinalIgnoreCase) ? "，与这个文件夹里的相同" : "，★与这个文件夹里的不同（旧版 TranslucentTB 的残留，需要注销或重启 Windows 才会卸载）";
                                }
                                catch { }
                                b.AppendLine("资源管理器 (PID " + p.Id + ") 已加载：" + m.FileName + "，SHA-256 " + h + note);
                            }
                        }
                    }
                    catch { }
                    p.Dispose();
                }
            }
            catch { }
            try
            {
                // Lists each file in the temporary subfolder with its byte size; a read error
                // drops the whole line.
                string tmp = Path.Combine(Path.GetTempPath(), "TranslucentTB");
                if (Directory.Exists(tmp))
                    b.AppendLine("临时目录 " + tmp + "：" + String.Join("、", System.Linq.Enumerable.Select(Directory.GetFiles(tmp), f => Path.GetFileName(f) + "(" + new FileInfo(f).Length + ")")));
            }
            catch { }
            return b.ToString();
        }
    }
}
