using System.Collections.Generic;

namespace ClearDesk
{
    /// <summary>
    /// 更新程序在动安装文件夹之前写下的计划（update\journal.json）。更新中途崩溃或断电时，
    /// 下次启动按它倒着把旧文件放回去（UpdateApplier.Rollback / RecoverInterrupted）。
    /// </summary>
    internal sealed class UpdateJournal
    {
        public string From = "";
        public string To = "";

        /// <summary>
        /// Typed as an interface: the rollback walks it with LINQ Reverse(), which List&lt;T&gt;'s own
        /// void Reverse() would hide. JavaScriptSerializer reads it back as a List.
        /// </summary>
        public IList<JournalEntry> Entries = new List<JournalEntry>();
    }

    /// <summary>计划里的一步。</summary>
    internal sealed class JournalEntry
    {
        /// <summary>"replace"：Dest 被挪到 Old 再写入新文件；"add"：Dest 是新加的；"remove"：Dest 被挪到 Old。</summary>
        public string Kind = "";
        /// <summary>安装文件夹里的完整路径。</summary>
        public string Dest = "";
        /// <summary>旧文件被挪去的位置（*.cdold-*）；"add" 没有。</summary>
        public string Old = "";
    }
}
