/*
 * Holds the outcome of one manifest check: the manifest if one was fetched, whether it is newer,
 * any error text, a log and the source it came from.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;

namespace ClearDesk
{
    /// <summary>读更新清单的结果。</summary>
    internal sealed class UpdateCheckResult
    {
        public UpdateManifest Manifest;           // 取到的清单
        public bool Newer;                        // 找到一个比现版本高的
        /// <summary>
        /// Completed is derived from Manifest being non-null, so a failed fetch leaves it false.
        /// </summary>
        public bool Completed => Manifest != null;

        public string Error = "";                 // 没取到清单时的说明
        public List<string> Log = new List<string>();
        public string Source = "";                // 从哪个地址（或哪条跳转）拿到的
    }
}
