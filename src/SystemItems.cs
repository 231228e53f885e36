/*
 * Maps a fixed set of shell folder objects to shell:::{CLSID} paths and provides lookup, opening,
 * icon and desktop-visibility queries for them. Every query goes through Find, which matches a
 * path only when it equals, ignoring case, the path of one of the five entries in All. The recycle
 * bin also gets native calls that test whether it holds items, choose its stock icon and empty it.
 * RecycleBinFull, EmptyAction and DesktopFlag are replaceable delegates whose defaults make those
 * native or registry calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ClearDesk {
	// 「此电脑」「回收站」「控制面板」「用户文件夹」「网络」不是文件，而是外壳命名空间里的文件夹对象，
	// 用 explorer.exe shell:::{CLSID} 打开；路径一律从这张表里取。
	internal sealed class SystemItem {
		public string Path, Name, Clsid, Tip;
	}

	internal static class SystemItems {
		internal const string Prefix = "shell:::";
		internal static readonly SystemItem Computer = new SystemItem { Name = "此电脑", Clsid = "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", Tip = "打开此电脑" };
		internal static readonly SystemItem RecycleBin = new SystemItem { Name = "回收站", Clsid = "{645FF040-5081-101B-9F08-00AA002F954E}", Tip = "打开回收站" };
		internal static readonly SystemItem ControlPanel = new SystemItem { Name = "控制面板", Clsid = "{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}", Tip = "打开控制面板" };
		internal static readonly SystemItem UserFiles = new SystemItem { Name = "用户文件夹", Clsid = "{59031a47-3f72-44a7-89c5-5595fe6b30ee}", Tip = "打开用户文件夹" };
		internal static readonly SystemItem Network = new SystemItem { Name = "网络", Clsid = "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", Tip = "打开网络" };
		internal static readonly SystemItem[] All = { Computer, RecycleBin, ControlPanel, UserFiles, Network };
		/// <summary>
		/// Path is filled here so it always equals the prefix followed by the CLSID.
		/// </summary>
		static SystemItems() { foreach (var i in All) i.Path = Prefix + i.Clsid; }

		internal static SystemItem Find(string path) {
			// The prefix test comes first, so null, empty or non-shell paths return null without
			// scanning All.
			if (string.IsNullOrEmpty(path) || !path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;
			return All.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
		}
		internal static bool IsSystem(string path) => Find(path) != null;
		internal static bool IsRecycleBin(string path) { var i = Find(path); return i != null && i == RecycleBin; }

		internal static string NameOf(string path) { var i = Find(path); return i == null ? null : i.Name; }
		// 外壳解析名：去掉开头的 shell:，留下 ::{CLSID}
		internal static string ParsingName(string path) => Find(path) == null ? path : path.Substring("shell:".Length);

		// 只生成启动信息，由调用方自己 Start
		internal static ProcessStartInfo OpenCommand(string path) {
			var i = Find(path);
			// explorer.exe receives the full shell::: path as its argument; an unknown path gives
			// null.
			return i == null ? null : new ProcessStartInfo("explorer.exe", i.Path) { UseShellExecute = true };
		}

		/// <summary>
		/// Returns false both for an unknown path and for a failed start; only the failure is
		/// logged.
		/// </summary>
		internal static bool Open(string path) { try { var psi = OpenCommand(path); if (psi == null) return false; Process.Start(psi); return true; } catch (Exception e) { Program.Log(e); return false; } }

		// 回收站有没有内容：用 SHQueryRecycleBin 查所有驱动器回收站的项数，查询失败就当作空
		[System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBin", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		static extern int SHQueryRecycleBin(string root, ref RBINFO info);
		struct RBINFO { public int size; public long bytes; public long items; }

		// 清空回收站：flags 为 0，照常确认、显示进度并播放声音
		[System.Runtime.InteropServices.DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);

		internal static Func<bool> RecycleBinFull = DefaultFull;
		/// <summary>
		/// A negative result counts as failure; a null root targets every drive's bin.
		/// </summary>
		internal static Func<IntPtr, bool> EmptyAction = hwnd => { try { return SHEmptyRecycleBin(hwnd, null, 0) >= 0; } catch (Exception e) { Program.Log(e); return false; } };
		internal static Func<string, int?> DesktopFlag = ReadFlag;
		/// <summary>
		/// size must be set before the call because the native function reads it; only a zero
		/// result with a positive item count means full.
		/// </summary>
		static bool DefaultFull() { try { var info = new RBINFO { size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(RBINFO)) }; return SHQueryRecycleBin(null, ref info) == 0 && info.items > 0; } catch { return false; } }

		// 回收站的系统库存图标：空为 31，有内容为 32；0x4000 = SHGSI_SYSICONINDEX，取系统图像列表里的索引
		[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		struct STOCK { public int size; public IntPtr icon; public int index; public int iconIndex; [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)] public string path; }
		[System.Runtime.InteropServices.DllImport("shell32.dll")]
		static extern int SHGetStockIconInfo(int id, uint flags, ref STOCK info);
		internal static int StockIconIndex(string path) {
			if (!IsRecycleBin(path)) return -1;
			// A path that is not the recycle bin, a nonzero result or an exception all give -1.
			try { var info = new STOCK { size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(STOCK)) }; return SHGetStockIconInfo(RecycleBinFull() ? 32 : 31, 0x4000, ref info) == 0 ? info.index : -1; } catch { return -1; }
		}

		internal static bool Empty(IntPtr hwnd) => EmptyAction(hwnd);

		// 当前用户「桌面图标设置」里的可见性（0 为显示）：先看 NewStartPanel，再看 ClassicStartMenu
		private static int? ReadFlag(string clsid) {
			foreach (var sub in new[] { @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
				@"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\ClassicStartMenu" })
				try { using (var k = Registry.CurrentUser.OpenSubKey(sub)) { var v = k == null ? null : k.GetValue(clsid); if (v is int) return (int)v; } } catch { }
			return null;
		}

		// 用户桌面图标设置里当前显示着的项；没有设置的项里只有回收站当作显示
		internal static List<string> OnDesktop() {
			var list = new List<string>();
			foreach (var i in All) {
				// If a replacement DesktopFlag throws, the item is treated as having no flag.
				int? o; try { o = DesktopFlag(i.Clsid); } catch { o = null; }
				// Examples: flag 0 shows the item and flag 1 hides it; with no flag only the
				// recycle bin is shown.
				bool on = o.HasValue ? o.Value == 0 : i == RecycleBin;   // 回收站：默认出现
				if (i == ControlPanel && !o.HasValue) on = false;   // 控制面板没设过就不显示
				if (on) list.Add(i.Path);
			}
			return list;
		}
	}
}
