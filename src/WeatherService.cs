/*
 * Resolves where the user is and fetches current weather plus a few days' forecast from several
 * public sources. The last result is kept in memory and in an IWeatherStore. ReadAsync is the
 * entry point: calls run one at a time, and the stored snapshot is loaded once by Ensure. A
 * reading that is still fresh is returned as it is. Otherwise the place is resolved (manual
 * choice, then Windows location with reverse geocoding, then IP voting), and FetchWeatherAsync
 * races the providers with staggered starts. The winning reading is stamped, cached and persisted.
 * Parsers turn each source's JSON into a WeatherReading with range checks, Reason turns exceptions
 * into short user-facing text, and NetworkChanged and PlaceChanged invalidate state between reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ClearDesk
{
    // 所在地感知的天气服务。
    //
    // 中国用户：腾讯（最准）→ Open-Meteo → met.no → wttr.in。
    // 其它地区：Open-Meteo → met.no → wttr.in → 腾讯。
    // 国内按地名查询；海外按 lat/lon 查询。
    //
    // 设计：依次启动可用源，前一个在对冲延迟内没回来就放下一个，先到先得。
    // 决不在 UI 线程等待网络。
    internal sealed class WeatherService : IWeatherService
    {
        // 共享实例，使用文件缓存。
        internal static readonly WeatherService Shared = new WeatherService(cache: new FileWeatherStore());

        /// <summary>
        /// A single slot, so only one ReadAsync runs at a time; place, placeAt, cached and the
        /// flags below are changed only under it or by the invalidation methods.
        /// </summary>
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The injected transport, used for every place lookup and provider fetch this instance
        /// makes; the static Download is the default.
        /// </summary>
        readonly Func<string, CancellationToken, Task<string>> download;
        readonly Func<CancellationToken, Task<GeoPlace>> systemLocator;
        readonly IWeatherStore store;

        /// <summary>transport/locator/cache 为空时使用默认实现。</summary>
        internal WeatherService(Func<string, CancellationToken, Task<string>> transport = null,
            Func<CancellationToken, Task<GeoPlace>> locator = null, IWeatherStore cache = null)
        {
            // Each null argument falls back to a default: Download for transport, Windows location
            // with SystemLocationTimeoutMs (read at call time) for the locator, and a memory store
            // for the cache.
            download = transport ?? Download;
            systemLocator = locator ?? (ct => SystemLocation.GetAsync(SystemLocationTimeoutMs, ct));
            store = cache ?? new MemoryWeatherStore();
        }

        // 已解析的所在地。
        GeoPlace place;
        /// <summary>
        /// The UTC time the current place was resolved; MinValue makes the next non-forced read
        /// resolve again, because it is older than any place lifetime.
        /// </summary>
        DateTime placeAt = DateTime.MinValue;
        WeatherReading cached;
        /// <summary>
        /// Volatile so LastReport read from another thread sees the most recently joined log.
        /// </summary>
        volatile string report = "";
        /// <summary>
        /// Set by NetworkChanged and PlaceChanged; it makes the next ReadAsync skip the freshness
        /// shortcut and is cleared only after a successful read.
        /// </summary>
        bool networkDirty;
        /// <summary>
        /// Makes Ensure read the store once per instance, even when the store returned nothing.
        /// </summary>
        bool loaded;

        // ---- HTTP ----

        static HttpClient MakeClient()
        {
            // Process-wide ServicePointManager settings applied before each client is built;
            // failures are ignored so a client is still created.
            try
            {
                // 启用 TLS 1.2。
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // DNS 缓存 30 秒后刷新。
                ServicePointManager.DnsRefreshTimeout = 30000;
            }
            catch { }
            try
            {
                // 企业/VPN 环境下系统代理使用当前用户凭据认证。
                IWebProxy systemProxy = WebRequest.DefaultWebProxy;
                if (systemProxy != null && systemProxy.Credentials == null)
                    systemProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            catch { }
            // With redirects off, a 3xx answer is not a success status, and Download reports it as
            // "HTTP 3xx" instead of following it.
            HttpClient c = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,                       // 不跟随重定向
                UseProxy = true,
                AutomaticDecompression = DecompressionMethods.GZip
            });
            // Twelve seconds is above the default RequestTimeoutMs of 8000, so the per-request
            // deadline normally fires first; if either one cancels, Download reports a
            // TimeoutException unless the caller cancelled.
            c.Timeout = TimeSpan.FromSeconds(12);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("ClearDesk/2.2.9 (+https://cleardesk.example)");
            c.DefaultRequestHeaders.Accept.ParseAdd("application/json, text/plain, */*");
            return c;
        }

        // 公共（internal）入口超时；测试内部用短超时。
        internal static int RequestTimeoutMs = 8000;

        /// <summary>
        /// Volatile because NetworkChanged replaces it while downloads may be running; each request
        /// keeps using the instance it read when it started.
        /// </summary>
        static volatile HttpClient client = MakeClient();

        /// <summary>对冲延迟：主力该点还没回来再放第二个源。</summary>
        internal static int HedgeMs = 3500;

        /// <summary>
        /// Read each time the default locator runs, so a change takes effect on the next place
        /// resolution.
        /// </summary>
        internal static int SystemLocationTimeoutMs = 6000;

        /// <summary>
        /// Returns the body of a success response. A non-success status throws IOException, the
        /// deadline throws TimeoutException, and caller cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        internal static async Task<string> Download(string url, CancellationToken cancellation)
        {
            // DNS、TLS 握手与 HTTP 共享一个真实期限；不能只给 ReadAsStringAsync 计时。
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(RequestTimeoutMs);
                try
                {
                    using (HttpResponseMessage response = await client.GetAsync(url, timeout.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode) throw new IOException("HTTP " + (int)response.StatusCode);
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    throw new TimeoutException("超时");
                }
            }
        }

        // 把异常降成"连不上 / 被墙 / 该源无此地"这些用户看得懂的话，而不是 .NET 栈。
        // VPN/防火墙/代理常以不同形态切断连接：NameResolution、Connect、Send/Receive、TLS 握手。
        internal static string Reason(Exception e)
        {
            // Network failures are identified by the first WebException status anywhere in the
            // inner chain; unlisted statuses fall through to the generic checks below.
            for (Exception x = e; x != null; x = x.InnerException)
            {
                WebException w = x as WebException;
                if (w == null) continue;
                switch (w.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure: return "DNS 解析失败";
                    case WebExceptionStatus.ProxyNameResolutionFailure: return "代理不可用";
                    case WebExceptionStatus.ConnectFailure: return "无法连接";
                    case WebExceptionStatus.Timeout: return "超时";
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure: return "TLS 握手失败";
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.ConnectionClosed: return "连接被中断";
                }
            }
            Exception root = e;
            // Only AggregateException and HttpRequestException wrappers are peeled off, so the
            // type checks see the real cause.
            while (root.InnerException != null && (root is AggregateException || root is HttpRequestException))
                root = root.InnerException;
            if (root is TimeoutException || root is OperationCanceledException) return "超时";
            if (root is FormatException || root is InvalidCastException || root is ArgumentException || root is KeyNotFoundException) return "返回数据异常";
            // Unknown errors show their message cut to 60 characters with line breaks turned into
            // spaces, so a 100-character message shows only its first 60.
            string m = root.Message ?? root.GetType().Name;
            if (m.Length > 60) m = m.Substring(0, 60);
            return m.Replace('\r', ' ').Replace('\n', ' ');
        }

        static Dictionary<string, object> Json(string text)
        {
            // Nested JSON objects become string-keyed dictionaries and arrays become list objects,
            // which the parsers read through IList; a top-level value that is not an object
            // throws.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        }

        /// <summary>
        /// A required value: numbers and numeric strings are accepted in invariant format, so 21.5
        /// and "21.5" both give 21.5. A missing key, null, "n/a", NaN or infinity throws
        /// FormatException.
        /// </summary>
        internal static double Number(Dictionary<string, object> json, string key)
        {
            object value;
            double n;
            if (!json.TryGetValue(key, out value) || value == null ||
                !double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out n) ||
                double.IsNaN(n) || double.IsInfinity(n))
                throw new FormatException("天气服务返回了不完整的数据。");
            return n;
        }

        // 多层级取值；中间任何一层缺失/类型不对都视作"该源无数据"，由调用方决定降级。
        static object At(object node, params string[] path)
        {
            // Each step must be a dictionary containing the key, or the walk returns null. An
            // empty path returns the node itself.
            foreach (string key in path)
            {
                Dictionary<string, object> d = node as Dictionary<string, object>;
                object next;
                if (d == null || !d.TryGetValue(key, out next)) return null;
                node = next;
            }
            return node;
        }

        /// <summary>
        /// Same parsing as Number, but missing or bad values give null so optional fields can
        /// default.
        /// </summary>
        static double? Opt(object v)
        {
            double n;
            if (v == null || !double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ||
                double.IsNaN(n) || double.IsInfinity(n)) return null;
            return n;
        }

        /// <summary>
        /// Throwing FormatException lets Fetch treat an out-of-range reading like unparsable data,
        /// which allows its city-level retry.
        /// </summary>
        static void CheckRange(WeatherReading r)
        {
            // 地球表面气温约 -89.2 ~ 56.7 °C，范围留有余量。
            if (r.Temperature < -90 || r.Temperature > 70 || r.Humidity < 0 || r.Humidity > 100 || r.Wind < 0 || r.Wind > 400)
                throw new FormatException("天气服务返回了不合理的数据。");
        }

        // ---------- 各来源的解析 ----------

        internal static WeatherReading Parse(string city, string text)
        {
            // The current block and its temperature, humidity, wind, code and time are all
            // required. The daily block is optional, and any error in it leaves an empty forecast
            // instead of failing the reading.
            Dictionary<string, object> json = Json(text);
            object currentValue;
            if (!json.TryGetValue("current", out currentValue) ||
                !(currentValue is Dictionary<string, object>))
                throw new FormatException("天气服务未返回当前天气。");
            Dictionary<string, object> current = (Dictionary<string, object>)currentValue;
            WeatherReading r = new WeatherReading
            {
                City = city,
                Temperature = Number(current, "temperature_2m"),
                Humidity = Number(current, "relative_humidity_2m"),
                Wind = Number(current, "wind_speed_10m"),
                Code = (int)Number(current, "weather_code"),
                Received = DateTime.UtcNow,
                Source = "Open-Meteo"
            };
            object timeValue;
            DateTime observed;
            if (!current.TryGetValue("time", out timeValue) ||
                !DateTime.TryParse(Convert.ToString(timeValue, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out observed))
                throw new FormatException("天气服务未返回观测时间。");
            r.Time = observed.ToString("MM-dd HH:mm");
            CheckRange(r);
            try { r.Days = Daily(json); } catch { r.Days = new List<ForecastDay>(); }
            return r;
        }

        /// <summary>
        /// Never throws for missing pieces: the four parallel arrays are zipped to the shortest, up
        /// to 7 entries. Lengths 7, 7, 6 and 7 give at most 6 days, and an entry with any
        /// unparsable field is skipped on its own.
        /// </summary>
        internal static List<ForecastDay> Daily(Dictionary<string, object> json)
        {
            List<ForecastDay> days = new List<ForecastDay>();
            object dailyValue;
            if (!json.TryGetValue("daily", out dailyValue) || !(dailyValue is Dictionary<string, object>))
                return days;
            Dictionary<string, object> daily = (Dictionary<string, object>)dailyValue;
            object timeValue, codeValue, maxValue, minValue;
            if (!daily.TryGetValue("time", out timeValue) ||
                !daily.TryGetValue("weather_code", out codeValue) ||
                !daily.TryGetValue("temperature_2m_max", out maxValue) ||
                !daily.TryGetValue("temperature_2m_min", out minValue))
                return days;
            IList dates = timeValue as IList, codes = codeValue as IList, max = maxValue as IList, min = minValue as IList;
            if (dates == null || codes == null || max == null || min == null) return days;
            int count = Math.Min(Math.Min(dates.Count, codes.Count), Math.Min(max.Count, min.Count));
            for (int i = 0; i < count && i < 7; i++)
            {
                DateTime date;
                double code, hi, lo;
                if (DateTime.TryParse(Convert.ToString(dates[i], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out date) &&
                    double.TryParse(Convert.ToString(codes[i], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out code) &&
                    double.TryParse(Convert.ToString(max[i], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out hi) &&
                    double.TryParse(Convert.ToString(min[i], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out lo))
                    days.Add(new ForecastDay { Date = date.Date, Code = (int)code, Max = hi, Min = lo });
            }
            return days;
        }

        // ----- 腾讯天气 -----

        static readonly Dictionary<string, int> TencentCodes = new Dictionary<string, int>
        {
            {"00",0},{"01",2},{"02",3},{"03",80},{"04",95},{"05",96},{"06",68},{"07",61},{"08",63},{"09",65},
            {"10",65},{"11",65},{"12",65},{"13",85},{"14",71},{"15",73},{"16",75},{"17",75},{"18",45},{"19",66},
            {"20",101},{"21",63},{"22",65},{"23",65},{"24",65},{"25",65},{"26",73},{"27",75},{"28",75},{"29",101},
            {"30",101},{"31",101},{"32",45},{"33",73},{"49",45},{"53",102},{"54",102},{"55",102},{"56",102},
            {"57",45},{"58",45},{"301",63},{"302",73}
        };

        internal static int TencentCode(string code)
        {
            int c;
            // The code is trimmed before lookup; null or any unlisted code maps to 3, the same
            // fallback the other source mappers end with.
            return code != null && TencentCodes.TryGetValue(code.Trim(), out c) ? c : 3;
        }

        // 腾讯风级是"3-4级"形式的蒲福风力等级；取平均级数 B，按 0.836 · B^1.5 m/s 换算，再乘 3.6 得 km/h。
        internal static double BeaufortKmh(string text)
        {
            // Every digit run counts, so "3-4级" averages 3.5, giving 0.836 × 3.5^1.5 ≈ 5.47 m/s
            // and about 19.7 km/h after × 3.6. Text without digits gives 0.
            MatchCollection m = Regex.Matches(text ?? "", @"\d+");
            if (m.Count == 0) return 0;
            double avg = m.Cast<Match>().Average(x => double.Parse(x.Value, CultureInfo.InvariantCulture));
            return Math.Round(0.836 * Math.Pow(avg, 1.5) * 3.6, 1);
        }

        internal static WeatherReading ParseTencent(GeoPlace place, string text, DateTime today)
        {
            // The status must read exactly "200" and the observe block must be non-empty.
            // Temperature is required, humidity defaults to 0, and an unparsable update time falls
            // back to the current local time.
            Dictionary<string, object> json = Json(text);
            if (Convert.ToString(At(json, "status"), CultureInfo.InvariantCulture) != "200")
                throw new FormatException("腾讯天气未返回数据。");
            Dictionary<string, object> observe = At(json, "data", "observe") as Dictionary<string, object>;
            if (observe == null || observe.Count == 0) throw new FormatException("腾讯天气未返回当前天气。");
            WeatherReading r = new WeatherReading
            {
                City = place.Display,
                Source = "腾讯天气",
                Received = DateTime.UtcNow,
                Temperature = Opt(At(observe, "degree")) ?? Number(observe, "degree"),
                Humidity = Opt(At(observe, "humidity")) ?? 0,
                Wind = BeaufortKmh(Convert.ToString(At(observe, "wind_power"), CultureInfo.InvariantCulture)),
                Code = TencentCode(Convert.ToString(At(observe, "weather_code"), CultureInfo.InvariantCulture))
            };
            string ot = Convert.ToString(At(observe, "update_time"), CultureInfo.InvariantCulture);
            DateTime obs;
            r.Time = DateTime.TryParseExact(ot, "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out obs)
                ? obs.ToString("MM-dd HH:mm") : DateTime.Now.ToString("MM-dd HH:mm");
            CheckRange(r);

            Dictionary<string, object> fc = At(json, "data", "forecast_24h") as Dictionary<string, object>;
            if (fc != null)
            foreach (Dictionary<string, object> d in fc.Values.OfType<Dictionary<string, object>>())
            {
                DateTime date;
                if (!DateTime.TryParseExact(Convert.ToString(At(d, "time"), CultureInfo.InvariantCulture), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) continue;
                // The cutoff is whatever date the caller passes in (the provider passes
                // DateTime.Today), so days before it are dropped.
                if (date < today.Date) continue;                 // 跳过已过去的日期
                double? hi = Opt(At(d, "max_degree")), lo = Opt(At(d, "min_degree"));
                if (!hi.HasValue || !lo.HasValue) continue;
                string wc = Convert.ToString(At(d, "day_weather_code"), CultureInfo.InvariantCulture);
                // When the day code is empty, the night code is used; if both are empty,
                // TencentCode returns its fallback.
                if (string.IsNullOrEmpty(wc)) wc = Convert.ToString(At(d, "night_weather_code"), CultureInfo.InvariantCulture);
                r.Days.Add(new ForecastDay { Date = date, Code = TencentCode(wc), Max = hi.Value, Min = lo.Value });
            }
            // The forecast dictionary's order is not relied on; days are sorted by date and capped
            // at 7.
            r.Days = r.Days.OrderBy(d => d.Date).Take(7).ToList();
            return r;
        }

        // ----- met.no -----

        internal static int MetNoCode(string symbol)
        {
            // The suffix after the first underscore is removed, and the checks then run in order:
            // sleet before snow and rain, and "snowshowers" and "rainshowers" before plain "snow"
            // and "rain". So "lightrainshowers_day" gives 80 rather than a light-rain code, and
            // "heavysnow" gives 75.
            string s = (symbol ?? "").ToLowerInvariant();
            int us = s.IndexOf('_');
            if (us > 0) s = s.Substring(0, us);   // 去掉 _day/_night/_polartwilight 后缀
            if (s.Contains("thunder")) return 95;
            if (s.Contains("sleet")) return 68;
            if (s.Contains("snowshowers")) return 85;
            if (s.Contains("snow")) return s.StartsWith("light") ? 71 : (s.StartsWith("heavy") ? 75 : 73);
            if (s.Contains("rainshowers")) return 80;
            if (s.Contains("rain")) return s.StartsWith("light") ? 61 : (s.StartsWith("heavy") ? 65 : 63);
            if (s == "fog") return 45;
            if (s == "clearsky" || s == "fair") return 0;
            if (s == "partlycloudy") return 2;
            if (s == "cloudy") return 3;
            return 3;
        }

        // met.no 返回 UTC 时间。按经度取时区带；与本机 UTC 偏移相差不超过 1 小时时采用本机偏移，
        // 否则（所在地远离本机时区）采用经度时区带。
        internal static double LocalOffsetHours(GeoPlace place)
        {
            // Longitude 116.4 gives band 8; with a local offset of +8 the difference is 0 and +8
            // is used. Longitude −74 gives −5; against +8 the difference is 13, so −5 is used.
            // Math.Round rounds halves to even, so longitude 7.5 gives band 0.
            double band = Math.Round(place.Lon / 15);
            double local = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours;
            return Math.Abs(band - local) <= 1 ? local : band;
        }

        internal static WeatherReading ParseMetNo(GeoPlace place, string text, double offsetHours)
        {
            IList series = At(Json(text), "properties", "timeseries") as IList;
            if (series == null || series.Count == 0) throw new FormatException("met.no 未返回预报。");
            List<Tuple<DateTime, double, double?, double?, string>> pts = new List<Tuple<DateTime, double, double?, double?, string>>();
            foreach (object it in series)
            {
                DateTime t;
                // Times are read as UTC and shifted by offsetHours, and entries without a time or
                // air temperature are skipped.
                if (!DateTime.TryParse(Convert.ToString(At(it, "time"), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) continue;
                double? temp = Opt(At(it, "data", "instant", "details", "air_temperature"));
                if (!temp.HasValue) continue;
                // The symbol comes from the 1-hour summary, then the 6-hour one, then the 12-hour
                // one, and is stored as an empty string when none exists.
                string sym = Convert.ToString(At(it, "data", "next_1_hours", "summary", "symbol_code") ??
                    At(it, "data", "next_6_hours", "summary", "symbol_code") ??
                    At(it, "data", "next_12_hours", "summary", "symbol_code"), CultureInfo.InvariantCulture);
                pts.Add(Tuple.Create(t.AddHours(offsetHours), temp.Value,
                    Opt(At(it, "data", "instant", "details", "relative_humidity")),
                    Opt(At(it, "data", "instant", "details", "wind_speed")), sym ?? ""));
            }
            if (pts.Count == 0) throw new FormatException("met.no 未返回温度。");
            // The first usable point in series order is treated as the current observation.
            // Missing humidity or wind become 0, and wind is converted from m/s to km/h.
            Tuple<DateTime, double, double?, double?, string> first = pts[0];
            WeatherReading r = new WeatherReading
            {
                City = place.Display, Source = "met.no", Received = DateTime.UtcNow,
                Temperature = first.Item2, Humidity = first.Item3 ?? 0,
                Wind = Math.Round((first.Item4 ?? 0) * 3.6, 1),          // m/s -> km/h
                Code = MetNoCode(first.Item5),
                Time = first.Item1.ToString("MM-dd HH:mm")
            };
            CheckRange(r);
            // Points are grouped by shifted local date, up to 8 groups. A one-point group is
            // skipped unless it is the first day, so today is always kept. Each day's code comes
            // from the point with a symbol closest to noon, falling back to the current code.
            foreach (var g in pts.GroupBy(x => x.Item1.Date).OrderBy(x => x.Key).Take(8))
            {
                if (g.Count() < 2 && r.Days.Count > 0) continue;            // 首尾不完整天
                var noon = g.Where(x => x.Item5.Length > 0).OrderBy(x => Math.Abs(x.Item1.Hour - 12)).FirstOrDefault();
                r.Days.Add(new ForecastDay
                {
                    Date = g.Key,
                    Code = noon != null ? MetNoCode(noon.Item5) : r.Code,
                    Max = g.Max(x => x.Item2), Min = g.Min(x => x.Item2)
                });
            }
            r.Days = r.Days.Take(7).ToList();
            return r;
        }

        // ----- wttr.in -----

        internal static int WwoCode(int c)
        {
            // Fixed code sets are checked in order; any code not listed maps to 3.
            if (c == 113) return 0;
            if (c == 116) return 2;
            if (c == 119 || c == 122) return 3;                             // 多云/阴
            if (c == 143 || c == 248 || c == 260) return 45;
            if (new[] { 200, 386, 389, 392, 395 }.Contains(c)) return 95;
            if (new[] { 263, 266, 281, 284 }.Contains(c)) return 51;
            if (new[] { 176, 293, 296, 353 }.Contains(c)) return (c == 353) ? 80 : 61;
            if (new[] { 299, 302, 305, 308, 356, 359 }.Contains(c)) return (c >= 356) ? 82 : 63;
            if (new[] { 311, 314, 185 }.Contains(c)) return 66;
            if (new[] { 179, 227, 230, 323, 326, 329, 332, 335, 338, 368, 371, 350, 374, 377 }.Contains(c))
                return (c == 179 || c == 323 || c == 326 || c == 368) ? 71 : ((c == 230 || c == 335 || c == 338 || c == 371) ? 75 : 73);
            if (new[] { 182, 317, 320, 362, 365 }.Contains(c)) return 68;
            return 3;
        }

        internal static WeatherReading ParseWttr(GeoPlace place, string text)
        {
            // The first current_condition entry supplies the reading: temperature, humidity and
            // wind are required, and the time falls back to the current local time. Forecast days
            // stay in response order, with the code taken from the "1200" hourly entry or else the
            // current code.
            Dictionary<string, object> json = Json(text);
            IList cc = At(json, "current_condition") as IList;
            Dictionary<string, object> c = (cc != null && cc.Count > 0) ? cc[0] as Dictionary<string, object> : null;
            if (c == null) throw new FormatException("wttr.in 未返回当前天气。");
            WeatherReading r = new WeatherReading
            {
                City = place.Display, Source = "wttr.in", Received = DateTime.UtcNow,
                Temperature = Number(c, "temp_C"), Humidity = Number(c, "humidity"), Wind = Number(c, "windspeedKmph"),
                Code = WwoCode((int)Number(c, "weatherCode"))
            };
            DateTime ot;
            r.Time = DateTime.TryParse(Convert.ToString((c.ContainsKey("localObsDateTime") ? c["localObsDateTime"] : ""), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out ot)
                ? ot.ToString("MM-dd HH:mm") : DateTime.Now.ToString("MM-dd HH:mm");
            CheckRange(r);
            IList weather = At(json, "weather") as IList;
            if (weather != null)
            foreach (Dictionary<string, object> d in weather.OfType<Dictionary<string, object>>())
            {
                DateTime date;
                double? hi = Opt(At(d, "maxtempC")), lo = Opt(At(d, "mintempC"));
                if (!DateTime.TryParse(Convert.ToString(At(d, "date"), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out date) || !hi.HasValue || !lo.HasValue) continue;
                int code = r.Code;
                IList hourly = At(d, "hourly") as IList;
                if (hourly != null)
                {
                    Dictionary<string, object> h = hourly.OfType<Dictionary<string, object>>().FirstOrDefault(x => Convert.ToString(At(x, "time"), CultureInfo.InvariantCulture) == "1200");
                    if (h != null && Opt(At(h, "weatherCode")).HasValue) code = WwoCode((int)Opt(At(h, "weatherCode")).Value);
                }
                r.Days.Add(new ForecastDay { Date = date.Date, Code = code, Max = hi.Value, Min = lo.Value });
            }
            return r;
        }

        // ---------- 共享读写 ----------

        static string F2(double v) { return Math.Round(v, 2).ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Null becomes an empty string, and names are percent-encoded so they can sit in query
        /// parameters.
        /// </summary>
        static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

        // 各天气来源：URL 与解析。
        internal static readonly WeatherProvider OpenMeteo = new WeatherProvider
        {
            Name = "Open-Meteo", NeedsCoords = true,
            Url = p => "https://api.open-meteo.com/v1/forecast?latitude=" + F2(p.Lat) + "&longitude=" + F2(p.Lon) +
                 "&current=temperature_2m,relative_humidity_2m,weather_code,wind_speed_10m&daily=weather_code,temperature_2m_max,temperature_2m_min&forecast_days=7&timezone=auto",
            Parse = (p, t) => Parse(p.Display, t)
        };

        /// <summary>
        /// The province falls back to the city and the city to the province, and the county is the
        /// district. Url2 repeats the query without the county only when both district and city are
        /// non-empty; otherwise it is null and Fetch does not retry.
        /// </summary>
        internal static readonly WeatherProvider Tencent = new WeatherProvider
        {
            Name = "腾讯天气", NeedsNames = true,
            Url = p => "https://wis.qq.com/weather/common?source=pc&weather_type=observe%7Cforecast_24h&province=" + Esc(string.IsNullOrEmpty(p.Province) ? p.City : p.Province) +
                 "&city=" + Esc(string.IsNullOrEmpty(p.City) ? p.Province : p.City) + "&county=" + Esc(p.District),
            Url2 = p => p.District.Length > 0 && p.City.Length > 0
                 ? "https://wis.qq.com/weather/common?source=pc&weather_type=observe%7Cforecast_24h&province=" + Esc(string.IsNullOrEmpty(p.Province) ? p.City : p.Province) + "&city=" + Esc(p.City) + "&county="
                 : null,
            Parse = (p, t) => ParseTencent(p, t, DateTime.Today)
        };

        /// <summary>
        /// The hour offset is computed at parse time from the place's longitude and the machine's
        /// current UTC offset.
        /// </summary>
        internal static readonly WeatherProvider MetNo = new WeatherProvider
        {
            Name = "met.no", NeedsCoords = true,
            Url = p => "https://api.met.no/weatherapi/locationforecast/2.0/compact?lat=" + F2(p.Lat) + "&lon=" + F2(p.Lon),
            Parse = (p, t) => ParseMetNo(p, t, LocalOffsetHours(p))
        };

        internal static readonly WeatherProvider Wttr = new WeatherProvider
        {
            Name = "wttr.in", NeedsCoords = true,
            Url = p => "https://wttr.in/" + F2(p.Lat) + "," + F2(p.Lon) + "?format=j1",
            Parse = (p, t) => ParseWttr(p, t)
        };

        internal static List<WeatherProvider> ProvidersFor(GeoPlace p)
        {
            // Coordinate sources are dropped when the place has no coordinates, and the name
            // source is kept only for places in China with at least one name. A Chinese place
            // without coordinates therefore gets only the name source, and a foreign place with
            // coordinates gets Open-Meteo, met.no and wttr.in.
            List<WeatherProvider> all = p.InChina
                ? new List<WeatherProvider> { Tencent, OpenMeteo, MetNo, Wttr }
                : new List<WeatherProvider> { OpenMeteo, MetNo, Wttr, Tencent };
            return all.Where(s => (!s.NeedsCoords || p.HasCoords) && (!s.NeedsNames || (p.InChina && p.District.Length + p.City.Length + p.Province.Length > 0)))
                .ToList();
        }

        // 设置变更后调用：旧解析过的位置不再可用，下一刷必须重新确定。
        internal void ForgetPlace()
        {
            // Clearing the place makes the next ResolvePlaceAsync run in full. The cached reading
            // is kept.
            place = null;
            placeAt = DateTime.MinValue;
        }

        internal void PlaceChanged()
        {
            // Also marks the network dirty so the next read bypasses the 20-minute freshness
            // shortcut.
            ForgetPlace();
            networkDirty = true;
        }

        /// <summary>网络切换（休眠唤醒、VPN 真正连上）后调用：可能换了出口 IP，地点可能变了，也可能是网络刚接通；
        /// 下一刷不受保鲜期限制。</summary>
        public void NetworkChanged()
        {
            networkDirty = true;
            // Manual places keep their timestamp because ResolvePlaceAsync reads the manual source
            // again on every call anyway.
            if (place != null && place.Kind != "manual") placeAt = DateTime.MinValue;
            client = MakeClient();                               // 顺带换一个干净的连接池
        }

        void Ensure()
        {
            // Runs once per instance. A place is restored only when it has a name or coordinates,
            // and a reading only when HasReading is set and Updated parses. A restored reading is
            // marked Stale so ReadAsync never serves it as fresh.
            if (loaded) return;
            loaded = true;
            WeatherCacheData data = store.Load();
            if (data == null) return;
            GeoPlace p = new GeoPlace { Kind = data.Kind, Province = data.Province, City = data.City, District = data.District, CountryCode = data.Country, Source = data.PlaceSource };
            // Coords must be exactly "lat,lon" in invariant format; anything else leaves the place
            // without coordinates.
            string[] xy = (data.Coords ?? "").Split(',');
            double lat, lon;
            if (xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat) && double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
            { p.Lat = lat; p.Lon = lon; }
            if (p.Display.Length > 0 || p.HasCoords)
            {
                place = p;
                DateTime pAt;
                placeAt = DateTime.TryParse(data.PlaceAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out pAt) ? pAt : DateTime.MinValue;
            }
            DateTime saved;
            if (data.HasReading && DateTime.TryParse(data.Updated, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out saved))
            {
                    // The saved UTC time becomes both Updated (local time for display) and
                    // Received; Place may be null when the stored place was empty.
                    WeatherReading r = new WeatherReading { City = p.Display, Source = data.Source, Time = data.Time, Temperature = data.Temperature, Humidity = data.Humidity, Wind = data.Wind, Code = data.Code, Updated = saved.ToLocalTime(), Received = saved.ToUniversalTime(), Stale = true, Place = place, PlaceSource = data.PlaceSource };
                    foreach (WeatherCacheDay fd in data.Days)
                    {
                        DateTime date;
                        if (DateTime.TryParse(fd.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) r.Days.Add(new ForecastDay { Date = date.Date, Code = fd.Code, Max = fd.Max, Min = fd.Min });
                    }
                cached = r;
            }
        }

        // UI 用它在启动时立即填充一次（标记为陈旧）。
        public WeatherReading Cached { get { Ensure(); return cached; } }

        void Persist()
        {
            // Mirrors Ensure's format: coordinates are rounded to two decimals, so restored
            // coordinates are coarser than the live ones. Timestamps use the round-trip "o"
            // format.
            WeatherCacheData data = new WeatherCacheData();
            if (place != null)
            {
                data.Kind = place.Kind; data.Province = place.Province; data.City = place.City; data.District = place.District;
                data.Country = place.CountryCode; data.PlaceSource = place.Source;
                data.Coords = place.HasCoords ? F2(place.Lat) + "," + F2(place.Lon) : "";
                data.PlaceAt = placeAt.ToString("o", CultureInfo.InvariantCulture);
            }
            if (cached != null)
            {
                data.HasReading = true;
                data.Source = cached.Source; data.Time = cached.Time; data.Updated = cached.Updated.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                data.Temperature = cached.Temperature; data.Humidity = cached.Humidity; data.Wind = cached.Wind; data.Code = cached.Code;
                data.Days = cached.Days.Select(x => new WeatherCacheDay { Date = x.Date.ToString("yyyy-MM-dd"), Code = x.Code, Max = x.Max, Min = x.Min }).ToList();
            }
            store.Save(data);
        }

        async Task<GeoPlace> ResolvePlaceAsync(bool force, CancellationToken ct, List<string> log)
        {
            Ensure();
            // A manual choice always wins and is stamped now. The copy gets Kind "manual" and a
            // default Source, so the object returned by the settings is not modified.
            GeoPlace manual = ManualSource.Invoke();
            if (manual != null)
            {
                manual = manual.Clone(); manual.Kind = "manual"; if (manual.Source.Length == 0) manual.Source = "手动选择";
                place = manual; placeAt = DateTime.UtcNow;
                log.Add("使用手动选择的所在地：" + manual.Display);
                return manual;
            }
            // Without force, a resolved place is reused within its lifetime: 3 hours for system
            // places and 6 hours for others. A manual-kind place is always resolved again once the
            // manual source returns null.
            if (!force && place != null && place.Kind != "manual")
            {
                TimeSpan life = place.Kind == "system" ? SystemPlaceLife : IpPlaceLife;
                if (DateTime.UtcNow - placeAt < life) return place;
            }

            GeoPlace found = null;
            if (UseSystemLocation.Invoke())
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    GeoPlace sys = await systemLocator(ct).ConfigureAwait(false);
                    // A fix is accepted only with coordinates and an accuracy of 50 km or better,
                    // or with an unknown accuracy (NaN); otherwise IP location is used instead.
                    if (sys != null && sys.HasCoords && (double.IsNaN(sys.Accuracy) || sys.Accuracy <= 50000))
                    {
                        log.Add("Windows 定位成功 " + sw.ElapsedMilliseconds + "ms" +
                            (double.IsNaN(sys.Accuracy) ? "" : "，精度约 " + Math.Round(sys.Accuracy) + " 米"));
                        try
                        {
                            GeoPlace gp = await PlaceLookup.ReverseAsync(download, sys.Lat, sys.Lon, ct, log).ConfigureAwait(false);
                            gp.Kind = "system"; gp.Source = "Windows 定位"; gp.Accuracy = sys.Accuracy;
                            gp.Lat = sys.Lat; gp.Lon = sys.Lon;
                            found = gp;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception e)
                        {
                            log.Add("坐标无法解析为地名：" + Reason(e));
                            // Coordinates alone are kept. If the previous place lies within 0.2°
                            // on both axes (for example 31.20/121.40 against 31.30/121.50), its
                            // names are copied over.
                            found = sys;                                 // 只有坐标；附近有旧地名时沿用
                            if (place != null && place.HasCoords && Math.Abs(place.Lat - sys.Lat) < 0.2 && Math.Abs(place.Lon - sys.Lon) < 0.2)
                            { found.Province = place.Province; found.City = place.City; found.District = place.District; found.CountryCode = place.CountryCode; }
                        }
                    }
                    else log.Add("Windows 定位不可用（系统未开启定位、未允许桌面应用或没有定位数据），改用网络定位。");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { log.Add("Windows 定位出错：" + Reason(e)); }
            }

            if (found == null)
            {
                try
                {
                    // Runs only when Windows location gave nothing. The time-zone hint biases the
                    // vote toward Chinese results, and failure here falls back to the previous
                    // place.
                    IpLocator.Result located = await IpLocator.LocateAsync(download, ExpectChina(), ct, log).ConfigureAwait(false);
                    IpCandidate w = located.Winner;
                    found = new GeoPlace
                    {
                        Kind = "ip", Source = "网络 IP（近似）", CountryCode = w.Country == "CN" ? "CN" : (w.Country == "??" ? "" : w.Country),
                        Province = w.Province, City = w.City, Lat = w.Lat, Lon = w.Lon
                    };
                    // 仅采纳县级形态的区县名。
                    if (w.District.Length > 0 && PlaceNames.IsCountyLevel(w.District)) found.District = PlaceNames.DistrictOf(w.District);
                    if (located.ProxySuspected)
                        found.Note = "检测到代理/VPN：已忽略境外 IP 定位结果。";
                    if (!found.HasCoords)
                    {
                        // 拿到地名而没有坐标时用搜索补坐标，避免需要纬度的天气源（met.no/wttr.in）失效。
                        try
                        {
                            List<GeoPlace> hits = await PlaceLookup.SearchAsync(download, w.City.Length > 0 ? w.City : w.Province, ct, log).ConfigureAwait(false);
                            // A Chinese hit with coordinates and the same city is preferred, then
                            // any Chinese hit with coordinates. Search failures are ignored,
                            // leaving the place without coordinates.
                            GeoPlace best = hits.FirstOrDefault(h => h.CountryCode == "CN" && h.HasCoords && PlaceNames.SameCity(h.City, found.City))
                                ?? hits.FirstOrDefault(h => h.CountryCode == "CN" && h.HasCoords);
                            if (best != null) { found.Lat = best.Lat; found.Lon = best.Lon; }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    string reason = Reason(e);
                    log.Add("网络定位失败：" + reason);
                    // The previous place is reused even when it is older than its lifetime; only
                    // with no place at all does resolution fail.
                    if (place != null)
                    {
                        log.Add("沿用上次的位置：" + place.Display);
                        return place;                       // 沿用上次解析到的位置
                    }
                    throw new WeatherException("无法确定所在地（" + reason + "）。可在 设置 → 外观与材质 手动选择所在地。", log);
                }
            }

            // Only a newly found place is stamped; the manual and reuse paths returned earlier.
            place = found;
            placeAt = DateTime.UtcNow;
            return found;
        }

        /// <summary>dl: GET url → 响应文本。</summary>
        internal static async Task<WeatherReading> Fetch(
            WeatherProvider p, GeoPlace pl, Func<string, CancellationToken, Task<string>> dl, CancellationToken ct)
        {
            // Download errors propagate without a retry. A parse error of the listed kinds
            // triggers one retry with Url2 when it is not null, and a failure on that second parse
            // propagates. The provider name overwrites whatever Source the parser set.
            string text = await dl(p.Url(pl), ct).ConfigureAwait(false);
            try
            {
                WeatherReading r = p.Parse(pl, text);
                r.Source = p.Name;
                return r;
            }
            catch (Exception e) when ((e is FormatException || e is KeyNotFoundException ||
                e is InvalidCastException || e is ArgumentException) && p.Url2 != null && p.Url2(pl) != null)
            {
                // 区级返回异常时改用市级查询。
                text = await dl(p.Url2(pl), ct).ConfigureAwait(false);
                WeatherReading r = p.Parse(pl, text);
                r.Source = p.Name + "（市级）";
                return r;
            }
        }

        /// <summary>
        /// Run never throws. Success and failure both come back as an Attempt whose LogLine holds the
        /// log line. This lets the hedging loop treat every finished task the same way.
        /// </summary>
        async Task<Attempt> Run(WeatherProvider p, GeoPlace pl, CancellationToken ct)
        {
            // Gives each attempt a deadline 500 ms longer than one download. Any exception,
            // including cancellation, becomes a failed Attempt, reported as "已取消" when the outer
            // token fired.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // 期限比单次下载的超时长一点。
                    timeout.CancelAfter(RequestTimeoutMs + 500);
                    WeatherReading r = await Fetch(p, pl, download, timeout.Token).ConfigureAwait(false);
                    return new Attempt { Name = p.Name, Reading = r, LogLine = p.Name + " 成功 " + sw.ElapsedMilliseconds + "ms" };
                }
            }
            catch (Exception e)
            {
                return new Attempt { Name = p.Name, LogLine = p.Name + " 失败（" + (ct.IsCancellationRequested ? "已取消" : Reason(e)) + "，" + sw.ElapsedMilliseconds + "ms）" };
            }
        }

        async Task<WeatherReading> FetchWeatherAsync(GeoPlace pl, CancellationToken ct, List<string> log)
        {
            // For example, with three sources and HedgeMs 3500, A starts at once. If A is still
            // running at 3.5 s, B starts, and C follows another 3.5 s later. If A fails at 1 s,
            // the next loop pass starts B immediately. The first success cancels the rest, and the
            // exception reports how many failed.
            List<WeatherProvider> list = ProvidersFor(pl);
            if (list.Count == 0) throw new WeatherException("没有可用的天气来源：缺少位置坐标和地名。", log);

            // 对冲：在飞的源在 HedgeMs 内没回来就再放下一个；最先成功返回者获胜，其余请求随即取消。
            List<Task<Attempt>> pending = new List<Task<Attempt>>();
            int next = 0, failed = 0;
            using (CancellationTokenSource all = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();           // 被取消时立刻停手
                    // Exactly one new source starts per pass, either after the hedge timer fires
                    // or after some attempt finished.
                    if (next < list.Count) pending.Add(Run(list[next++], pl, all.Token));
                    if (pending.Count == 0) break;
                    // 当前有 在飞的 ：谁先完成谁获胜；若队列里还有下一个源，到点没人赢就自动放它进来。
                    List<Task> racers = new List<Task>(pending);
                    CancellationTokenSource timerCts = null;
                    if (next < list.Count)
                    {
                        timerCts = CancellationTokenSource.CreateLinkedTokenSource(all.Token);
                        racers.Add(Task.Delay(HedgeMs, timerCts.Token));
                        // 主力在 HedgeMs 内没回来就放第二个
                    }
                    await Task.WhenAny(racers).ConfigureAwait(false);
                    // The timer is cancelled and disposed every pass, so a leftover delay cannot
                    // start a source late.
                    if (timerCts != null) { timerCts.Cancel(); timerCts.Dispose(); }
                    // Several attempts can finish together; they are handled in start order, so
                    // the earliest-started success among them wins.
                    foreach (Task<Attempt> f in pending.Where(x => x.IsCompleted).ToList())
                    {
                        pending.Remove(f);
                        Attempt a = await f.ConfigureAwait(false);
                        log.Add(a.LogLine);
                        if (a.Reading != null) { all.Cancel(); return a.Reading; }
                        failed++;
                    }
                }
            }
            // Reports cancellation by the caller as cancellation rather than as every source
            // failing.
            ct.ThrowIfCancellationRequested();
            throw new WeatherException("所有天气来源（" + failed + " 个）都失败了。", log);
        }

        public async Task<WeatherReading> ReadAsync(bool force, CancellationToken cancellation = default)
        {
            // The wait itself honours cancellation; a caller cancelled while queued never touches
            // the shared state.
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            List<string> log = new List<string>();
            // Other exceptions are wrapped into WeatherException with the log. The finally block
            // replaces the report and releases the gate on every exit, so a served cached reading
            // leaves an empty report.
            try
            {
                Ensure();
                // The cache is served only when not forced, the network is not dirty, the reading
                // is not from disk, and it is younger than Fresh; a reading received 19 minutes
                // ago is returned, and one from 21 minutes ago is fetched again.
                if (!force && !networkDirty && cached != null && !cached.Stale && DateTime.UtcNow - cached.Received < Fresh) return cached;
                GeoPlace pl = await ResolvePlaceAsync(force, cancellation, log).ConfigureAwait(false);
                WeatherReading r = await FetchWeatherAsync(pl, cancellation, log).ConfigureAwait(false);
                // A place without a display name gets the generic label "所在位置".
                r.Place = pl; r.City = pl.Display.Length > 0 ? pl.Display : "所在位置";
                r.PlaceSource = pl.Source; r.Updated = DateTime.Now; r.Received = DateTime.UtcNow; r.Stale = false;
                cached = r;
                networkDirty = false;
                // Persisting happens only after a successful fetch, so a failed read never
                // overwrites the stored snapshot.
                Persist();
                return r;
            }
            catch (WeatherException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { throw new WeatherException(Reason(e), log); }
            finally { report = string.Join("\n", log); gate.Release(); }
        }

        /// <summary>最近一次读取的诊断日志。</summary>
        public string LastReport { get { return report; } }

        // ---- 扩展接缝 ----

        /// <summary>手动选择的所在地；为 null 时依次用系统定位、IP 定位。</summary>
        internal Func<GeoPlace> ManualSource = () => Program.S != null ? Program.S.ManualPlace() : null;

        /// <summary>系统 Windows 定位。</summary>
        internal Func<bool> UseSystemLocation = () => Program.S == null || Program.S.WeatherSystemLocation;

        /// <summary>IP 定位是否预期在中国（本机时区为中国标准时间）。</summary>
        internal Func<bool> ExpectChina = () => TimeZoneInfo.Local.Id == "China Standard Time";

        /// <summary>供 UI 读取当前解析到的位置（看板"定位"那一行）.</summary>
        internal GeoPlace CurrentPlace { get { return place; } }

        internal static readonly TimeSpan Fresh = TimeSpan.FromMinutes(20);           // 单次请求天气缓存
        /// <summary>
        /// Lifetimes ResolvePlaceAsync applies to non-manual places: system fixes expire after 3
        /// hours, and IP and other places after 6.
        /// </summary>
        internal static readonly TimeSpan SystemPlaceLife = TimeSpan.FromHours(3);
        internal static readonly TimeSpan IpPlaceLife = TimeSpan.FromHours(6);

        /// <summary>
        /// The result of one provider attempt: Reading is null exactly when the attempt failed, and
        /// LogLine is always set.
        /// </summary>
        sealed class Attempt
        {
            internal string Name;
            internal WeatherReading Reading;
            internal string LogLine;
        }
    }
}
