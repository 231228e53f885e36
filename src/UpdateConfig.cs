/*
 * Builds the ordered list of manifest URLs to try when checking for updates. ReadConfig scans
 * candidate folders for update-source.json and returns the first one that yields at least one
 * usable source. Resolve merges the user setting, that config, a saved redirect, mirrors and
 * built-in defaults. Every address passes through Normalize, so directory URLs become
 * .../versions.json and duplicates are compared as finished URLs. The GitHub constants and the
 * GithubFallback flag are carried for callers; Resolve adds neither.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ClearDesk
{
    /// <summary>
    /// 从 update-source.json 读出来的更新源配置。
    /// </summary>
    internal sealed class UpdateConfig
    {
        /// <summary>是否来自配置文件。</summary>
        public bool FromFile = false;

        /// <summary>配置文件里列出的地址，已经规整成清单的完整 URL。</summary>
        public List<string> Sources = new List<string>();

        /// <summary>GitHub 这一路要不要参与兜底。</summary>
        public bool GithubFallback = true;
    }

    internal static class UpdateSources
    {
        /// <summary>有了上面那些入口，默认再从这里兜一路。GitHub 不在列表内。</summary>
        internal static readonly string[] Defaults = new[]
        {
            "http://203.0.113.10/versions.json"
        };

        internal const string GithubApi = "https://api.github.com/repos/dorvoria/ClearDesk/releases/latest";
        internal const string GithubPage = "https://github.com/dorvoria/ClearDesk/releases";

        internal static bool IsHttpUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            Uri u;
            // Only absolute http or https URLs with a host pass, so relative paths and file: URIs
            // are rejected.
            return Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                && !string.IsNullOrEmpty(u.Host);
        }

        /// <summary>设置里填的是一个版本目录的 http 地址，补上清单文件名才是真正要取的 URL。</summary>
        internal static string Normalize(string url)
        {
            if (!IsHttpUrl(url)) return null;
            Uri u = new Uri(url.Trim());
            // A URL that already names a .json file is kept as-is, query included.
            if (u.AbsolutePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return u.AbsoluteUri;
            var b = new UriBuilder(u) { Query = "", Fragment = "" };
            string path = b.Path;
            // The slash is added before appending so that /dir and /dir/ both give
            // /dir/versions.json rather than /dirversions.json.
            if (!path.EndsWith("/")) path += "/";
            b.Path = path + "versions.json";
            return b.Uri.AbsoluteUri;
        }

        // 依次在给定目录里找 update-source.json；不存在、写坏了或没有可用地址就接着找下一个。
        internal static UpdateConfig ReadConfig(params string[] folders)
        {
            foreach (string folder in folders)
            {
                try
                {
                    if (string.IsNullOrEmpty(folder)) continue;
                    string file = Path.Combine(folder, "update-source.json");
                    if (!File.Exists(file)) continue;
                    // The top level must be a JSON object; an array or scalar gives null and the
                    // folder is skipped.
                    var dict = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object>;
                    if (dict == null) continue;
                    var cfg = new UpdateConfig { FromFile = true };
                    object arr;
                    // A string is itself enumerable, so it is excluded to avoid treating
                    // "sources": "x" as a list of characters.
                    if (dict.TryGetValue("sources", out arr) && arr is System.Collections.IEnumerable && !(arr is string))
                        foreach (object o in (System.Collections.IEnumerable)arr)
                        {
                            string s = Normalize(Convert.ToString(o));
                            if (s != null) cfg.Sources.Add(s);
                        }
                    object g;
                    if (dict.TryGetValue("github", out g) && g is bool) cfg.GithubFallback = (bool)g;
                    // A file with no usable source is skipped even if it sets github, and the
                    // search continues in the next folder.
                    if (cfg.Sources.Count > 0) return cfg;
                }
                catch { /* 写坏的配置文件不要把启动拖住 */ }
            }
            // Null means no folder produced a usable config; callers must handle that.
            return null;
        }

        /// <summary>
        /// 按优先级把所有准备用的地址列出来，去掉重复的。顺序是：
        ///   1. 设置窗里用户填的地址；
        ///   2. 配置文件里配的；
        ///   3. 之前存过的跳转地址；
        ///   4. 传进来的镜像列表；
        ///   5. 写死的默认地址。
        /// </summary>
        internal static List<string> Resolve(string userSetting, UpdateConfig file, string redirect, IEnumerable<string> mirrors)
        {
            var list = new List<string>();
            Action<string> add = s =>
            {
                string n = Normalize(s);
                // Deduplication compares normalized URLs ignoring case, so the first occurrence
                // keeps its priority slot.
                if (n != null && !list.Contains(n, StringComparer.OrdinalIgnoreCase)) list.Add(n);
            };

            add(userSetting);
            if (file != null)
                foreach (string s in file.Sources) add(s);
            if (!string.IsNullOrWhiteSpace(redirect)) add(redirect);
            if (mirrors != null) foreach (string s in mirrors) add(s);
            // Defaults are always appended last unless one already appeared earlier in the list.
            foreach (string s in Defaults) add(s);
            return list;
        }
    }
}
