/*
 * Fetches a current air-quality reading for a place by trying a list of web sources in order,
 * turning the first usable JSON reply into an AirReading. Sources builds a list of request URLs
 * and a matching list of parser delegates from a GeoPlace. FetchAsync walks the two lists by
 * index, downloads through the caller's delegate and stops at the first parse that succeeds. Both
 * parsers read the loosely typed tree from JavaScriptSerializer through At and Num. Level and
 * LevelColor map an AQI to a label and a color, with a negative AQI meaning no data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Windows.Media;

namespace ClearDesk
{
    public class SunAirCache
    {
        public double Lat, Lon;
        public string PlaceName = "";
        public string Source = "";
        public string Level = "";
        public string Scale = "";
        public string Updated = "";
        public string ObservedAt = "";
        /// <summary>
        /// -1 in Aqi, Pm25 and Pm10 and empty strings mark values that are not known.
        /// </summary>
        public int Aqi = -1;
        public double Pm25 = -1, Pm10 = -1;
    }

    /// <summary>
    /// Pm25 and Pm10 stay -1 when a source omits them, and Level is recomputed from Aqi on every
    /// read, so it follows any later change to Aqi.
    /// </summary>
    internal sealed class AirReading
    {
        public int Aqi;
        public string Level { get { return AirLogic.Level(Aqi); } }
        public double Pm25 = -1, Pm10 = -1;
        public string Source = "";
        public string Scale = "";
        public DateTime Updated;
        public string Time = "";
        public bool Stale;
    }

    internal static class AirLogic
    {
        /// <summary>
        /// Each band includes its upper bound: 50 is still the first band, 51 starts the second,
        /// and anything above 300 lands in the last one. A negative AQI gives a dash placeholder.
        /// </summary>
        internal static string Level(int aqi)
        {
            if (aqi < 0) return "—";
            if (aqi <= 50) return "优";
            if (aqi <= 100) return "良";
            if (aqi <= 150) return "轻度污染";
            if (aqi <= 200) return "中度污染";
            if (aqi <= 300) return "重度污染";
            return "严重污染";
        }

        /// <summary>
        /// Uses the same thresholds as Level, so a label and its color always come from the same
        /// band. A negative AQI gives a neutral grey.
        /// </summary>
        internal static Color LevelColor(int aqi)
        {
            if (aqi < 0) return Color.FromRgb(180, 190, 205);
            if (aqi <= 50) return Color.FromRgb(91, 224, 138);
            if (aqi <= 100) return Color.FromRgb(255, 219, 92);
            if (aqi <= 150) return Color.FromRgb(255, 163, 77);
            if (aqi <= 200) return Color.FromRgb(255, 107, 94);
            if (aqi <= 300) return Color.FromRgb(201, 107, 224);
            return Color.FromRgb(176, 58, 91);
        }

        /// <summary>
        /// Walks nested dictionaries one key per path element. It returns null as soon as a level
        /// is not a dictionary or lacks the key, so a missing branch never throws. With an empty
        /// path it returns node unchanged.
        /// </summary>
        private static object At(object node, params string[] path)
        {
            foreach (string k in path)
            {
                var d = node as Dictionary<string, object>;
                if (d == null || !d.ContainsKey(k)) return null;
                node = d[k];
            }
            return node;
        }

        /// <summary>
        /// Formats any JSON scalar with the invariant culture and parses it back. Numbers, numeric
        /// strings such as "42" and decimals all become a double, while null or unparsable input
        /// yields null.
        /// </summary>
        private static double? Num(object o)
        {
            if (o == null) return null;
            double d;
            return double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (double?)null;
        }

        /// <summary>
        /// status must convert to exactly "200". If it does not, or aqi is missing or negative, the
        /// FormatException tells FetchAsync to move on to the next source.
        /// </summary>
        internal static AirReading ParseTencent(string json)
        {
            object root = new JavaScriptSerializer().DeserializeObject(json);
            if (Convert.ToString(At(root, "status"), CultureInfo.InvariantCulture) != "200") throw new FormatException("腾讯空气质量未返回数据。");
            double? aqi = Num(At(root, "data", "air", "aqi"));
            if (aqi == null || aqi < 0) throw new FormatException("腾讯空气质量没有这个地点的数据。");
            string t = Convert.ToString(At(root, "data", "air", "update_time"), CultureInfo.InvariantCulture);
            DateTime parsed;
            // AQI goes through Math.Round, which rounds half to even, so 56.5 becomes 56. PM2.5 is
            // tried under two key spellings. update_time must be a 12-digit yyyyMMddHHmm stamp to
            // show as HH:mm; any other form leaves Time empty.
            return new AirReading
            {
                Aqi = (int)Math.Round(aqi.Value),
                Pm25 = Num(At(root, "data", "air", "pm2.5")) ?? Num(At(root, "data", "air", "pm25")) ?? -1,
                Pm10 = Num(At(root, "data", "air", "pm10")) ?? -1,
                Source = "腾讯天气",
                Scale = "AQI（国标）",
                Time = DateTime.TryParseExact(t ?? "", "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed.ToString("HH:mm") : "",
                Updated = DateTime.Now
            };
        }

        /// <summary>
        /// Only a missing current.us_aqi value fails here; there is no status field to check. The
        /// time string goes through the general parser instead of a fixed format.
        /// </summary>
        internal static AirReading ParseOpenMeteo(string json)
        {
            object root = new JavaScriptSerializer().DeserializeObject(json);
            double? aqi = Num(At(root, "current", "us_aqi"));
            if (aqi == null) throw new FormatException("Open-Meteo 空气质量没有数据。");
            string t = Convert.ToString(At(root, "current", "time"), CultureInfo.InvariantCulture);
            DateTime parsed;
            return new AirReading
            {
                Aqi = (int)Math.Round(aqi.Value),
                Pm25 = Num(At(root, "current", "pm2_5")) ?? -1,
                Pm10 = Num(At(root, "current", "pm10")) ?? -1,
                Source = "Open-Meteo",
                Scale = "AQI（美标）",
                Time = DateTime.TryParse(t ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed.ToString("HH:mm") : "",
                Updated = DateTime.Now
            };
        }

        /// <summary>
        /// Percent-encodes a query value; null becomes an empty value.
        /// </summary>
        private static string Esc(string s) { return Uri.EscapeDataString(s ?? ""); }

        /// <summary>
        /// The urls list and the returned parser list are filled in step, so index i of one always
        /// pairs with index i of the other. For a place in China with any name part, a
        /// district-level query comes first when District is set, followed by a city-level query
        /// with an empty county. A missing province or city is filled in from the other one.
        /// </summary>
        internal static List<KeyValuePair<string, Func<string, AirReading>>> Sources(GeoPlace p, out List<string> urls)
        {
            var sources = new List<KeyValuePair<string, Func<string, AirReading>>>();
            urls = new List<string>();
            if (p.InChina && p.City.Length + p.Province.Length + p.District.Length > 0)
            {
                string prov = string.IsNullOrEmpty(p.Province) ? p.City : p.Province;
                string city = string.IsNullOrEmpty(p.City) ? p.Province : p.City;
                string baseUrl = "https://wis.qq.com/weather/common?source=pc&weather_type=air&province=" + Esc(prov) + "&city=" + Esc(city) + "&county=";
                if (p.District.Length > 0) { urls.Add(baseUrl + Esc(p.District)); sources.Add(new KeyValuePair<string, Func<string, AirReading>>("腾讯天气", ParseTencent)); }
                urls.Add(baseUrl);
                sources.Add(new KeyValuePair<string, Func<string, AirReading>>(p.District.Length > 0 ? "腾讯天气（市级）" : "腾讯天气", ParseTencent));
            }
            // The coordinate source always comes last, with latitude and longitude rounded to two
            // decimals, so 31.2304 is sent as 31.23.
            if (p.HasCoords)
            {
                urls.Add("https://air-quality-api.open-meteo.com/v1/air-quality?latitude=" + p.Lat.ToString("0.00", CultureInfo.InvariantCulture) + "&longitude=" + p.Lon.ToString("0.00", CultureInfo.InvariantCulture) + "&current=us_aqi,pm2_5,pm10&timezone=auto");
                sources.Add(new KeyValuePair<string, Func<string, AirReading>>("Open-Meteo", ParseOpenMeteo));
            }
            return sources;
        }

        /// <summary>
        /// Returns the first reading that both downloads and parses, with its Source replaced by
        /// the label from Sources so the city-level fallback is visible. Each failure is logged
        /// with WeatherService.Reason and the loop moves on. Returns null when every source fails
        /// or the place yields none.
        /// </summary>
        internal static async System.Threading.Tasks.Task<AirReading> FetchAsync(GeoPlace place, Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> download, System.Threading.CancellationToken ct, List<string> log)
        {
            List<string> urls;
            var sources = Sources(place, out urls);
            for (int i = 0; i < sources.Count; i++)
            {
                try
                {
                    string raw = await download(urls[i], ct).ConfigureAwait(false);
                    AirReading r = sources[i].Value(raw);
                    r.Source = sources[i].Key;
                    if (log != null) log.Add(sources[i].Key + " 成功");
                    return r;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) { if (log != null) log.Add(sources[i].Key + " 失败（" + WeatherService.Reason(ex) + "）"); }
            }
            return null;
        }
    }
}
