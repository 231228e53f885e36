using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ClearDesk
{
    /// <summary>解开到暂存文件夹、已对过 SHA256SUMS.txt 的新版本。</summary>
    internal sealed class StagedPackage
    {
        public string Dir = "";
        /// <summary>相对 Dir 的路径，一律用 "/"。</summary>
        public List<string> Files = new List<string>();
        /// <summary>SHA256SUMS.txt 的内容：相对路径 → 小写 sha256。</summary>
        public Dictionary<string, string> Sums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>更新包（zip）的安全检查、解包和逐个文件的核对。</summary>
    internal static class UpdatePackage
    {
        const string SumsName = "SHA256SUMS.txt";
        const string ExeName = "ClearDesk.exe";

        static readonly string[] Devices = { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
                                             "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9" };
        static readonly Regex SumLine = new Regex(@"^([0-9a-fA-F]{64}) [ *](.+)$");

        /// <summary>
        /// 把包里的一个路径变成安全的相对路径（"/" 分隔，去掉目录项末尾的 "/"）；
        /// 会跳出文件夹、带盘符或根、带数据流、设备名、空段、以点或空格结尾的一律返回 null。
        /// </summary>
        internal static string SafeRelative(string entry)
        {
            if (string.IsNullOrEmpty(entry)) return null;
            string p = entry.Replace('\\', '/');
            if (p.EndsWith("/", StringComparison.Ordinal)) p = p.Substring(0, p.Length - 1);
            if (p.Length == 0 || p[0] == '/' || p.IndexOf(':') >= 0) return null;
            foreach (string seg in p.Split('/'))
            {
                // "." and ".." end with a dot as well, and Windows drops a trailing dot or space.
                if (seg.Length == 0 || seg.EndsWith(".", StringComparison.Ordinal) || seg.EndsWith(" ", StringComparison.Ordinal)) return null;
                if (Devices.Contains(seg.Split('.')[0].TrimEnd(' '), StringComparer.OrdinalIgnoreCase)) return null;
            }
            return p;
        }

        /// <summary>
        /// 找出程序所在的那一层："" 表示 ClearDesk.exe 就在 zip 根上，"ClearDesk-x.y.z/" 表示包了一层文件夹。
        /// 没有、有多个或藏得更深的 ClearDesk.exe 都拒绝。
        /// </summary>
        internal static string FindPrefix(IEnumerable<string> entries)
        {
            List<string> exes = entries.Select(e => (e ?? "").Replace('\\', '/'))
                .Where(e => e.Equals(ExeName, StringComparison.OrdinalIgnoreCase) || e.EndsWith("/" + ExeName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (exes.Count == 0) throw new InvalidDataException("更新包里没有 ClearDesk.exe。");
            if (exes.Count > 1) throw new InvalidDataException("更新包里有多个 ClearDesk.exe。");
            string prefix = exes[0].Substring(0, exes[0].Length - ExeName.Length);
            if (prefix.Length > 0 && prefix.IndexOf('/') != prefix.Length - 1)
                throw new InvalidDataException("更新包里的 ClearDesk.exe 位置不对：" + exes[0]);
            return prefix;
        }

        /// <summary>读 SHA256SUMS.txt（"哈希  路径"，sha256sum 的格式）。格式不对的行、不安全或重复的路径都抛异常。</summary>
        internal static Dictionary<string, string> ParseSums(string text)
        {
            var sums = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = (text ?? "").TrimStart('\uFEFF').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                Match m = SumLine.Match(line);
                string rel = m.Success ? SafeRelative(m.Groups[2].Value) : null;
                if (rel == null) throw new FormatException(SumsName + " 第 " + (i + 1) + " 行格式不正确。");
                if (sums.ContainsKey(rel)) throw new FormatException(SumsName + " 里重复列出了 " + rel + "。");
                sums[rel] = m.Groups[1].Value.ToLowerInvariant();
            }
            return sums;
        }

        /// <summary>解包到 stageFolder 并核对。任何问题都抛异常，且不留下暂存文件夹。</summary>
        internal static StagedPackage Stage(string zipPath, string stageFolder)
        {
            if (Directory.Exists(stageFolder)) Directory.Delete(stageFolder, true);
            var pkg = new StagedPackage { Dir = stageFolder };
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                {
                    List<ZipArchiveEntry> entries = zip.Entries.ToList();
                    string prefix = FindPrefix(entries.Select(e => e.FullName));

                    // 先把每个条目都检查完，再写任何东西。
                    var plan = new List<KeyValuePair<string, ZipArchiveEntry>>();
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ZipArchiveEntry e in entries)
                    {
                        string name = e.FullName.Replace('\\', '/');
                        if (name.Equals(prefix, StringComparison.OrdinalIgnoreCase)) continue;   // the top folder itself
                        string rel = SafeRelative(name) != null && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            ? SafeRelative(name.Substring(prefix.Length)) : null;
                        if (rel == null) throw new InvalidDataException("更新包里有不安全的路径：" + e.FullName);
                        if (name.EndsWith("/", StringComparison.Ordinal)) continue;               // a folder entry
                        if (!seen.Add(rel)) throw new InvalidDataException("更新包里重复出现：" + rel);
                        plan.Add(new KeyValuePair<string, ZipArchiveEntry>(rel, e));
                    }

                    Directory.CreateDirectory(stageFolder);
                    foreach (var kv in plan)
                    {
                        string dest = Path.Combine(stageFolder, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (Stream src = kv.Value.Open())
                        using (FileStream dst = File.Create(dest))
                            src.CopyTo(dst);
                        pkg.Files.Add(kv.Key);
                    }
                }
                Verify(pkg);
                return pkg;
            }
            catch
            {
                try { if (Directory.Exists(stageFolder)) Directory.Delete(stageFolder, true); } catch { }
                throw;
            }
        }

        /// <summary>
        /// 逐个文件对 SHA256SUMS.txt（同时把它读进 package.Sums）：每个文件都要列出且哈希一致，列出的都要在，
        /// ClearDesk.exe 要是 Windows 程序。更新程序在动手前还会再调一次，防止暂存之后文件被改过。
        /// </summary>
        internal static void Verify(StagedPackage package)
        {
            Func<string, string> full = rel => Path.Combine(package.Dir, rel.Replace('/', Path.DirectorySeparatorChar));
            if (!package.Files.Contains(SumsName, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("更新包里没有 " + SumsName + "，无法核对文件。");
            package.Sums = ParseSums(File.ReadAllText(full(SumsName), Encoding.UTF8));

            foreach (string rel in package.Files)
            {
                if (rel.Equals(SumsName, StringComparison.OrdinalIgnoreCase)) continue;
                string want;
                if (!package.Sums.TryGetValue(rel, out want)) throw new InvalidDataException("文件没有列在 " + SumsName + " 里：" + rel);
                if (UpdateCrypto.Sha256Hex(full(rel)) != want) throw new InvalidDataException("文件与 " + SumsName + " 不一致：" + rel);
            }
            foreach (string rel in package.Sums.Keys)
                if (!package.Files.Contains(rel, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("更新包里缺少文件：" + rel);

            if (!package.Files.Contains(ExeName, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("更新包里没有 ClearDesk.exe。");
            var head = new byte[2];
            using (FileStream fs = File.OpenRead(full(ExeName)))
                if (fs.Read(head, 0, 2) != 2 || head[0] != (byte)'M' || head[1] != (byte)'Z')
                    throw new InvalidDataException("更新包里的 ClearDesk.exe 不是 Windows 程序。");
        }
    }
}
