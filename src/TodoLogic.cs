/*
 * Holds the to-do data model and pure functions over it. They parse free-form due-time input,
 * store due times as minute-precision invariant text and read them back, and format them relative
 * to a given now. They also add, complete, move and filter items. Every time-dependent function
 * takes now as a parameter instead of reading the clock, so results are repeatable. ParseDueValue
 * treats any Due not in DueFormat as having no due time, and DueNow then skips that item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ClearDesk
{
    /// <summary>一条待办。不带任何分类标签、颜色或文件附件：这是刻意的范围约束。</summary>
    public class TodoItem
    {
        /// <summary>
        /// Each new item gets a random id of 32 hex digits without dashes.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Text = "";       // 做什么。必填，最长 200 字
        public string Due = "";        // 期望时间，yyyy-MM-dd HH:mm；空串表示未设
        public bool Done;
        public string Created = "";    // yyyy-MM-ddTHH:mm:ss
        public string DoneAt = "";

        /// <summary>这条是否已经提醒过，避免到期后反复提醒；重新标为未完成时清掉。</summary>
        public bool Notified;
    }

    public class TodoData
    {
        public List<TodoItem> Items = new List<TodoItem>();

        /// <summary>是否隐藏已完成项目。</summary>
        public bool HideDone;
    }

    /// <summary>纯逻辑：时间解析、格式化与列表操作。界面与存储在这里之外，方便单独验证。</summary>
    internal static class TodoLogic
    {
        /// <summary>存储用的期望时间格式（分钟精度）。</summary>
        internal const string DueFormat = "yyyy-MM-dd HH:mm";

        /// <summary>读回存储的期望时间；空串或格式不对时为 null。</summary>
        internal static DateTime? ParseDueValue(string due)
        {
            DateTime value;
            // Null is read as empty and fails. Because the invariant format must match exactly,
            // values with seconds or any other layout also give null.
            if (!DateTime.TryParseExact(due ?? "", DueFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)) return null;
            return value;
        }

        /// <summary>接受的写法：30m、2h后、今天/明天/后天 14:30、yyyy-MM-dd HH:mm、MM-dd HH:mm、M/d。
        /// 只写时间时取下一个到来的该时刻；只写日期时默认 9:00。</summary>
        internal static bool TryParseDue(string text, DateTime now, out DateTime due)
        {
            due = default(DateTime);
            // Full-width colon, slash and hyphen are turned into their ASCII forms so the patterns
            // below match them.
            var s = (text ?? "").Trim().Replace('：', ':').Replace('／', '/').Replace('－', '-');
            if (s.Length == 0) return false;

            // A relative amount has 1 to 4 digits, an optional leading + and an optional trailing
            // 后. For example, 2h at 10:15:40 gives 12:15, because seconds are dropped.
            var relative = Regex.Match(s, @"^\+?([0-9]{1,4})\s*(m|min|分钟|分|h|hr|小时|时)\s*(后)?$", RegexOptions.IgnoreCase);
            if (relative.Success) {
                var amount = int.Parse(relative.Groups[1].Value, CultureInfo.InvariantCulture);
                var unit = relative.Groups[2].Value.ToLowerInvariant();
                // Any unit starting with h, or 小时 or 时, counts as hours; every other unit counts
                // as minutes.
                var inHours = unit.StartsWith("h") || unit == "小时" || unit == "时";
                due = TruncateMinute(now.AddMinutes(inHours ? amount * 60 : amount));
                return true;
            }

            var offset = 0;
            var named = false;
            var words = new[] {
                new KeyValuePair<string, int>("今天", 0),
                new KeyValuePair<string, int>("明天", 1),
                new KeyValuePair<string, int>("后天", 2)
            };
            // Only one day word is consumed. The rest may be empty, a time, or even a full date,
            // which then replaces the day.
            foreach (var word in words) {
                if (s.StartsWith(word.Key)) {
                    offset = word.Value;
                    named = true;
                    s = s.Substring(word.Key.Length).Trim();
                    break;
                }
            }
            var day = now.Date.AddDays(offset);
            var haveDay = named;

            var fullDate = Regex.Match(s, @"^([0-9]{4})[-/]([0-9]{1,2})[-/]([0-9]{1,2})\s*(.*)$");
            var shortDate = Regex.Match(s, @"^([0-9]{1,2})[/-]([0-9]{1,2})\s*(.*)$");
            if (fullDate.Success) {
                var year = int.Parse(fullDate.Groups[1].Value);
                var month = int.Parse(fullDate.Groups[2].Value);
                var dom = int.Parse(fullDate.Groups[3].Value);
                // An invalid month or day rejects the whole input instead of rolling over, so
                // 2025-2-30 fails.
                if (month < 1 || month > 12 || dom < 1 || dom > DateTime.DaysInMonth(year, month)) return false;
                day = new DateTime(year, month, dom);
                haveDay = true;
                s = fullDate.Groups[4].Value.Trim();
            } else if (shortDate.Success) {
                var month = int.Parse(shortDate.Groups[1].Value);
                var dom = int.Parse(shortDate.Groups[2].Value);
                if (month < 1 || month > 12 || dom < 1 || dom > DateTime.DaysInMonth(now.Year, month)) return false;
                day = new DateTime(now.Year, month, dom);
                // A month-day already past moves to next year, so 3-1 entered on May 10 gives
                // March 1 of the following year. A date equal to today stays today.
                if (day < now.Date) day = day.AddYears(1);   // 已经过去的月日算明年
                haveDay = true;
                s = shortDate.Groups[3].Value.Trim();
            }

            // The default 9:00 applies only when a day was given without a time.
            var hour = 9;
            var minute = 0;
            if (s.Length > 0) {
                var time = Regex.Match(s, @"^([0-9]{1,2})(?::([0-9]{2}))?$");
                if (!time.Success) return false;
                hour = int.Parse(time.Groups[1].Value);
                minute = time.Groups[2].Success ? int.Parse(time.Groups[2].Value) : 0;
                if (hour > 23 || minute > 59) return false;
                // A bare time means its next occurrence. For example, 14:30 entered at 15:00 gives
                // tomorrow 14:30, and a time equal to now also moves to tomorrow.
                if (!haveDay) {
                    day = now.Date;
                    if (day.AddHours(hour).AddMinutes(minute) <= now) day = day.AddDays(1);
                }
            } else if (!haveDay) {
                return false;
            }
            // A day word and a time combine, so 明天 14:30 gives tomorrow at 14:30, and a lone 9
            // means 09:00.
            due = day.AddHours(hour).AddMinutes(minute);
            return true;
        }

        private static DateTime TruncateMinute(DateTime d)
        {
            return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
        }

        /// <summary>界面显示用：今天/明天/昨天 HH:mm，同年写月日，跨年带年份。</summary>
        internal static string FormatDue(DateTime due, DateTime now)
        {
            var time = due.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Labels compare calendar dates only, so 23:59 yesterday and 00:01 today get different
            // words although only minutes apart.
            if (due.Date == now.Date) return "今天 " + time;
            if (due.Date == now.Date.AddDays(1)) return "明天 " + time;
            if (due.Date == now.Date.AddDays(-1)) return "昨天 " + time;
            // Dates outside yesterday to tomorrow get a month-day label, with the year added only
            // in a different calendar year.
            if (due.Year != now.Year) return due.ToString("yyyy年M月d日 ", CultureInfo.InvariantCulture) + time;
            return due.ToString("M月d日 ", CultureInfo.InvariantCulture) + time;
        }

        /// <summary>新增一条；内容为空时不加，返回 null。</summary>
        internal static TodoItem Add(TodoData data, string text, DateTime? due, DateTime now)
        {
            // Text is trimmed and then cut to 200 characters, and whitespace-only text adds
            // nothing.
            text = (text ?? "").Trim();
            if (text.Length == 0) return null;
            if (text.Length > 200) text = text.Substring(0, 200);
            // Created uses the sortable format, and Done and Notified start false.
            var item = new TodoItem {
                Text = text,
                Due = due.HasValue ? due.Value.ToString(DueFormat, CultureInfo.InvariantCulture) : "",
                Created = now.ToString("s", CultureInfo.InvariantCulture)
            };
            data.Items.Add(item);
            return item;
        }

        internal static void SetDone(TodoItem item, bool done, DateTime now)
        {
            item.Done = done;
            // Reopening clears DoneAt and Notified, so the item can be reminded again once due.
            item.DoneAt = done ? now.ToString("s", CultureInfo.InvariantCulture) : "";
            if (!done) item.Notified = false;
        }

        /// <summary>把一条上移或下移；越界时不动。</summary>
        internal static bool Move(List<TodoItem> items, int index, int delta)
        {
            var target = index + delta;
            // Both positions must be in range. For example, moving index 0 by -1 returns false and
            // leaves the list unchanged.
            if (index < 0 || index >= items.Count || target < 0 || target >= items.Count) return false;
            var item = items[index];
            items.RemoveAt(index);
            items.Insert(target, item);
            return true;
        }

        /// <summary>已到期、未完成且还没提醒过的条目。</summary>
        internal static List<TodoItem> DueNow(IEnumerable<TodoItem> items, DateTime now)
        {
            // An item with no Due, or one that cannot be read, is never returned. Nothing here
            // sets Notified, so a returned item stays in the result until Notified or Done is set.
            return items.Where(i => {
                if (i.Done || i.Notified) return false;
                var due = ParseDueValue(i.Due);
                return due.HasValue && due.Value <= now;
            }).ToList();
        }

        internal static int ClearDone(TodoData data)
        {
            // Returns how many items were removed.
            return data.Items.RemoveAll(i => i.Done);
        }

        internal static int OpenCount(TodoData data)
        {
            // Counts items not done, regardless of HideDone.
            return data.Items.Count(i => !i.Done);
        }
    }
}
