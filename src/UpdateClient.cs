using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ClearDesk
{
    /// <summary>UpdateClient.Download 的结果。</summary>
    internal sealed class DownloadResult
    {
        public bool Ok;
        public string Path = "";    // 校验通过的更新包
        public string Error = "";   // 失败时给用户看的一句话
    }

    /// <summary>取版本清单（逐个更新源、验签名、GitHub 兜底）和下载更新包（断点续传、重试、核对大小与 SHA256）。</summary>
    internal static class UpdateClient
    {
        /// <summary>测试钩子：代替网络取文本，返回 null 表示连不上。</summary>
        internal static Func<string, string> TextFetcher;
        /// <summary>测试钩子：(地址, 起始字节) → (HTTP 状态码, 数据流)。</summary>
        internal static Func<string, long, KeyValuePair<int, Stream>> StreamOpener;
        /// <summary>两次下载尝试之间等多久（第 n 次重试等 n 倍）。</summary>
        internal static int RetryDelayMs = 300;

        const int AttemptsPerUrl = 3;
        const string TooLong = "下载的数据比清单上的大小多，已删除。";
        static readonly Regex Scheme = new Regex(@"^[A-Za-z][A-Za-z0-9+.\-]*:");

        static HttpWebRequest Request(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "ClearDesk/" + BuildInfo.Version;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = 30000;
            return req;
        }

        static string Fetch(string url)
        {
            if (TextFetcher != null) return TextFetcher(url);
            HttpWebRequest req = Request(url, 15000);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        static KeyValuePair<int, Stream> Open(string url, long start)
        {
            if (StreamOpener != null) return StreamOpener(url, start);
            HttpWebRequest req = Request(url, 20000);
            if (start > 0) req.AddRange(start);
            try
            {
                var resp = (HttpWebResponse)req.GetResponse();
                return new KeyValuePair<int, Stream>((int)resp.StatusCode, resp.GetResponseStream());
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                int code = (int)((HttpWebResponse)e.Response).StatusCode;
                e.Response.Close();
                return new KeyValuePair<int, Stream>(code, null);
            }
        }

        /// <summary>按顺序试每个更新源，第一份签名有效的清单算数；都不行且允许时再看 GitHub。publicKey 为 null 时用程序的公钥。</summary>
        internal static UpdateCheckResult Check(string currentVersion, IEnumerable<string> sources, bool githubFallback, string publicKey)
        {
            var result = new UpdateCheckResult();
            string error = null;
            foreach (string url in sources ?? new string[0])
            {
                string text;
                try { text = Fetch(url); }
                catch (Exception e) { result.Log.Add(url + "：" + e.Message); error = error ?? "无法连接更新服务器。"; continue; }
                if (text == null) { result.Log.Add(url + "：无法连接"); error = error ?? "无法连接更新服务器。"; continue; }
                UpdateManifest m;
                try { m = UpdateManifest.Parse(text); }
                catch (Exception e) { result.Log.Add(url + "：" + e.Message); error = "更新服务器返回的清单无法读取。"; continue; }
                // 签名不对的清单一个字段都不信，直接换下一个源。
                if (string.IsNullOrEmpty(m.Signature)) { result.Log.Add(url + "：清单没有签名，已跳过"); error = "更新清单没有签名，已拒绝。"; continue; }
                if (!UpdateCrypto.VerifyManifest(m, publicKey)) { result.Log.Add(url + "：签名无效，已跳过"); error = "更新清单签名无效，已拒绝。"; continue; }
                m.Signed = true;
                m.SourceUrl = url;
                m.PageUrl = Resolve(url, m.Notes) ?? (UpdateSources.IsHttpUrl(m.Github) ? m.Github : "");
                result.Log.Add(url + "：" + m.Latest);
                return Found(result, m, url, currentVersion);
            }
            if (githubFallback)
            {
                try
                {
                    string json = Fetch(UpdateSources.GithubApi);
                    if (json == null) throw new WebException("无法连接");
                    UpdateManifest m = FromGithub(json, publicKey);
                    result.Log.Add("GitHub：" + m.Latest + (m.NotifyOnly ? "（仅提醒）" : ""));
                    return Found(result, m, UpdateSources.GithubApi, currentVersion);
                }
                catch (Exception e) { result.Log.Add("GitHub：" + e.Message); }
            }
            result.Error = error ?? "没有可用的更新源。";
            return result;
        }

        static UpdateCheckResult Found(UpdateCheckResult r, UpdateManifest m, string source, string currentVersion)
        {
            r.Manifest = m;
            r.Source = source;
            r.Newer = UpdateVersion.IsNewer(m.Latest, currentVersion);
            return r;
        }

        /// <summary>
        /// 读 GitHub 的 releases/latest。发布里带一份签名有效的 versions.json 时按它安装；
        /// 否则只能提醒（GitHub 的发布信息本身没有签名）。
        /// </summary>
        internal static UpdateManifest FromGithub(string releaseJson, string publicKey)
        {
            var d = new JavaScriptSerializer().DeserializeObject(releaseJson) as Dictionary<string, object>;
            if (d == null) throw new FormatException("GitHub 返回的内容无法读取。");
            string version = UpdateManifest.Str(d, "tag_name").TrimStart('v', 'V');
            UpdateVersion.Parsed parsed;
            if (!UpdateVersion.TryParse(version, out parsed)) throw new FormatException("GitHub 发布的版本号无效：" + UpdateManifest.Str(d, "tag_name"));
            string page = UpdateSources.IsHttpUrl(UpdateManifest.Str(d, "html_url")) ? UpdateManifest.Str(d, "html_url") : UpdateSources.GithubPage;

            var assets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            object list;
            if (d.TryGetValue("assets", out list) && list is System.Collections.IEnumerable && !(list is string))
                foreach (object o in (System.Collections.IEnumerable)list)
                {
                    var a = o as Dictionary<string, object>;
                    if (a == null) continue;
                    string name = UpdateManifest.Str(a, "name"), url = UpdateManifest.Str(a, "browser_download_url");
                    if (name.Length > 0 && UpdateSources.IsHttpUrl(url) && !assets.ContainsKey(name)) assets[name] = url;
                }

            string manifestUrl;
            if (assets.TryGetValue("versions.json", out manifestUrl))
            {
                try
                {
                    string text = Fetch(manifestUrl);
                    UpdateManifest m = text == null ? null : UpdateManifest.Parse(text);
                    if (m != null && UpdateCrypto.VerifyManifest(m, publicKey))
                    {
                        string file;
                        if (assets.TryGetValue(m.FileName, out file)) m.File = file;
                        m.Signed = true;
                        m.SourceUrl = manifestUrl;
                        m.PageUrl = page;
                        if (m.NotesText.Length == 0) m.NotesText = UpdateManifest.Str(d, "body");
                        return m;
                    }
                }
                catch { /* 附带的清单不可用：退回仅提醒 */ }
            }

            string date = UpdateManifest.Str(d, "published_at");
            return new UpdateManifest
            {
                Latest = version, Date = date.Length >= 10 ? date.Substring(0, 10) : date,
                PageUrl = page, Github = page, NotesText = UpdateManifest.Str(d, "body"),
                SourceUrl = UpdateSources.GithubApi, NotifyOnly = true
            };
        }

        /// <summary>把清单里的下载路径按清单地址补全；只接受 http(s)，其它一律 null。</summary>
        internal static string Resolve(string manifestUrl, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            path = path.Trim();
            Uri u;
            if (Scheme.IsMatch(path))
                return UpdateSources.IsHttpUrl(path) && Uri.TryCreate(path, UriKind.Absolute, out u) ? u.AbsoluteUri : null;
            if (!UpdateSources.IsHttpUrl(manifestUrl) || !Uri.TryCreate(new Uri(manifestUrl.Trim()), path, out u)) return null;
            return UpdateSources.IsHttpUrl(u.AbsoluteUri) ? u.AbsoluteUri : null;
        }

        /// <summary>下载地址的尝试顺序：取到清单的那个源，然后清单里的镜像，然后本机配置的其它源；每处先 file 再 alias。</summary>
        internal static List<string> DownloadUrls(UpdateManifest manifest, IEnumerable<string> extraSources)
        {
            var bases = new List<string> { manifest.SourceUrl };
            bases.AddRange(manifest.Mirrors.Select(UpdateSources.Normalize));
            if (extraSources != null) bases.AddRange(extraSources);
            var urls = new List<string>();
            foreach (string b in bases)
                foreach (string p in new[] { manifest.File, manifest.Alias })
                {
                    string u = Resolve(b, p);
                    if (u != null && !urls.Contains(u, StringComparer.OrdinalIgnoreCase)) urls.Add(u);
                }
            return urls;
        }

        /// <summary>
        /// 把清单上的更新包下载到 folder（续传 .part，.part.json 记着它属于哪个包），
        /// 大小或 SHA256 与清单不符就删掉换下一个地址。progress 收到 (已下载, 总大小)。
        /// </summary>
        internal static DownloadResult Download(UpdateManifest manifest, IEnumerable<string> extraSources, string folder, Action<long, long> progress, CancellationToken cancellation)
        {
            var result = new DownloadResult();
            string bad = manifest.ValidateInstallable();
            if (bad != null) { result.Error = bad; return result; }
            string sha = manifest.Sha256.ToLowerInvariant();
            string final = System.IO.Path.Combine(folder, manifest.FileName);
            string part = final + ".part", side = part + ".json";
            try
            {
                Directory.CreateDirectory(folder);
                // 上次已经下好、核对过的包不再下载。
                if (File.Exists(final))
                {
                    if (new FileInfo(final).Length == manifest.Size && UpdateCrypto.Sha256Hex(final) == sha) { result.Ok = true; result.Path = final; return result; }
                    File.Delete(final);
                }
                cancellation.ThrowIfCancellationRequested();

                // 只续传同一个包（sha256 和大小都对得上）留下的半截文件。
                if (File.Exists(part))
                {
                    Dictionary<string, object> meta = null;
                    try { meta = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(side)) as Dictionary<string, object>; } catch { }
                    bool same = meta != null && meta.ContainsKey("sha256") && Convert.ToString(meta["sha256"]) == sha
                                && meta.ContainsKey("size") && Convert.ToString(meta["size"]) == manifest.Size.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!same || new FileInfo(part).Length > manifest.Size) File.Delete(part);
                }

                List<string> urls = DownloadUrls(manifest, extraSources);
                if (urls.Count == 0) { result.Error = "清单里没有可用的下载地址。"; return result; }
                string error = "下载失败。", mismatch = null;
                int tries = 0;
                foreach (string url in urls)
                {
                    cancellation.ThrowIfCancellationRequested();
                    File.WriteAllText(side, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "sha256", sha }, { "size", manifest.Size }, { "url", url } }));
                    for (int attempt = 0; attempt < AttemptsPerUrl; attempt++)
                    {
                        if (tries++ > 0 && RetryDelayMs > 0) cancellation.WaitHandle.WaitOne(RetryDelayMs * (attempt + 1));
                        cancellation.ThrowIfCancellationRequested();
                        string step = Attempt(url, part, manifest.Size, progress, cancellation);
                        if (step == null)
                        {
                            // 下完了：核对哈希，不对就删掉，换下一个地址重下。
                            if (UpdateCrypto.Sha256Hex(part) == sha)
                            {
                                File.Move(part, final);
                                try { File.Delete(side); } catch { }
                                result.Ok = true; result.Path = final;
                                return result;
                            }
                            File.Delete(part);
                            mismatch = "下载的更新包与清单的 SHA256 不一致，已删除。";
                            break;
                        }
                        error = step;
                        if (step == TooLong) break;   // 大小不对，这个地址给的不是这个包
                    }
                }
                Discard(part, side);
                result.Error = mismatch ?? error;
            }
            catch (OperationCanceledException) { result.Error = "下载已取消。"; }
            catch (Exception e) { result.Error = "下载失败：" + e.Message; }
            return result;
        }

        static void Discard(string part, string side)
        {
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            try { if (File.Exists(side)) File.Delete(side); } catch { }
        }

        /// <summary>一次尝试：从 part 已有的长度接着下。完整返回 null，否则返回原因；数据比清单长时删掉 part。</summary>
        static string Attempt(string url, string part, long size, Action<long, long> progress, CancellationToken cancellation)
        {
            long start = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (start == size) return null;
            KeyValuePair<int, Stream> r;
            try { r = Open(url, start); }
            catch (Exception e) { return "无法连接下载服务器：" + e.Message; }
            using (Stream s = r.Value)
            {
                if (s == null || (r.Key != 200 && r.Key != 206))
                {
                    // 416：已有的那截对不上服务器的文件，从头来。
                    if (r.Key == 416) File.Delete(part);
                    return "下载服务器返回 " + r.Key + "。";
                }
                // 200 表示服务器没理会 Range，整份从头发：丢掉已有的部分。
                bool append = r.Key == 206 && start > 0;
                long got = append ? start : 0;
                DateTime shown = DateTime.MinValue;
                using (CancellationTokenRegistration reg = cancellation.Register(s.Dispose))
                using (var f = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buf = new byte[81920];
                    try
                    {
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            if (got + n > size) { f.Dispose(); File.Delete(part); return TooLong; }
                            f.Write(buf, 0, n);
                            got += n;
                            if (progress != null && (DateTime.UtcNow - shown).TotalMilliseconds > 150) { shown = DateTime.UtcNow; progress(got, size); }
                        }
                    }
                    catch (Exception e) when (!(e is OperationCanceledException))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        return "下载中断：" + e.Message;
                    }
                }
                if (progress != null) progress(got, size);
                return got == size ? null : "下载不完整（" + got + " / " + size + " 字节）。";
            }
        }
    }
}
