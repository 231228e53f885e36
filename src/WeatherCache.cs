/*
 * Holds the persistence side of weather caching. WeatherException carries a readable message plus
 * the step log that led to the failure. WeatherCacheData and WeatherCacheDay are a flat snapshot
 * of one resolved place, one reading and its daily forecast, using only strings, numbers and lists
 * so the JSON serializer can round-trip them. Two IWeatherStore implementations keep that snapshot
 * either in memory or as a JSON file under Program.Data, and WeatherService converts its state to
 * and from this shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace ClearDesk {
    /// <summary>天气读取失败，附带结构化的失败原因，用于诊断和日志。</summary>
    internal sealed class WeatherException : Exception {
        internal readonly List<string> Reasons;
        internal WeatherException(string message, List<string> reasons)
            : base(message) { Reasons = reasons != null ? reasons : new List<string>(); }
    }
// 天气缓存的持久化数据。
    public sealed class WeatherCacheDay { public string Date = ""; public int Code; public double Max, Min; }
    public sealed class WeatherCacheData {
        public double Temperature; public double Humidity; public double Wind; public int Code;
        public string Source = ""; public string Time = ""; public string Updated = ""; public bool HasReading;
        public string Kind = ""; public string Province = ""; public string City = ""; public string District = ""; public string Country = ""; public string PlaceSource = ""; public string Coords = "";
        public List<WeatherCacheDay> Days = new List<WeatherCacheDay>(); public string PlaceAt = "";
    }
        internal sealed class MemoryWeatherStore : IWeatherStore {
        internal WeatherCacheData Data;
        /// <summary>
        /// Returns whatever was last saved, or null before the first Save; the object is held by
        /// reference.
        /// </summary>
        public WeatherCacheData Load() { return Data; }
        public void Save(WeatherCacheData data) { Data = data; }
    }

    internal sealed class FileWeatherStore : IWeatherStore {
        static string FilePath { get { return Path.Combine(Program.Data, "weather-cache.json"); } }
        public WeatherCacheData Load() {
            // A missing file, a read error or unparsable JSON all yield null, which callers treat
            // as having no cache.
            try { return File.Exists(FilePath) ? new JavaScriptSerializer().Deserialize<WeatherCacheData>(File.ReadAllText(FilePath)) : null; }
            catch { return null; }
        }
        /// <summary>
        /// The text is first written to a .tmp file and the target is replaced only once the whole
        /// text is on disk. Any error in creating the directory, writing or moving is swallowed, so
        /// a failed save leaves the previous state.
        /// </summary>
        public void Save(WeatherCacheData data) {
            try {
                Directory.CreateDirectory(Program.Data);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(data));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(tmp, FilePath);
            } catch { }
        }
    }
    }
