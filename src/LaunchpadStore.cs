/*
 * Maintains the launchpad's item list inside the settings object: pinned paths in user order, plus
 * desktop items, minus paths the user removed. Every mutator edits the pinned or hidden list and
 * then calls Changed, which saves settings, runs the optional TestChanged callback and reloads
 * each open LaunchpadWindow. All path comparisons ignore case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WFI = System.Windows.Input;
using WFM = System.Windows.Media;
using WSI = System.Windows.Interop;
using SMA = System.Windows.Media.Animation;
using SWB = System.Windows.Controls.Border;
using SWT = System.Windows.Controls.TextBlock;
using SWP = System.Windows.Controls.Panel;
using SSize = System.Windows.Size;
using DPoint = System.Drawing.Point;
using DSize = System.Drawing.Size;

namespace ClearDesk
{
    // ── 启动台的“按应用”增删 ──────────────────
    // 真相只有一份：固定清单 + 桌面，再减去用户移除的项。
    internal static class LaunchpadStore
    {
        // 测试用回调：列表变化后调用；运行时为 null。
        internal static Action TestChanged;

        /// <summary>
        /// The first access stores an empty list in Program.S, so callers never see null; Hidden
        /// works the same way.
        /// </summary>
        private static List<string> Pinned
        { get { return Program.S.LaunchpadItems ?? (Program.S.LaunchpadItems = new List<string>()); } }

        private static List<string> Hidden
        { get { return Program.S.LaunchpadHidden ?? (Program.S.LaunchpadHidden = new List<string>()); } }

        // ── 合成：固定 + （桌面 − 已固定），去重后排除已移除的 ────
        internal static List<string> Compose(IEnumerable<string> desktop,
            IList<string> pinned, IList<string> hidden)
        {
            var hide = new HashSet<string>(hidden ?? new string[0], Cmp);
            // 比较不区分大小写，同一路径不会重复显示。
            var pin = new HashSet<string>(pinned ?? new string[0], Cmp);
            // Example: pinned [C:\A.exe], desktop [c:\a.exe, D.lnk] and hidden [d.lnk] give
            // [C:\A.exe]. The desktop copy of A is skipped as already pinned, and D is skipped as
            // hidden. Pinned order comes first, then desktop order.
            return (pinned ?? new string[0]).Concat((desktop ?? new string[0]).Where(d => !pin.Contains(d)))
                .Distinct(Cmp).Where(p => !hide.Contains(p)).ToList();
        }

        internal static List<string> Paths()
        {
            return Compose(Program.DesktopItems(), Pinned, Hidden);
        }

        internal static bool IsPinned(string path)
        {
            return Pinned.Contains(path, Cmp);
        }

        // 用户从启动台移除的项。
        internal static IList<string> Removed { get { return Hidden.ToList(); } }

        internal static int Pin(IEnumerable<string> paths)
        {
            int added = 0;
            foreach (string raw in paths ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Surrounding spaces and double quotes are stripped. Changed runs even when
                // nothing new was pinned, because an entry may still have been unhidden.
                string p = raw.Trim().Trim('"');
                Hidden.RemoveAll(h => Cmp.Equals(h, p));          // 又拖进来 = 撤销一次删除
                if (Pinned.Contains(p, Cmp)) continue;            // 已经固定 → 它本来就在
                Pinned.Add(p);
                added++;
            }
            Changed();
            return added;
        }

        // 移除：只记入隐藏清单，不删除文件。
        internal static void Remove(string path)
        {
            if (!Hidden.Contains(path, Cmp)) Hidden.Add(path);   // 幂等：二次删除不产生重复项
            Changed();
        }

        // 恢复：从隐藏清单去掉；path 为 null 时全部恢复。
        internal static void Restore(string path)
        {
            if (path == null) Hidden.Clear(); else Hidden.RemoveAll(h => Cmp.Equals(h, path));
            Changed();
        }

        internal static bool Move(string path, int delta)
        {
            int i = Pinned.FindIndex(p => Cmp.Equals(p, path));
            int j = i + delta;
            // Only pinned items can move. An unknown path or a target index outside the list
            // returns false without saving.
            if (i < 0 || j < 0 || j >= Pinned.Count) return false;
            string v = Pinned[i];
            Pinned.RemoveAt(i); Pinned.Insert(j, v);
            Changed();
            return true;
        }

        private static void Changed()
        {
            Program.Save();
            if (TestChanged != null) TestChanged();                 // 只有测试在注册（见上）
            // The loop walks a snapshot array rather than the live OpenWindows collection, and
            // closed windows are skipped.
            foreach (var w in Program.OpenWindows.OfType<LaunchpadWindow>().ToArray())
                if (!w.WasClosed) w.ReloadItems();
        }

        internal static IEnumerable<string> PinArgs(string[] args)
        {
            int i = Array.IndexOf(args ?? new string[0], "--pin-launchpad");
            if (i < 0) return Enumerable.Empty<string>();
            // Takes the arguments after --pin-launchpad up to the next option. For example,
            // [--pin-launchpad, a.exe, b.lnk, --x] yields a.exe and b.lnk; without the flag, the
            // result is empty.
            return args.Skip(i + 1).TakeWhile(a => !a.StartsWith("--"));
        }

        private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
    }
}
