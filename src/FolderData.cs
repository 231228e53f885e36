/*
 * Holds per-folder settings and the helpers that read a folder and turn window dimensions into
 * layout sizes. List reads one directory into FolderEntry records, with folders first and then
 * natural name order, capped at MaxItems. The remaining methods turn width, height and item count
 * into column counts, list icon, font and row sizes, header scales and tile icon sizes. Hysteresis
 * keeps the previous list size when a new one differs only slightly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ClearDesk
{
    public sealed class FolderData
    {
        public string Path = "";
        public bool ShowHidden = false;
        public int IconSize = 44;
        public string View;
        public bool Classic = false;
    }

    internal sealed class FolderEntry
    {
        public string Path;
        public string Name;
        public bool IsDir;
        public override string ToString() { return Name; }
    }

    internal static class FolderLogic
    {
        internal const int MaxItems = 600;
        internal const double ListIconMin = 16, ListIconMax = 48;
        internal const double ListFontMin = 12, ListFontMax = 22;
        internal const double ListRowMin = 26;
        internal const double TileIconMax = 96;

        internal struct ListSize
        {
            public double Icon, Font, Row;
            /// <summary>
            /// Prints each size with at most one decimal place.
            /// </summary>
            public override string ToString() { return "icon " + Icon.ToString("0.#") + " / font " + Font.ToString("0.#") + " / row " + Row.ToString("0.#"); }
        }

        /// <summary>
        /// Puts directories before files, then orders names with the shell's StrCmpLogicalW, which
        /// compares runs of digits by numeric value.
        /// </summary>
        sealed class Nat : IComparer<FolderEntry>
        {
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
            static extern int StrCmpLogicalW(string a, string b);
            public int Compare(FolderEntry x, FolderEntry y)
            {
                if (x.IsDir != y.IsDir) return x.IsDir ? -1 : 1;
                return StrCmpLogicalW(x.Name, y.Name);
            }
        }

        /// <summary>
        /// total counts the entries that pass the hidden filter, before the list is cut to
        /// MaxItems. When enumeration fails partway, the entries read so far are still sorted and
        /// returned, and error carries a message.
        /// </summary>
        internal static List<FolderEntry> List(String folder, Boolean showHidden, out int total, out string error)
        {
            total = 0; error = null;
            var outList = new List<FolderEntry>();
            try
            {
                var dir = new DirectoryInfo(folder);
                if (!dir.Exists) { error = "文件夹不存在或暂时无法访问（U 盘 / 网络盘未连接？）"; return outList; }
                foreach (var info in dir.EnumerateFileSystemInfos())
                {
                    FileAttributes attrs;
                    // An entry whose attributes cannot be read is skipped and not counted.
                    try { attrs = info.Attributes; } catch { continue; }
                    if (!showHidden && ((attrs & FileAttributes.Hidden) != 0 || (attrs & FileAttributes.System) != 0)) continue;
                    total++;
                    bool isDir = (attrs & FileAttributes.Directory) != 0;
                    string label = info.Name;
                    // For .lnk and .url files the label drops the extension, while Path keeps the
                    // full name.
                    if ((!isDir && label.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) || (!isDir && label.EndsWith(".url", StringComparison.OrdinalIgnoreCase)))
                        label = Path.GetFileNameWithoutExtension(label);
                    outList.Add(new FolderEntry { Path = info.FullName, Name = label, IsDir = isDir });
                }
            }
            catch (UnauthorizedAccessException) { error = "没有权限读取这个文件夹"; }
            catch (Exception ex) { error = "读取文件夹失败：" + ex.Message; }
            outList.Sort(new Nat());
            // Truncation happens after sorting, so the first MaxItems entries in sort order are
            // kept.
            if (outList.Count > MaxItems) outList = outList.Take(MaxItems).ToList();
            return outList;
        }

        internal static int Columns(double width, int iconSize)
        {
            // Example: width 500 and icon 44 give (int)(500/84) = 5 columns. There is always at
            // least 1.
            return Math.Max(1, (int)(width / (iconSize + 40)));
        }
        internal static ListSize ListMetrics(double width, double height, int count)
        {
            double icon = ListIconMin;
            if (count > 0 && width > 0 && height > 0)
            {
                // The icon is the smaller of the size at which all rows fit the height and one
                // sixth of the width, clamped to 16–48. Example: 300×400 with 10 items gives
                // min(27.59, 50), so the icon is 28, the font 15.5 and the row 40.
                double byHeight = height / count / 1.45;
                double byWidth = width / 6.0;
                icon = Math.Max(ListIconMin, Math.Min(ListIconMax, Math.Min(byHeight, byWidth)));
            }
            // The font scales linearly with the icon from 12 at 16 to 22 at 48, and is then
            // rounded to the nearest half point.
            double font = ListFontMin + (icon - ListIconMin) * (ListFontMax - ListFontMin) / (ListIconMax - ListIconMin);
            double row = Math.Max(ListRowMin, Math.Round(icon * 1.45));
            return new ListSize { Icon = Math.Round(icon), Font = Math.Round(font * 2) / 2, Row = row };
        }

        internal static double HeaderScale(double winW, double winH)
        {
            // Fits a 220×420 reference box, clamped to 0.8–1.7 and rounded to two decimals.
            // Example: 330×840 gives min(1.5, 2.0) = 1.5.
            return Math.Round(Math.Max(0.8, Math.Min(1.7, Math.Min(winW / 220.0, winH / 420.0))), 2);
        }
        internal static double CompactBarScale(double winW, double winH)
        {
            return Math.Round(Math.Max(0.9, Math.Min(1.6, Math.Min(winW / 170.0, winH / 260.0))), 2);
        }
        internal static ListSize Hysteresis(ListSize prev, ListSize next, double prevH, double h)
        {
            // A Row of 0 means prev is still the default struct, so there is nothing earlier to
            // hold onto.
            if (prev.Row == 0 || prevH < 0) return next;
            // Example: prev icon 28 at height 400 against next icon 29 at height 402 keeps prev,
            // so small resizes do not make the size flicker.
            if (Math.Abs(next.Icon - prev.Icon) <= 1 && Math.Abs(h - prevH) < 3) return prev;
            return next;
        }
        internal static double TileMetrics(double width, double height, int count, double baseIcon)
        {
            baseIcon = Math.Max(24.0, Math.Min(TileIconMax, baseIcon));
            if (count <= 0 || width <= 0 || height <= 0) return baseIcon;
            // Tries icons from 96 down in steps of 2 and returns the first whose wrapped rows fit
            // the height. For 400×300 with 12 items and base 44, that first fit is 48, at 4
            // columns by 3 rows of 98.8. The base size itself is never tested and is returned when
            // nothing larger fits.
            for (double icon = TileIconMax; icon > baseIcon; icon -= 2)
            {
                int cols = Math.Max(1, (int)(width / (icon + 42)));
                int rows = (count + cols - 1) / cols;
                if (rows * (icon + icon * 0.35 + 34) <= height) return icon;
            }
            return baseIcon;
        }
    }
}
