/*
 * Keeps a timestamped log of one startup in memory and rewrites the whole log to a per-user file
 * after every entry. All access is guarded by a lock on the list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ClearDesk
{
    /// <summary>
    /// 一次透明任务栏启动过程的时间戳记录。
    /// 记在内存里，并写到每用户本地文件。
    /// </summary>
    internal static class TaskbarTimeline
    {
        static readonly List<string> lines = new List<string>();
        /// <summary>
        /// MinValue marks that no run has begun. Add then starts the clock itself, so entries
        /// logged before Begin are timed from the first entry.
        /// </summary>
        static DateTime start = DateTime.MinValue;

        internal static string FilePath { get { return System.IO.Path.Combine(Program.Data ?? System.IO.Path.GetTempPath(), "taskbar-timeline.txt"); } }

        internal static void Begin(string what)
        {
            lock (lines) { lines.Clear(); start = DateTime.Now; }
            Add(what);
        }
        internal static void Add(string what)
        {
            lock (lines)
            {
                if (start == DateTime.MinValue) start = DateTime.Now;
                // Each line carries wall time and seconds since start, so an entry 2.34 s after
                // Begin shows +2.3s.
                lines.Add(DateTime.Now.ToString("HH:mm:ss.fff") + "  +" + (DateTime.Now - start).TotalSeconds.ToString("0.0") + "s  " + what);
                // The file is rewritten in full, without a byte order mark, and skipped in
                // preview. A failed write is swallowed and does not reach the caller.
                try { if (!Program.Preview) System.IO.File.WriteAllText(FilePath, "ClearDesk 2.2.9 透明任务栏组件启动时间线（" + start.ToString("yyyy-MM-dd HH:mm:ss") + " 开始）" + Environment.NewLine + string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false)); }
                catch { }
            }
        }
        internal static string Text { get { lock (lines) return string.Join(Environment.NewLine, lines); } }
        internal static int Count { get { lock (lines) return lines.Count; } }
    }
}
