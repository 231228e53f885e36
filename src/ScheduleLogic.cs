using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ClearDesk
{
    /// <summary>日程小工具保存的数据：本地事件和导入的 .ics 事件放在同一个列表里，靠 Source 区分。</summary>
    public class ScheduleData
    {
        public List<ScheduleEvent> Events = new List<ScheduleEvent>();

        /// <summary>最近一次导入的 .ics 文件路径。</summary>
        public string IcsFile = "";
    }

    /// <summary>一条日程。时间都是本地时间的 "yyyy-MM-dd HH:mm" 文本；全天事件的 End 是最后一天（含）。</summary>
    public class ScheduleEvent
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Title = "";
        public string Start = "";
        public string End = "";        // 空串 = 没有结束时间
        public bool AllDay;
        public string Place = "";
        public string Source = "local"; // "local" | "ics"
    }

    /// <summary>纯逻辑：快捷输入的解析与回写、某一天的日程、.ics 导入与清理旧日程。</summary>
    internal static class ScheduleLogic
    {
        const string TimeFormat = "yyyy-MM-dd HH:mm";

        static readonly Regex DayToken = new Regex(@"^(?:(今天|明天|后天)|([0-9]{4})[-/]([0-9]{1,2})[-/]([0-9]{1,2})(?!\S)|([0-9]{1,2})[-/]([0-9]{1,2})(?!\S))\s*");
        static readonly Regex TimeToken = new Regex(@"^([0-9]{1,2}):([0-9]{2})(?!\d)\s*");

        /// <summary>
        /// "[今天|明天|后天|10/28|2026-10-28] [14:00] 标题"。没写日期就是今天；没写时间就是全天，
        /// 从 0 点开始。不带年份的日期已经过去时算明年。没有标题、日期或时间不存在时返回 false。
        /// </summary>
        internal static bool ParseQuick(string text, DateTime now, out DateTime start, out string title, out bool allDay)
        {
            start = default(DateTime); title = ""; allDay = false;
            string s = (text ?? "").Trim();
            DateTime day = now.Date;
            Match d = DayToken.Match(s);
            if (d.Success)
            {
                if (d.Groups[1].Success) day = now.Date.AddDays(d.Groups[1].Value == "今天" ? 0 : d.Groups[1].Value == "明天" ? 1 : 2);
                else if (d.Groups[2].Success) { if (!TryDate(Num(d.Groups[2]), Num(d.Groups[3]), Num(d.Groups[4]), out day)) return false; }
                else
                {
                    int m = Num(d.Groups[5]), dd = Num(d.Groups[6]);
                    if (!TryDate(now.Year, m, dd, out day)) return false;
                    // A month/day already gone this year means the next one.
                    if (day < now.Date && !TryDate(now.Year + 1, m, dd, out day)) return false;
                }
                s = s.Substring(d.Length);
            }
            Match t = TimeToken.Match(s);
            TimeSpan time = TimeSpan.Zero;
            allDay = !t.Success;
            if (t.Success)
            {
                int h = Num(t.Groups[1]), min = Num(t.Groups[2]);
                if (h > 23 || min > 59) return false;
                time = new TimeSpan(h, min, 0);
                s = s.Substring(t.Length);
            }
            title = s.Trim();
            if (title.Length == 0) return false;
            start = day + time;
            return true;
        }

        /// <summary>把一条日程写回快捷输入的样子，ParseQuick 能原样读回（编辑时填进输入框）。</summary>
        internal static string FormatQuick(ScheduleEvent e, DateTime now)
        {
            DateTime? st = StartOf(e);
            if (st == null) return e.Title ?? "";
            int offset = (int)(st.Value.Date - now.Date).TotalDays;
            string day = offset == 0 ? "今天" : offset == 1 ? "明天" : offset == 2 ? "后天"
                // M/d is read as the next such day, so it is only used for later dates of this year.
                : offset > 0 && st.Value.Year == now.Year ? st.Value.ToString("M/d", CultureInfo.InvariantCulture)
                : st.Value.ToString("yyyy-M-d", CultureInfo.InvariantCulture);
            return day + " " + (e.AllDay ? "" : st.Value.ToString("H:mm", CultureInfo.InvariantCulture) + " ") + (e.Title ?? "");
        }

        internal static DateTime? StartOf(ScheduleEvent e) { return Parse(e == null ? null : e.Start); }
        internal static DateTime? EndOf(ScheduleEvent e) { return Parse(e == null ? null : e.End); }

        /// <summary>
        /// 这一天有的日程：当天开始的，以及跨过这一天的多日日程；全天的排前面，其余按开始时间。
        /// 开始时间读不懂的日程略过。
        /// </summary>
        internal static List<ScheduleEvent> On(List<ScheduleEvent> events, DateTime day)
        {
            DateTime d = day.Date, next = d.AddDays(1);
            return (events ?? new List<ScheduleEvent>()).Where(e =>
            {
                DateTime? st = StartOf(e), en = EndOf(e);
                if (st == null) return false;
                if (st.Value.Date == d) return true;
                if (en == null || en.Value < st.Value) return false;
                // An all-day event's End is its last day; a timed event must still run after midnight.
                return e.AllDay ? st.Value.Date <= d && en.Value.Date >= d : st.Value < next && en.Value > d;
            }).OrderBy(e => e.AllDay ? 0 : 1).ThenBy(e => StartOf(e).Value).ToList();
        }

        /// <summary>"全天"、"9:00" 或 "12:00–13:00"；跨天的部分按这一天截断（00:00 / 24:00）。</summary>
        internal static string TimeText(ScheduleEvent e, DateTime day)
        {
            DateTime? st = StartOf(e), en = EndOf(e);
            if (e.AllDay || st == null) return "全天";
            DateTime d = day.Date, next = d.AddDays(1);
            if (en == null || en.Value < st.Value) return st.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (st.Value < d && en.Value >= next) return "全天";
            string a = st.Value < d ? "00:00" : st.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
            string b = en.Value >= next ? "24:00" : en.Value.ToString("HH:mm", CultureInfo.InvariantCulture);
            return a + "–" + b;
        }

        /// <summary>
        /// 读 .ics 文本里的 VEVENT：折行、转义、全天日期（DTEND 不含当天）、UTC 时间换到 zone，
        /// 带 TZID 或不带时区的时间照写的读。没有可读 DTSTART 的事件丢掉。
        /// </summary>
        internal static List<ScheduleEvent> ParseIcs(string text, TimeZoneInfo zone)
        {
            var result = new List<ScheduleEvent>();
            var lines = new List<string>();
            foreach (string raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                // A folded line goes on after exactly one leading space or tab.
                if ((raw.StartsWith(" ") || raw.StartsWith("\t")) && lines.Count > 0) lines[lines.Count - 1] += raw.Substring(1);
                else lines.Add(raw);
            }
            Dictionary<string, KeyValuePair<string, string>> ev = null;
            foreach (string line in lines)
            {
                int colon = ValueStart(line);
                if (colon < 0) continue;
                string head = line.Substring(0, colon), value = line.Substring(colon + 1);
                int semi = head.IndexOf(';');
                string name = (semi < 0 ? head : head.Substring(0, semi)).Trim().ToUpperInvariant();
                string pars = semi < 0 ? "" : head.Substring(semi + 1).ToUpperInvariant();
                if (name == "BEGIN" && value.Trim().ToUpperInvariant() == "VEVENT") { ev = new Dictionary<string, KeyValuePair<string, string>>(); continue; }
                if (name == "END" && value.Trim().ToUpperInvariant() == "VEVENT")
                {
                    ScheduleEvent made = ev == null ? null : FromIcs(ev, zone);
                    if (made != null) result.Add(made);
                    ev = null;
                    continue;
                }
                if (ev != null && !ev.ContainsKey(name)) ev[name] = new KeyValuePair<string, string>(pars, value);
            }
            return result;
        }

        /// <summary>导入新文件：先去掉上一次导入的，再加进这次的；本地日程不动。返回导入的条数。</summary>
        internal static int ReplaceIcs(ScheduleData data, List<ScheduleEvent> imported)
        {
            data.Events.RemoveAll(e => e.Source == "ics");
            foreach (ScheduleEvent e in imported ?? new List<ScheduleEvent>()) { e.Source = "ics"; data.Events.Add(e); }
            return imported == null ? 0 : imported.Count;
        }

        /// <summary>清掉已经结束一周以上的日程（以及开始时间读不懂、永远显示不出来的）。返回清掉的条数。</summary>
        internal static int Prune(ScheduleData data, DateTime now)
        {
            DateTime keep = now.Date.AddDays(-7);
            return data.Events.RemoveAll(e =>
            {
                DateTime? st = StartOf(e), en = EndOf(e);
                if (st == null) return true;
                DateTime last = en != null && en.Value > st.Value ? en.Value : st.Value;
                return last.Date < keep;
            });
        }

        // ------------------------------------------------------------ helpers

        static int Num(Group g) { return int.Parse(g.Value, CultureInfo.InvariantCulture); }

        static bool TryDate(int y, int m, int d, out DateTime day)
        {
            day = default(DateTime);
            if (y < 1 || y > 9999 || m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m)) return false;
            day = new DateTime(y, m, d);
            return true;
        }

        static DateTime? Parse(string s)
        {
            DateTime v;
            if (DateTime.TryParseExact((s ?? "").Trim(), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out v)) return v;
            return null;
        }

        static string Text(DateTime t) { return t.ToString(TimeFormat, CultureInfo.InvariantCulture); }

        // The first colon outside a quoted parameter value (TZID="…:…") ends the property name.
        static int ValueStart(string line)
        {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == ':' && !quoted) return i;
            }
            return -1;
        }

        static ScheduleEvent FromIcs(Dictionary<string, KeyValuePair<string, string>> p, TimeZoneInfo zone)
        {
            KeyValuePair<string, string> start, end;
            if (!p.TryGetValue("DTSTART", out start)) return null;
            bool allDay;
            DateTime? st = IcsTime(start, zone, out allDay);
            if (st == null) return null;
            bool endAllDay = false;
            DateTime? en = p.TryGetValue("DTEND", out end) ? IcsTime(end, zone, out endAllDay) : null;
            // DTEND of an all-day event is the day after; the stored End is the last day itself.
            if (en != null && allDay) en = en.Value.Date.AddDays(-1);
            var e = new ScheduleEvent
            {
                Title = Unescape(Value(p, "SUMMARY")).Trim(),
                Place = Unescape(Value(p, "LOCATION")).Trim(),
                AllDay = allDay,
                Start = Text(st.Value),
                End = en != null && en.Value > st.Value ? Text(en.Value) : "",
                Source = "ics"
            };
            if (e.Title.Length == 0) e.Title = "（无标题）";
            return e;
        }

        static string Value(Dictionary<string, KeyValuePair<string, string>> p, string name)
        {
            KeyValuePair<string, string> v;
            return p.TryGetValue(name, out v) ? v.Value : "";
        }

        // 20261001 (a date), 20261026T020000Z (UTC) or 20261027T093000 (as written, also with TZID).
        static DateTime? IcsTime(KeyValuePair<string, string> prop, TimeZoneInfo zone, out bool date)
        {
            string v = prop.Value.Trim();
            date = prop.Key.Contains("VALUE=DATE") && !prop.Key.Contains("VALUE=DATE-TIME") || v.Length == 8;
            DateTime t;
            if (date)
                return DateTime.TryParseExact(v, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : (DateTime?)null;
            bool utc = v.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (utc) v = v.Substring(0, v.Length - 1);
            if (!DateTime.TryParseExact(v, new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
            if (utc) t = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(t, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
            return t;
        }

        static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    b.Append(n == 'n' || n == 'N' ? '\n' : n);
                }
                else b.Append(c);
            }
            return b.ToString();
        }
    }
}
