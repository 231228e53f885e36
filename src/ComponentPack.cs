/*
 * Supplies the component files used for checking and restoring: a manifest embedded in the
 * assembly, optionally paired with a zip shipped next to the program. Current calls Build once,
 * lazily. Build parses the embedded manifest and uses the zip only when the zip's own manifest
 * matches and every listed file hashes correctly; otherwise it returns a manifest-only pack with
 * no files. Load unpacks the zip on first use into an in-memory map from path to bytes, ignoring
 * case, and reads version.txt. Manifest, Get, Names and SelfCheck all read through that map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO.Compression;
using Microsoft.Win32;

namespace ClearDesk {
	// 任务栏组件包：嵌入的校验清单与夹带的 taskbar-factory.zip 对得上就用压缩包，否则只用清单。
	// 来源和原因记在 Origin 里，设置窗的组件栏直接显示。
	internal sealed class ComponentPack {
		internal const string ResourceName = "ClearDesk.taskbar.zip";
		private readonly byte[] zip;
		/// <summary>
		/// Filled by Load on first access and reused afterwards; null until then.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, byte[]> files;
		private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> manifest;
		private static ComponentPack embedded;
		/// <summary>
		/// Reset clears this flag and embedded together, which forces the next Current read to
		/// build again.
		/// </summary>
		private static bool embeddedLoaded;
		internal const string FactoryFile = "taskbar-factory.zip";   // 发布物里夹带的出厂组件包
		internal const string AnchorResource = "ClearDesk.taskbar.manifest";   // 嵌入程序集的校验清单资源
		// 测试探针：替换 Current 的来源
		internal static System.Func<ComponentPack> Provider;
		private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> anchor;
		// 有压缩包时取包里 version.txt 的版本，仅清单时取清单里 version: 那一行
		public string Version { get { try { Load(); } catch { } return version; } }
		private string version = "";
		public string Origin = "";   // 当前用的组件从哪来、为什么那样（设置窗的组件栏直接显示）

		public ComponentPack(byte[] zipBytes) { zip = zipBytes; }

		public static ComponentPack Current {
			get {
				if (Provider != null) return Provider();
				if (!embeddedLoaded) {
					// The flag is set before Build runs, so if Build throws, embedded stays null
					// and later reads return null without retrying or logging again.
					embeddedLoaded = true;
					try { embedded = Build(ReadAnchor(), System.IO.Path.Combine(Program.Base, FactoryFile)); } catch (System.Exception e) { Program.Log(e); }
				}
				return embedded;
			}
		}
		internal static void Reset() { embeddedLoaded = false; embedded = null; }

		// 读嵌入的清单；没有这条资源就返回 null
		private static string ReadAnchor() {
			using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(AnchorResource)) {
				if (s == null) return null;
				using (var r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8)) return r.ReadToEnd();
			}
		}
		// 清单与压缩包对得上（条目相同且包内自检通过）才用压缩包，任何一环对不上都退为仅清单
		internal static ComponentPack Build(string anchorText, string zipPath) {
			// Without the embedded resource there is no pack at all, and callers fall back to the
			// manifest file in the folder.
			if (anchorText == null) return null;
			string version = "";
			var lines = new System.Collections.Generic.List<string>();
			foreach (var raw in anchorText.Split('\n')) {
				// Removing CR, spaces and a BOM makes CRLF and BOM-prefixed text parse the same
				// way; a line starting with version: sets the version from the text after that
				// 8-character prefix and is not passed to the parser.
				var l = raw.Trim('\r', ' ', '\uFEFF');
				if (l.StartsWith("version:", System.StringComparison.OrdinalIgnoreCase)) version = l.Substring(8).Trim();
				else if (l.Length > 0) lines.Add(l);
			}
			ComponentState st;
			var m = TaskbarComponent.ParseManifest(lines, out st);
			// A malformed or empty embedded manifest gives null, the same as having no resource.
			if (m == null) return null;
			string why;
			if (zipPath != null && System.IO.File.Exists(zipPath)) {
				try {
					var p = new ComponentPack(System.IO.File.ReadAllBytes(zipPath));
					// anchor is unset on this pack, so p.Manifest comes from the zip's own
					// verified.sha256; it must match the embedded entries, and every file must
					// hash correctly.
					if (SameManifest(p.Manifest, m) && p.SelfCheck()) { p.Origin = zipPath; return p; }
					why = zipPath + "（与本版本的清单不符，未使用）";
				} catch (System.Exception e) { why = zipPath + "（读不了：" + e.Message + "）"; }
			} else why = "没有 " + FactoryFile;
			// This pack has no zip, so HasFiles is false, SelfCheck fails and Manifest returns the
			// embedded entries.
			return new ComponentPack(null) { anchor = m, version = version, Origin = "仅清单（" + why + "）" };
		}
		internal static bool SameManifest(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> a, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> b) {
			// The comparison ignores order and ignores case for both hash and name; with equal
			// counts, each entry of a only needs some matching entry in b.
			return a != null && b != null && a.Count == b.Count && a.All(e => b.Any(x => x.Value.Equals(e.Value, System.StringComparison.OrdinalIgnoreCase) && x.Key.Equals(e.Key, System.StringComparison.OrdinalIgnoreCase)));
		}

		public bool HasFiles => zip != null;

		// 把目录里的文件（跳过 .zip）打成内存中的组件包
		public static ComponentPack FromFolder(string dir) {
			var ms = new System.IO.MemoryStream();
			// leaveOpen is true so ms can still be read after the archive is disposed, which is
			// when the archive writes its central directory; ToArray runs only after that.
			using (var a = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
			foreach (var f in System.IO.Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories)) {
				// Builds a relative path with forward slashes: for dir C:\x, the file
				// C:\x\sub\a.dll gives sub/a.dll. Zips are skipped so a bundled pack is not nested
				// inside the new one.
				var rel = f.Substring(dir.TrimEnd('\\').Length + 1).Replace('\\', '/');
				if (rel.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase)) continue;
				using (var s = a.CreateEntry(rel, System.IO.Compression.CompressionLevel.Optimal).Open()) { var b = System.IO.File.ReadAllBytes(f); s.Write(b, 0, b.Length); }
			}
			return new ComponentPack(ms.ToArray());
		}

		private System.Collections.Generic.Dictionary<string, byte[]> Load() {
			if (files != null) return files;
			var d = new System.Collections.Generic.Dictionary<string, byte[]>(System.StringComparer.OrdinalIgnoreCase);
			// A manifest-only pack gets an empty map, so Get returns null for every name.
			if (zip == null) return files = d;
			using (var a = new System.IO.Compression.ZipArchive(new System.IO.MemoryStream(zip), System.IO.Compression.ZipArchiveMode.Read)) {
				foreach (var e in a.Entries) {
					// Names ending in / are directory entries and hold no data.
					if (e.FullName.EndsWith("/")) continue;
					using (var s = e.Open()) { var m = new System.IO.MemoryStream(); s.CopyTo(m); d[e.FullName.Replace('\\', '/')] = m.ToArray(); }
				}
			}
			files = d;
			byte[] v;
			// version.txt in the zip replaces the version, which is otherwise set only from the
			// embedded manifest; this is why Version calls Load first.
			if (d.TryGetValue("version.txt", out v)) version = System.Text.Encoding.UTF8.GetString(v).Trim();
			return d;
		}
		public System.Collections.Generic.IEnumerable<string> Names => Load().Keys;
		public byte[] Get(string rel) { byte[] b; return Load().TryGetValue(rel.Replace('\\', '/'), out b) ? b : null; }

		// 清单条目（哈希 → 相对路径）：优先用嵌入的清单，否则读包里的 verified.sha256
		public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> Manifest {
			get {
				if (manifest != null) return manifest;
				// The embedded manifest takes priority over anything inside the zip.
				if (anchor != null) return manifest = anchor;
				try {
					var t = Get("verified.sha256");
					// A missing verified.sha256 leaves manifest null, so the lookup is repeated on
					// the next read.
					if (t == null) return null;
					ComponentState st;
					manifest = TaskbarComponent.ParseManifest(System.Text.Encoding.UTF8.GetString(t).Split('\n'), out st);
				} catch { manifest = null; }
				return manifest;
			}
		}
		// 包内自检：清单里每个条目都得在包里且哈希一致。清单能随包一起被换，所以只挡传输或打包时的损坏
		public bool SelfCheck() {
			var m = Manifest;
			if (m == null || zip == null) return false;
			// Stops at the first missing or mismatched entry; files that are in the zip but not in
			// the manifest are not checked.
			foreach (var e in m) { var b = Get(e.Value); if (b == null) return false; if (!TaskbarComponent.HashBytes(b).Equals(e.Key, System.StringComparison.OrdinalIgnoreCase)) return false; }
			return true;
		}
	}
}
