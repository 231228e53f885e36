using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClearDesk
{
    /// <summary>
    /// Lyrics for the playing song: the player's local cache first (QQ Music / NetEase), then
    /// LRCLIB, then QQ Music's online lyrics for QQ songs. Online answers, including "not found",
    /// are cached per track until Invalidate; the client cache is read again on every call until
    /// it answers, because the player may download the lyric later. The fetcher takes a URL and
    /// returns the body, or null when the service has no entry.
    /// </summary>
    internal sealed class LyricsProvider : ILyricsProvider
    {
        /// <summary>Deadline of one online lookup; it surfaces as a cancellation the caller did not ask for.</summary>
        const int TimeoutMs = 15000;
        const string NotFound = "未找到歌词，可右键导入 LRC";
        static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(MakeClient);
        readonly Func<string, CancellationToken, Task<string>> fetch;
        readonly ClientLyrics client;
        readonly Dictionary<string, LyricsDocument> cache = new Dictionary<string, LyricsDocument>(StringComparer.Ordinal);

        public LyricsProvider(Func<string, CancellationToken, Task<string>> fetch = null, ClientLyrics client = null)
        {
            this.fetch = fetch ?? Download;
            this.client = client ?? new ClientLyrics();
        }

        /// <summary>
        /// Tracks are keyed by title and artist only, not by source, album or duration, so the same
        /// song keeps its lyrics (and an imported file) in every player.
        /// </summary>
        internal static string TrackKey(MusicSnapshot song)
        {
            return ClientLyrics.Normalize(song.Title) + "\n" + ClientLyrics.Artists(song.Artist);
        }

        public async Task<LyricsDocument> ReadAsync(MusicSnapshot song, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            string key = TrackKey(song);
            LyricsDocument cached;
            lock (cache) cache.TryGetValue(key, out cached);
            if (cached != null && cached.FromClient) return cached;
            if (ClientLyrics.Supports(song))
            {
                LyricsDocument local = await Task.Run(() => client.Read(song, cancellation), cancellation).ConfigureAwait(false);
                if (local != null)
                {
                    local.FromClient = true;
                    lock (cache) cache[key] = local;
                    return local;
                }
            }
            if (cached != null) return cached;
            LyricsDocument online;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                deadline.CancelAfter(TimeoutMs);
                online = await ReadLrclib(song, deadline.Token).ConfigureAwait(false);
                // QQ's own service is a fallback: its failure keeps LRCLIB's answer.
                if (!Answered(online) && song.Source == "qq")
                    try { online = await ReadQQOnline(song, deadline.Token).ConfigureAwait(false) ?? online; }
                    catch (Exception e) when (!(e is OperationCanceledException)) { }
            }
            lock (cache) cache[key] = online;
            return online;
        }

        public void Invalidate(MusicSnapshot song)
        {
            string key = TrackKey(song);
            lock (cache) cache.Remove(key);
        }

        static bool Answered(LyricsDocument document)
        {
            return document != null && !string.IsNullOrWhiteSpace(document.Plain);
        }

        /// <summary>
        /// LRCLIB's exact lookup needs the duration; without one, or when it has no answer, the
        /// search by title and artist is used.
        /// </summary>
        async Task<LyricsDocument> ReadLrclib(MusicSnapshot song, CancellationToken cancellation)
        {
            LyricsDocument result = null;
            string query = "track_name=" + Uri.EscapeDataString(song.Title) + "&artist_name=" + Uri.EscapeDataString(song.Artist);
            if (song.Duration.TotalSeconds >= 1)
            {
                string exact = "https://lrclib.net/api/get?" + query
                    + (string.IsNullOrWhiteSpace(song.Album) ? "" : "&album_name=" + Uri.EscapeDataString(song.Album))
                    + "&duration=" + ((int)Math.Round(song.Duration.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
                result = Decode(song, await fetch(exact, cancellation).ConfigureAwait(false));
                if (Answered(result)) return result;
            }
            cancellation.ThrowIfCancellationRequested();
            LyricsDocument found = Decode(song, await fetch("https://lrclib.net/api/search?" + query, cancellation).ConfigureAwait(false));
            return Answered(found) || result == null ? found : result;
        }

        internal static LyricsDocument Decode(MusicSnapshot song, string lrclibJson)
        {
            return Decode(song.Title, song.Artist, song.Duration.TotalSeconds, lrclibJson);
        }

        /// <summary>
        /// Decodes an LRCLIB record, or a search result array (the best match is taken, synced
        /// lyrics before plain). A record for another song (ClientLyrics.MatchScore below zero)
        /// gives no lines and a message, never its lyrics.
        /// </summary>
        internal static LyricsDocument Decode(string title, string artist, double seconds, string lrclibJson)
        {
            if (string.IsNullOrWhiteSpace(lrclibJson)) return new LyricsDocument { Message = NotFound };
            object root = new JavaScriptSerializer().DeserializeObject(lrclibJson.TrimStart('\uFEFF'));
            var records = root is Dictionary<string, object> single ? new List<Dictionary<string, object>> { single }
                : root is IEnumerable list && !(root is string) ? list.OfType<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();
            Dictionary<string, object> best = null;
            int bestScore = -1;
            foreach (var record in records)
            {
                double duration;
                double.TryParse(ClientLyrics.Str(record, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out duration);
                int score = ClientLyrics.MatchScore(title, artist, seconds, ClientLyrics.Str(record, "trackName"), ClientLyrics.Str(record, "artistName"), duration);
                if (score < 0) continue;
                // A synced record wins a tie over a plain one.
                score = score * 2 + (string.IsNullOrWhiteSpace(ClientLyrics.Str(record, "syncedLyrics")) ? 0 : 1);
                if (score > bestScore) { best = record; bestScore = score; }
            }
            if (best == null)
                return new LyricsDocument { Message = records.Count == 0 ? NotFound : "在线歌词与当前歌曲不符，已忽略；可右键导入" };
            string synced = ClientLyrics.Str(best, "syncedLyrics"), plain = ClientLyrics.Str(best, "plainLyrics");
            LyricsDocument document = LyricsDocument.Parse(synced);
            if (document.Lines.Count == 0) document = LyricsDocument.Parse(plain);
            object instrumental;
            if (string.IsNullOrWhiteSpace(document.Plain) && best.TryGetValue("instrumental", out instrumental) && instrumental is bool && (bool)instrumental)
                document = new LyricsDocument { Message = "纯音乐，请欣赏", Plain = "纯音乐" };
            else if (string.IsNullOrWhiteSpace(document.Plain))
                return new LyricsDocument { Message = NotFound };
            document.Credit = "LRCLIB · 在线歌词";
            return document;
        }

        /// <summary>
        /// QQ Music's web search picks the best candidate by ClientLyrics.MatchScore (first in
        /// QQ's order on a tie), then its LRC is read. Null when nothing matches.
        /// </summary>
        internal async Task<LyricsDocument> ReadQQOnline(MusicSnapshot song, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            string search = await fetch("https://c.y.qq.com/soso/fcgi-bin/client_search_cp?format=json&p=1&n=10&w="
                + Uri.EscapeDataString(song.Title + " " + song.Artist), cancellation).ConfigureAwait(false);
            var data = Child(Child(Json(search), "data"), "song");
            object list;
            if (data == null || !data.TryGetValue("list", out list) || !(list is IEnumerable)) return null;
            string mid = null;
            int bestScore = -1;
            foreach (var item in ((IEnumerable)list).OfType<Dictionary<string, object>>())
            {
                object singers;
                var names = new List<string>();
                if (item.TryGetValue("singer", out singers) && singers is IEnumerable && !(singers is string))
                    foreach (var singer in ((IEnumerable)singers).OfType<Dictionary<string, object>>()) names.Add(ClientLyrics.Str(singer, "name"));
                double interval;
                double.TryParse(ClientLyrics.Str(item, "interval"), NumberStyles.Float, CultureInfo.InvariantCulture, out interval);
                int score = ClientLyrics.MatchScore(song, ClientLyrics.Str(item, "songname"), string.Join("/", names), interval);
                string candidate = ClientLyrics.Str(item, "songmid");
                if (score > bestScore && candidate.Length > 0) { mid = candidate; bestScore = score; }
            }
            if (mid == null) return null;
            cancellation.ThrowIfCancellationRequested();
            var answer = Json(await fetch("https://c.y.qq.com/lyric/fcgi-bin/fcg_query_lyric_new.fcg?format=json&nobase64=1&g_tk=5381&songmid="
                + Uri.EscapeDataString(mid), cancellation).ConfigureAwait(false));
            string lyric = ClientLyrics.Str(answer, "lyric").Trim();
            // The service answers in base64 unless nobase64 is honoured; its LRC is HTML-escaped.
            if (lyric.Length > 0 && lyric.IndexOf('[') < 0)
                try { lyric = Encoding.UTF8.GetString(Convert.FromBase64String(lyric)); } catch (FormatException) { }
            LyricsDocument document = LyricsDocument.Parse(WebUtility.HtmlDecode(lyric));
            if (string.IsNullOrWhiteSpace(document.Plain)) return null;
            document.Credit = "QQ 音乐 · 在线歌词";
            return document;
        }

        /// <summary>
        /// Parses a JSON object, also when it comes wrapped as JSONP ("callback({...})").
        /// </summary>
        static Dictionary<string, object> Json(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            int start = text.IndexOf('{'), end = text.LastIndexOf('}');
            if (start < 0 || end < start) return null;
            return new JavaScriptSerializer().DeserializeObject(text.Substring(start, end - start + 1)) as Dictionary<string, object>;
        }

        static Dictionary<string, object> Child(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        static HttpClient MakeClient()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, UseProxy = true })
            { Timeout = TimeSpan.FromSeconds(12) };
            // LRCLIB asks clients to name themselves.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ClearDesk/" + BuildInfo.Version);
            return http;
        }

        /// <summary>
        /// Default fetcher: HTTP GET; 404 means "no entry" (null), other failures throw. QQ
        /// Music's endpoints answer only requests that come from its web player.
        /// </summary>
        static async Task<string> Download(string url, CancellationToken cancellation)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (request.RequestUri.Host.EndsWith("qq.com", StringComparison.OrdinalIgnoreCase)) request.Headers.Referrer = new Uri("https://y.qq.com/");
                using (HttpResponseMessage response = await Http.Value.SendAsync(request, cancellation).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound) return null;
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
