using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    // Weather card, weather diagnostics, sun/air card and the settings place search.
    // Every answer is fed through the download delegate the code takes; nothing goes online.
    [Collection("Statics")]
    public class WeatherTests
    {
        static string J(string s) { return s.Replace('\'', '"'); }
        static Func<string, CancellationToken, Task<string>> Net(List<string> urls, Func<string, string> answer)
        {
            return async (url, ct) => { lock (urls) urls.Add(url); await Task.Yield(); return answer(url); };
        }

        [Fact]
        public async Task InAppWeatherSuiteRunsItsFedScenariosWithoutAFailure()
        {
            // Fallback order, hedging, cache and stale restore, system location vs IP vote, proxy
            // note, manual place and search, all through WeatherService.ReadAsync with fed answers.
            var failed = new List<string>();
            int checks = 0;
            await V211Tests.Run((ok, what) => { lock (failed) { checks++; if (!ok) failed.Add(what); } });
            Assert.Empty(failed);
            Assert.True(checks >= 27, checks + " checks");
        }

        [Fact]
        public async Task PlaceSearchMergesBothServicesOnceAndReverseLookupFallsBackToOpenStreetMap()
        {
            var names = new[] { "赛罕区", "新城区", "回民区", "玉泉区", "土默特左旗", "托克托县", "武川县" };
            string nominatim = "[" + string.Join(",", names.Select((n, i) =>
                "{'lat':'40." + i + "','lon':'111.6','display_name':'" + n + ", 呼和浩特市, 内蒙古自治区, 中国','address':{'country_code':'cn'}}")) + "]";
            // Open-Meteo lists foreign places first and the same 赛罕区 under a city without 市.
            string openMeteo = "{'results':[{'name':'A','latitude':41,'longitude':110,'country_code':'MN'},{'name':'B','latitude':42,'longitude':111,'country_code':'MN'},"
                + "{'name':'赛罕区','latitude':40.8,'longitude':111.7,'country_code':'CN','admin1':'内蒙古自治区','admin2':'呼和浩特'}]}";
            var urls = new List<string>();
            var found = await PlaceLookup.SearchAsync(Net(urls, u => J(u.Contains("nominatim") ? nominatim : openMeteo)), "赛罕区");
            // 7 Chinese + 1 duplicate + 2 foreign: the duplicate goes, China first, capped at 8.
            Assert.Equal(8, found.Count);
            Assert.Single(found, p => p.District == "赛罕区");
            Assert.Equal(new[] { "CN", "MN" }, found.Skip(6).Select(p => p.CountryCode));
            Assert.Contains(urls, u => u.Contains("open-meteo") && u.EndsWith("name=" + Uri.EscapeDataString("赛罕")));

            // A pick is reverse-geocoded to county level: BigDataCloud times out, OSM answers.
            var log = new List<string>();
            var rev = await PlaceLookup.ReverseAsync(async (url, ct) =>
            {
                await Task.Yield();
                if (url.Contains("bigdatacloud")) throw new TimeoutException();
                return J("{'display_name':'昭乌达路街道, 赛罕区, 呼和浩特市, 内蒙古自治区, 中国','address':{'country_code':'cn'}}");
            }, 40.79, 111.69, CancellationToken.None, log);
            Assert.Equal("呼和浩特市 赛罕区", rev.City + " " + rev.District);
            Assert.Equal("BigDataCloud 失败：超时", log[0]);

            // Both down: the first service's reason is the one reported.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => PlaceLookup.ReverseAsync(async (url, ct) =>
            {
                await Task.Yield();
                if (url.Contains("bigdatacloud")) return "{}";
                throw new IOException("down");
            }, 1, 2));
            Assert.Contains("返回数据异常", e.Message);
        }

        [Fact]
        public void AirQualityBandsAreInclusiveAtTheirUpperEdge()
        {
            var table = new Dictionary<int, string>
            {
                { -1, "—" }, { 0, "优" }, { 50, "优" }, { 51, "良" }, { 100, "良" }, { 101, "轻度污染" }, { 150, "轻度污染" },
                { 151, "中度污染" }, { 200, "中度污染" }, { 201, "重度污染" }, { 300, "重度污染" }, { 301, "严重污染" }
            };
            Assert.Empty(table.Where(kv => AirLogic.Level(kv.Key) != kv.Value).Select(kv => kv.Key));
        }

        [Fact]
        public async Task AirReadingFallsBackFromCountyToCityToOpenMeteo()
        {
            var place = new GeoPlace { CountryCode = "CN", Province = "内蒙古自治区", City = "呼和浩特市", District = "赛罕区", Lat = 40.79, Lon = 111.69 };
            var urls = new List<string>();
            var log = new List<string>();
            // The county has no station (aqi -1); the city answers with the pm25 spelling.
            var r = await AirLogic.FetchAsync(place, Net(urls, u => J(u.EndsWith("county=")
                ? "{'status':200,'data':{'air':{'aqi':'42','pm25':'12','pm10':30,'update_time':'202610251600'}}}"
                : "{'status':200,'data':{'air':{'aqi':-1}}}")), CancellationToken.None, log);
            Assert.Equal(new object[] { 42, "优", 12.0, "16:00", "腾讯天气（市级）" }, new object[] { r.Aqi, r.Level, r.Pm25, r.Time, r.Source });
            Assert.Equal(2, urls.Count);
            Assert.Contains("county=" + Uri.EscapeDataString("赛罕区"), urls[0]);
            Assert.StartsWith("腾讯天气 失败", log[0]);

            // Tencent refuses, so Open-Meteo by coordinates; then everything fails → null, no throw.
            urls.Clear();
            r = await AirLogic.FetchAsync(place, Net(urls, u => J(u.Contains("open-meteo")
                ? "{'current':{'us_aqi':57.4,'pm2_5':13.5,'time':'2026-10-25T16:00'}}" : "{'status':500}")), CancellationToken.None, null);
            Assert.Equal(new object[] { 57, "Open-Meteo", "AQI（美标）", 13.5 }, new object[] { r.Aqi, r.Source, r.Scale, r.Pm25 });
            Assert.Equal(3, urls.Count);
            Assert.Null(await AirLogic.FetchAsync(place, Net(urls, u => J("{'status':200,'current':{}}")), CancellationToken.None, null));

            // Outside China only Open-Meteo is asked.
            urls.Clear();
            await AirLogic.FetchAsync(new GeoPlace { CountryCode = "US", City = "Washington", Lat = 38.9, Lon = -77 }, Net(urls, u => "{}"), CancellationToken.None, null);
            Assert.Single(urls, u => u.Contains("latitude=38.90&longitude=-77.00"));
        }
    }
}
