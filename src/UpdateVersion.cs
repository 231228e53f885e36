/*
 * Parses version strings of one to four numeric parts, with an optional v prefix, pre-release tag
 * and build suffix. Orders them so that a release beats any pre-release and numeric tags sort
 * before alphabetic ones. Compare and IsNewer wrap TryParse, so bad input yields an ordering or
 * false instead of an exception.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ClearDesk
{
    // 版本号比较。坏的或缺失的版本绝不抛异常。
    internal static class UpdateVersion
    {
        internal sealed class Parsed : IComparable<Parsed>
        {
            internal readonly int[] Num = new int[4];
            internal string[] Pre = new string[0]; // 预发布标识（a, b, rc, 1 …），为空表示正式版

            public int CompareTo(Parsed o)
            {
                // Example: 1.2.3-rc.1 against 1.2.3-rc.2 has equal numbers, equal rc tags, then 1
                // < 2, giving -1. Against 1.2.3-rc.1, 1.2.3-rc also gives -1, because its shorter
                // tag list runs out first.
                for (int i = 0; i < Num.Length; i++)
                    if (Num[i] != o.Num[i]) return Num[i] < o.Num[i] ? -1 : 1;
                if (Pre.Length == 0 && o.Pre.Length == 0) return 0;
                if (Pre.Length == 0) return 1;          // 正式版 > 任何预发布
                if (o.Pre.Length == 0) return -1;
                for (int i = 0; i < Math.Max(Pre.Length, o.Pre.Length); i++)
                {
                    if (i >= Pre.Length) return -1;     // 前缀相同时，更短的排前面
                    if (i >= o.Pre.Length) return 1;
                    long a, b;
                    // NumberStyles.None accepts digits only. A tag that fails to parse as a long,
                    // such as an all-digit tag too long for a long, is compared as text.
                    bool an = long.TryParse(Pre[i], NumberStyles.None, CultureInfo.InvariantCulture, out a);
                    bool bn = long.TryParse(o.Pre[i], NumberStyles.None, CultureInfo.InvariantCulture, out b);
                    if (an && bn) { if (a != b) return a < b ? -1 : 1; continue; }
                    if (an != bn) return an ? -1 : 1;   // 数字标识符排在字母前面
                    int c = string.CompareOrdinal(Pre[i], o.Pre[i]);
                    if (c != 0) return c < 0 ? -1 : 1;
                }
                return 0;
            }
        }

        // 接受 1.2、1.2.3、1.2.3.4、v1.2.3、1.2.3-rc.1、1.2.3+45。解析不了的一律返回 false。
        internal static bool TryParse(string text, out Parsed result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            if (s.Length > 64) return false;           // 版本号不会太长
            if (s[0] == 'v' || s[0] == 'V') s = s.Substring(1);
            int plus = s.IndexOf('+');
            if (plus >= 0) s = s.Substring(0, plus);   // 构建元数据不参与比较
            string pre = null;
            int dash = s.IndexOf('-');
            // The dash is searched after the plus is cut off, so hyphens in build metadata are
            // ignored. An empty tag, as in 1.2.3-, fails.
            if (dash >= 0) { pre = s.Substring(dash + 1); s = s.Substring(0, dash); if (pre.Length == 0) return false; }
            string[] parts = s.Split('.');
            if (parts.Length < 1 || parts.Length > 4) return false;

            var p = new Parsed();
            for (int i = 0; i < parts.Length; i++)
            {
                // The 9-digit cap keeps int.Parse below int.MaxValue, so parsing cannot overflow.
                if (parts[i].Length == 0 || parts[i].Length > 9) return false;   // 超过 9 位肯定不是合法版本号
                if (!parts[i].All(c => c >= '0' && c <= '9')) return false;
                p.Num[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
            }
            if (pre != null)
            {
                p.Pre = pre.Split('.');
                // Tags may contain only ASCII letters, digits and hyphens. For example,
                // 1.0-beta..2 fails on the empty middle tag.
                if (p.Pre.Any(x => x.Length == 0 || !x.All(c => char.IsLetterOrDigit(c) && c < 128 || c == '-')))
                    return false;
            }
            result = p;
            return true;
        }

        // 返回 1（a 更新）、-1（a 更旧）、0（相等）。解析不了的版本排在能解析的之前；两个都解析不了时视为相等。
        internal static int Compare(string a, string b)
        {
            Parsed pa, pb;
            bool okA = TryParse(a, out pa), okB = TryParse(b, out pb);
            // For example, Compare("garbage", "1.0") is -1, so an unparsable version sorts first.
            if (!okA && !okB) return 0;
            if (!okA) return -1;
            if (!okB) return 1;
            return pa.CompareTo(pb);
        }

        // 两个版本都能解析且 candidate 更新时才返回 true。
        internal static bool IsNewer(string candidate, string current)
        {
            Parsed pa, pb;
            // Unlike Compare, an unparsable value on either side gives false.
            return TryParse(candidate, out pa) && TryParse(current, out pb) && pa.CompareTo(pb) > 0;
        }
    }
}
