/*
 * Runs a command-line weather diagnostic and writes a plain-text report. Run reads the output path
 * and round count from the arguments, executes RunAsync on the thread pool, and writes the
 * collected text as UTF-8 without a byte-order mark. RunAsync goes through the pipeline in order:
 * the proxy, Windows location, each IP locator for N rounds, the vote, reverse geocoding, and each
 * weather provider for the chosen place. It ends with a full WeatherService read and that read's
 * own step log. Every line is appended through L to one shared StringBuilder. The same file
 * declares the forecast, reading and provider types the weather code passes around.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClearDesk {

// 单条预报（某天）。
internal sealed class ForecastDay {
    /// <summary>
    /// Parsers store only the date part here, so two days compare equal regardless of time of day.
    /// </summary>
    internal DateTime Date;
    internal int Code;
    internal double Max;
    internal double Min;
}

// 各服务返回的「观测 + 预报」统一结果。
internal sealed class WeatherReading {
    internal string Source = "";
    internal string PlaceSource = "";                  // 位置来源
    internal string Time = "";                         // 观测时间
    internal string City;
    internal double Temperature, Humidity, Wind;       // °C、%、km/h
    internal int Code;                                 // WMO 天气代码
    internal List<ForecastDay> Days = new List<ForecastDay>();   // 0=今天 1=明天 2=后天
    internal DateTime Received;                        // 这份预报拿到的时间（展示用）
    internal DateTime Updated;                         // 数据的真实更新时间（判断是否陈旧）
    internal bool Stale;                               // 用了过期缓存
    internal GeoPlace Place;                           // 这份数据对应的地点
}

// 一个天气服务：名字、预报接口地址、怎么从返回的 JSON 里读出观测和逐日预报。
internal sealed class WeatherProvider {
    internal string Name;
    internal bool NeedsCoords, NeedsNames;             // 按坐标请求 / 按行政区名请求
    /// <summary>
    /// Url2 may return null for a place, which tells Fetch that no second query exists.
    /// </summary>
    internal Func<GeoPlace, string> Url, Url2;         // Url2 是没有逐日预报时另请求的地址
    /// <summary>
    /// Receives the place and the raw response text; parsers signal bad or missing data by
    /// throwing, mainly FormatException.
    /// </summary>
    internal Func<GeoPlace, string, WeatherReading> Parse;
}

// 天气诊断：逐项测试系统定位、IP 定位、逆地理、各天气来源和完整读取，结果写入文本文件。
internal static class WeatherDiag {
    internal static void Run(string[] args) {
        // args[1] is the output path unless it starts with "--"; args[0] is not read here. For
        // example, "x out.txt 3" writes to out.txt with 3 rounds, while a second argument of
        // "--foo" writes next to the executable.
        string path = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weather-diag.txt");
        int rounds = 1;
        // A failed parse leaves rounds at 0, and the clamp then lifts it to 1. The count is kept
        // between 1 and 10: "abc" gives 1 and 50 gives 10.
        if (args.Length > 2) int.TryParse(args[2], out rounds);
        rounds = Math.Max(1, Math.Min(rounds, 10));
        StringBuilder o = new StringBuilder();
        // The async work runs on the thread pool, so its continuations do not need the calling
        // thread, which is blocked in Wait. Wrapped exceptions are unwrapped with GetBaseException
        // before being logged, and the partial report is still written.
        try { Task.Run(() => RunAsync(o, rounds)).Wait(); }
        catch (Exception ex) { o.AppendLine("诊断出错：" + ex.GetBaseException().Message); }
        File.WriteAllText(path, o.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Appends under a lock on the builder itself, so lines from different continuations cannot
    /// interleave.
    /// </summary>
    static void L(StringBuilder o, string s) {
        lock (o) o.AppendLine(s);
    }

    /// <summary>
    /// Never throws: it logs success or failure with elapsed milliseconds and returns the response
    /// text, or null on failure so the caller can skip parsing.
    /// </summary>
    static async Task<string> Timed(StringBuilder o, string name, Func<Task<string>> f) {
        Stopwatch sw = Stopwatch.StartNew();
        try {
            string text = await f().ConfigureAwait(false);
            L(o, "  " + name + "：成功 " + sw.ElapsedMilliseconds + "ms");
            return text;
        } catch (Exception ex) {
            L(o, "  " + name + "：失败 " + sw.ElapsedMilliseconds + "ms — " + WeatherService.Reason(ex));
            return null;
        }
    }

    static async Task RunAsync(StringBuilder o, int rounds) {
        L(o, "ClearDesk 2.2.9 天气诊断  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "（本机时区 " + TimeZoneInfo.Local.Id + "）");
        try {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            L(o, "系统代理（访问 api.open-meteo.com）：" + (proxy == null ? "无" : proxy.GetProxy(new Uri("https://api.open-meteo.com/")).ToString()));
        } catch (Exception ex) {
            L(o, "系统代理：读取失败 " + ex.Message);
        }
        L(o, "");
        Stopwatch sw = Stopwatch.StartNew();
        // Windows location gets 8 seconds. A null result is reported as unavailable, and
        // coordinates are printed with two decimals only.
        GeoPlace sys = await SystemLocation.GetAsync(8000, CancellationToken.None);
        L(o, sys == null
            ? "  不可用/未允许/无数据（" + sw.ElapsedMilliseconds + "ms）"
            : "  成功 " + sw.ElapsedMilliseconds + "ms，精度约 " + Math.Round(sys.Accuracy) + " 米，坐标 " + sys.Lat.ToString("0.00") + "," + sys.Lon.ToString("0.00") + "（已取整）");

        L(o, "\n[2] IP 定位服务（逐个，" + rounds + " 轮）");
        List<IpCandidate> cands = new List<IpCandidate>();
        for (int r = 0; r < rounds; r++) {
            foreach (IpLocator.Service svc in IpLocator.Services) {
                string text = await Timed(o, svc.Name, () => WeatherService.Download(svc.Url, CancellationToken.None));
                if (text == null) continue;
                try {
                    IpCandidate c = svc.Parse(text);
                    L(o, "      → " + c.Country + " " + c.Province + " " + c.City + " " + c.District + (c.HasCoords ? "（含坐标）" : ""));
                    // Only the first round's candidates feed the vote. Extra rounds therefore
                    // measure latency and repeatability without multiplying votes.
                    if (r == 0) cands.Add(c);
                } catch (Exception ex) {
                    L(o, "      解析失败：" + WeatherService.Reason(ex));
                }
            }
        }
        // The China time-zone check is handed to Vote, which may drop foreign candidates as likely
        // proxy exits and reports that through droppedForeign.
        bool chinaTz = TimeZoneInfo.Local.Id == "China Standard Time";
        int votes;
        bool droppedForeign;
        IpCandidate win = IpLocator.Vote(cands, chinaTz, out votes, out droppedForeign);
        L(o, win == null
            ? "  投票：无结果"
            : "  投票结果：" + win.Country + " " + win.Province + " " + win.City + "（" + votes + " 个服务一致" + (droppedForeign ? "；忽略了境外结果（疑似代理出口）" : "") + "）");

        L(o, "");
        GeoPlace place = null;
        // Coordinates come from Windows location first, then from the IP winner when it has
        // coordinates, and otherwise NaN. Longitude is used only after latitude passed the NaN
        // check.
        double lat = sys != null ? sys.Lat : win != null && win.HasCoords ? win.Lat : double.NaN;
        double lon = sys != null ? sys.Lon : win != null ? win.Lon : double.NaN;
        if (!double.IsNaN(lat)) {
            List<string> rl = new List<string>();
            try {
                // rl collects ReverseAsync's own step lines; they are printed on both success and
                // failure so the report shows how far the lookup got.
                place = await PlaceLookup.ReverseAsync(WeatherService.Download, lat, lon, CancellationToken.None, rl);
                L(o, "  " + string.Join("\n  ", rl));
                L(o, "  结果：" + place.FullName + " → 显示 “" + place.Display + "”");
                // The resolved place gets the exact queried coordinates rather than whatever the
                // reverse lookup returned.
                place.Lat = lat;
                place.Lon = lon;
            } catch (Exception ex) {
                L(o, "  " + string.Join("\n  ", rl));
                L(o, "  失败：" + WeatherService.Reason(ex));
            }
        } else {
            L(o, "");
        }
        // Without a reverse-geocoded place, a name-only place is built from the IP winner. Only
        // "CN" survives as a country code, and every other country is left empty.
        if (place == null && win != null) {
            place = new GeoPlace {
                Kind = "ip", Province = win.Province, City = win.City, District = win.District,
                CountryCode = win.Country == "CN" ? "CN" : "", Lat = win.Lat, Lon = win.Lon };
        }
        // With no place at all, the provider and full-read sections are skipped and the report
        // ends here.
        if (place == null) {
            L(o, "");
            return;
        }

        L(o, "\n[4] 天气来源（逐个，" + rounds + " 轮；位置 " + place.Display + "）");
        // Each provider is called directly through Fetch, with no hedging or per-attempt deadline
        // beyond Download's own, so every source gets its own timing line per round.
        foreach (WeatherProvider prov in WeatherService.ProvidersFor(place)) {
            for (int r = 0; r < rounds; r++) {
                Stopwatch sw1 = Stopwatch.StartNew();
                try {
                    WeatherReading u = await WeatherService.Fetch(prov, place, WeatherService.Download, CancellationToken.None).ConfigureAwait(false);
                    L(o, "  " + u.Source + "：成功 " + sw1.ElapsedMilliseconds + "ms");
                    L(o, "      → " + u.Temperature.ToString("0.#") + "°C 湿度" + u.Humidity.ToString("0") + "% 风" + u.Wind.ToString("0.#") + "km/h "
                        + WeatherWindow.Description(u.Code) + "，预报 " + u.Days.Count + " 天，观测时间 " + u.Time);
                } catch (Exception ex) {
                    L(o, "  " + prov.Name + "：失败 " + sw1.ElapsedMilliseconds + "ms — " + WeatherService.Reason(ex));
                }
            }
        }

        L(o, "");
        // A fresh service with default transport, locator and an in-memory store, so the forced
        // read below cannot be served from the shared file cache.
        WeatherService svcAll = new WeatherService(null, null, null);
        sw.Restart();
        try {
            WeatherReading x = await svcAll.ReadAsync(true, CancellationToken.None);
            L(o, "  成功 " + sw.ElapsedMilliseconds + "ms：" + x.City + " " + x.Temperature.ToString("0.#") + "°C " + WeatherWindow.Description(x.Code) + "；天气来源 " + x.Source + "；定位 " + x.PlaceSource);
        } catch (Exception ex) {
            L(o, "  失败 " + sw.ElapsedMilliseconds + "ms：" + ex.Message);
        }
        // Every line of the read's step log is indented under the "步骤" heading.
        L(o, "  步骤：\n    " + svcAll.LastReport.Replace("\n", "\n    "));
    }
}

}
