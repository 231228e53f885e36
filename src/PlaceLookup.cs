/*
 * Turns coordinates into place names by asking one reverse-geocoding service and falling back to a
 * second, and finds places by name by querying two services at once, then merging, de-duplicating
 * and capping the results. All network access goes through a caller-supplied download delegate,
 * and each JSON reply is read into a GeoPlace. SystemLocation polls the Windows location watcher
 * on a pool thread. IconCache resolves images on one background STA thread and hands each result
 * to the UI dispatcher, which keeps the cache, the pending jobs and a retry timer.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClearDesk {
    // Place normalization, system location, and reverse geocoding.
    internal static class PlaceLookup {
        private const string BigDataCloud="https://api.bigdatacloud.net/data/reverse-geocode-client?latitude={0}&longitude={1}&localityLanguage=zh";
        private const string Nominatim="https://nominatim.openstreetmap.org/reverse?format=jsonv2&lat={0}&lon={1}&zoom=10&addressdetails=1&accept-language=zh-CN";
        /// <summary>
        /// Uses fixed four decimals and the invariant culture, so the query never gets a comma as
        /// the decimal separator: 31.23456 becomes 31.2346.
        /// </summary>
        private static string F(double v) { return v.ToString("0.0000",CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads the flat fields first, then looks for a county in the administrative list.
        /// Throwing FormatException when no name came back lets ReverseAsync move on to its second
        /// service.
        /// </summary>
        internal static GeoPlace ParseBigDataCloud(string text) {
            var root=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);
            Func<string,string> s=k=>{ object o; return root.TryGetValue(k,out o)&&o!=null?PlaceNames.Clean(Convert.ToString(o,CultureInfo.InvariantCulture)):""; };
            var p=new GeoPlace{CountryCode=s("countryCode").ToUpperInvariant(),Province=s("principalSubdivision"),City=s("city"),Source="BigDataCloud"};
            string county="";
            object li; var info=root.TryGetValue("localityInfo",out li)?li as Dictionary<string,object>:null;
            object adm; var admL=info!=null&&info.TryGetValue("administrative",out adm)?adm as System.Collections.IList:null;
            if(admL!=null) foreach(var item in admL.OfType<Dictionary<string,object>>()) {
                object lv,nv; int lvl;
                if(item.TryGetValue("adminLevel",out lv)&&item.TryGetValue("name",out nv)&&int.TryParse(Convert.ToString(lv,CultureInfo.InvariantCulture),out lvl)){
                    string n=PlaceNames.Clean(Convert.ToString(nv,CultureInfo.InvariantCulture));
                    // Only level 6 entries that IsCountyLevel accepts count, and a later match
                    // overwrites an earlier one.
                    if(lvl==6&&PlaceNames.IsCountyLevel(n)) county=n;
                }
            }
            if(county.Length==0){ string loc=s("locality"); if(PlaceNames.IsCountyLevel(loc)) county=loc; }
            // For CN the city falls back to the province, and a district equal to the city is
            // cleared. Other countries keep no district and use locality for a missing city.
            if(p.CountryCode=="CN"){ p.District=county.Length>0?PlaceNames.DistrictOf(county):""; if(p.City.Length==0) p.City=p.Province; if(p.District==p.City) p.District=""; }
            else { p.District=""; if(p.City.Length==0) p.City=s("locality"); }
            if(p.City.Length==0&&p.District.Length==0&&p.Province.Length==0) throw new FormatException("反向地理编码未返回地名");
            return p;
        }
        internal static GeoPlace ParseNominatim(string text) {
            var root=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);
            object dn; if(!root.TryGetValue("display_name",out dn)||dn==null) throw new FormatException("反向地理编码未返回地名");
            object addr; var address=root.TryGetValue("address",out addr)?addr as Dictionary<string,object>:null;
            string country=""; object cc; if(address!=null&&address.TryGetValue("country_code",out cc)) country=Convert.ToString(cc).ToUpperInvariant();
            var p=new GeoPlace{Source="OpenStreetMap",CountryCode=country}; FromDisplayName(p,Convert.ToString(dn));
            if(p.Display.Length==0) throw new FormatException("反向地理编码未返回地名");
            return p;
        }
        /// <summary>
        /// Splits on ASCII and full-width commas, then takes the first part whose ending matches
        /// each level's pattern. The county pattern excludes longer endings that also end in one of
        /// its characters, so a province-level name is not taken as a county. With no province
        /// ending, one of the four listed names stands in, and the city falls back to the province.
        /// </summary>
        internal static void FromDisplayName(GeoPlace p,string display) {
            var parts=display.Split(new[]{',','，'},StringSplitOptions.RemoveEmptyEntries).Select(x=>PlaceNames.Clean(x)).Where(x=>x.Length>0).ToList();
            string county=parts.FirstOrDefault(x=>Regex.IsMatch(x,"(区|县|旗)$")&&!Regex.IsMatch(x,"(街道|社区|自治区|特别行政区)$"));
            string prov=parts.FirstOrDefault(x=>Regex.IsMatch(x,"(省|自治区|特别行政区)$"))??"";
            string city=parts.FirstOrDefault(x=>Regex.IsMatch(x,"(市|自治州|地区|盟)$"));
            if(prov.Length==0){ var muni=new[]{"北京市","上海市","天津市","重庆市"}; prov=parts.FirstOrDefault(x=>muni.Contains(x))??""; }
            if(city==null) city=prov;
            if(county!=null && county!=city) p.District=county;
            p.City=city??""; p.Province=prov;
            // Parts that match no pattern leave only the first part as the city: Springfield,
            // Illinois, USA gives City Springfield.
            if(p.District.Length==0&&p.City.Length==0&&parts.Count>0) p.City=parts[0];
        }
        /// <summary>
        /// Tries BigDataCloud first and OpenStreetMap only after it throws. A cancelled token
        /// rethrows at once instead of falling back. The requested coordinates are stored on the
        /// result, and if both attempts fail the error carries the first failure's reason.
        /// </summary>
        internal static async Task<GeoPlace> ReverseAsync(Func<string,CancellationToken,Task<string>> download,double lat,double lon,CancellationToken ct=default,List<string> log=null) {
            Exception first;
            try { var p=ParseBigDataCloud(await download(string.Format(CultureInfo.InvariantCulture,BigDataCloud,F(lat),F(lon)),ct).ConfigureAwait(false)); p.Lat=lat;p.Lon=lon; if(log!=null)log.Add("反向地理编码 BigDataCloud → "+p.FullName); return p; }
            catch(Exception e) { if(ct.IsCancellationRequested) throw; first=e; if(log!=null)log.Add("BigDataCloud 失败："+WeatherService.Reason(e)); }
            try { var p=ParseNominatim(await download(string.Format(CultureInfo.InvariantCulture,Nominatim,F(lat),F(lon)),ct).ConfigureAwait(false)); p.Lat=lat;p.Lon=lon; if(log!=null)log.Add("反向地理编码 OpenStreetMap → "+p.FullName); return p; }
            catch(Exception e) { if(ct.IsCancellationRequested) throw; if(log!=null)log.Add("OpenStreetMap 失败："+WeatherService.Reason(e)); }
            throw new InvalidOperationException("无法把坐标解析为地名："+WeatherService.Reason(first));
        }
        // --- manual search ---
        internal static List<GeoPlace> ParseOpenMeteoSearch(string text) {
            var root=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);
            object res; var list=root.TryGetValue("results",out res)?res as System.Collections.IList:null;
            var result=new List<GeoPlace>();
            if(list==null) return result;
            // Entries without parseable coordinates are skipped. For CN, City comes from admin2,
            // or else from name. District comes from admin3, or else from name when it differs
            // from admin2: name X, admin2 Y and no admin3 give City Y, District X.
            foreach(var item in list.OfType<Dictionary<string,object>>()) {
                Func<string,string> s=k=>{ object o; return item.TryGetValue(k,out o)&&o!=null?PlaceNames.Clean(Convert.ToString(o,CultureInfo.InvariantCulture)):""; };
                double lat,lon;
                if(!double.TryParse(s("latitude"),NumberStyles.Float,CultureInfo.InvariantCulture,out lat)) continue;
                if(!double.TryParse(s("longitude"),NumberStyles.Float,CultureInfo.InvariantCulture,out lon)) continue;
                var p=new GeoPlace{Kind="manual",Source="Open-Meteo 地名库",CountryCode=s("country_code").ToUpperInvariant(),Lat=lat,Lon=lon,Province=s("admin1")};
                string name=s("name"),admin2=s("admin2"),admin3=s("admin3");
                if(p.CountryCode=="CN") { p.City=admin2.Length>0?admin2:name; p.District=admin3.Length>0?admin3:(admin2.Length>0&&name!=admin2?name:""); }
                else { p.City=name; p.District=""; }
                result.Add(p);
            }
            return result;
        }
        internal static List<GeoPlace> ParseNominatimSearch(string text) {
            // A null reply becomes an empty list. Entries lacking lat, lon or display_name, or
            // with coordinates that do not parse, are dropped, and names come from
            // FromDisplayName.
            var arr=new JavaScriptSerializer().Deserialize<List<Dictionary<string,object>>>(text)??new List<Dictionary<string,object>>();
            var result=new List<GeoPlace>();
            foreach(var item in arr) {
                object lat,lon,dn; double la,lo;
                if(!item.TryGetValue("lat",out lat)||!item.TryGetValue("lon",out lon)||!item.TryGetValue("display_name",out dn)) continue;
                if(!double.TryParse(Convert.ToString(lat,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out la)) continue;
                if(!double.TryParse(Convert.ToString(lon,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out lo)) continue;
                object addr; var address=item.TryGetValue("address",out addr)?addr as Dictionary<string,object>:null;
                string country=""; object cc; if(address!=null&&address.TryGetValue("country_code",out cc)) country=Convert.ToString(cc).ToUpperInvariant();
                var p=new GeoPlace{Kind="manual",Source="OpenStreetMap 地名库",Lat=la,Lon=lo,CountryCode=country};
                FromDisplayName(p,Convert.ToString(dn));
                if(p.Display.Length>0) result.Add(p);
            }
            return result;
        }
        private static string Q(string s) { return Uri.EscapeDataString(s); }
        /// <summary>
        /// When Divisions splits the query, stem is its last element and alt is the last two in
        /// reverse order: for A, B, C, stem is C and alt is C B. Open-Meteo gets stem with one
        /// trailing suffix removed. Both searches run at once, and a failure in one leaves the
        /// other's results.
        /// </summary>
        internal static async Task<List<GeoPlace>> SearchAsync(Func<string,CancellationToken,Task<string>> download,string query,CancellationToken ct=default,List<string> log=null) {
            query=(query??"").Trim(); query=PlaceNames.Simplify(query);
            if(query.Length==0) return new List<GeoPlace>();
            var divs=PlaceNames.Divisions(query);
            string stem=divs!=null?divs[divs.Count-1]:query;
            string alt=divs!=null&&divs.Count>=2?divs[divs.Count-1]+" "+divs[divs.Count-2]:query;
            var tasks=new List<Task<List<GeoPlace>>> {
                Safe(async()=>ParseNominatimSearch(await download("https://nominatim.openstreetmap.org/search?format=jsonv2&addressdetails=1&limit=8&accept-language=zh-CN&q="+Q(alt),ct).ConfigureAwait(false)),log,"OpenStreetMap 搜索"),
                Safe(async()=>ParseOpenMeteoSearch(await download("https://geocoding-api.open-meteo.com/v1/search?count=8&language=zh&format=json&name="+Q(Regex.Replace(stem,"(区|县|旗)$","")),ct).ConfigureAwait(false)),log,"Open-Meteo 地名搜索") };
            var all=(await Task.WhenAll(tasks).ConfigureAwait(false)).SelectMany(x=>x).ToList();
            var seen=new HashSet<string>();var unique=new List<GeoPlace>();
            // OrderByDescending is stable, so CN places move to the front while WhenAll's task
            // order is kept. The first place for each province, city stem and district key wins,
            // and at most 8 remain.
            foreach(var p in all.OrderByDescending(x=>x.CountryCode=="CN"?1:0)) { var key=p.Province+"|"+PlaceNames.Stem(p.City)+"|"+p.District; if(seen.Add(key)) unique.Add(p); }
            return unique.Take(8).ToList();
        }
        /// <summary>
        /// Turns any failure into an empty list plus a log line. The lock is needed because both
        /// searches may finish on pool threads at the same time.
        /// </summary>
        private static async Task<List<GeoPlace>> Safe(Func<Task<List<GeoPlace>>> f,List<string> log,string name) {
            try { return await f().ConfigureAwait(false); }
            catch(Exception e) { if(log!=null) lock(log) log.Add(name+" 失败："+WeatherService.Reason(e)); return new List<GeoPlace>(); }
        }
    }

    // Windows system location API.
    internal static class SystemLocation {
        /// <summary>
        /// Starting may wait up to min(timeoutMs, 3000) ms, and then the position is checked every
        /// 150 ms. Denied permission, a disabled service, timeout, cancellation while polling and
        /// any exception all give null. A token cancelled before the task starts cancels the task
        /// instead.
        /// </summary>
        internal static Task<GeoPlace> GetAsync(int timeoutMs,CancellationToken ct) {
            return Task.Run(()=>{
                try {
                    using(var w=new GeoCoordinateWatcher(GeoPositionAccuracy.Default)) {
                        if(!w.TryStart(false,TimeSpan.FromMilliseconds(Math.Min(timeoutMs,3000)))) return null;
                        // The deadline starts after TryStart returns, so a timeoutMs of 5000 can
                        // mean up to 3 s of starting plus 5 s of polling.
                        var end=DateTime.UtcNow.AddMilliseconds(timeoutMs);
                        while(DateTime.UtcNow<end&&!ct.IsCancellationRequested) {
                            if(w.Permission==GeoPositionPermission.Denied||w.Status==GeoPositionStatus.Disabled) return null;
                            var c=w.Position.Location;
                            if(w.Status==GeoPositionStatus.Ready&&!c.IsUnknown&&!double.IsNaN(c.Latitude)&&!double.IsNaN(c.Longitude))
                                return new GeoPlace{Kind="system",Source="Windows 定位",Lat=Math.Round(c.Latitude,4),Lon=Math.Round(c.Longitude,4),Accuracy=c.HorizontalAccuracy};
                            System.Threading.Thread.Sleep(150);
                        }
                    }
                } catch {}
                return null;
            },ct);
        }
    }

    // Icon image cache. File icons are resolved on a dedicated STA thread;
    // results are posted back to the UI thread and cached.
    internal static class IconCache {
        /// <summary>
        /// Holds successful images only, keyed ignoring case. Once it holds 512 entries no further
        /// results are stored, so those keys are resolved again on each bind.
        /// </summary>
        private static readonly Dictionary<string,System.Windows.Media.ImageSource> cache=new Dictionary<string,System.Windows.Media.ImageSource>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string,Job> pending=new Dictionary<string,Job>(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Concurrent.BlockingCollection<Job> queue=new System.Collections.Concurrent.BlockingCollection<Job>();
        /// <summary>
        /// Sets the delay after each failure: the first failure waits 2 s and the fourth waits 45
        /// s. A failure when Attempts is already 4 ends the job, so a key is resolved at most five
        /// times.
        /// </summary>
        private static readonly int[] retrySeconds=new[]{2,5,15,45};
        private static System.Windows.Threading.DispatcherTimer retryTimer;
        internal static int FailedLookups;
        internal static int Retries;
        /// <summary>
        /// Passes completions to the application dispatcher; with no App they are dropped.
        /// </summary>
        internal static Action<Action> Post=a=>{ if(Program.App!=null)Program.App.Dispatcher.BeginInvoke(a); };
        internal static bool Synchronous;

        /// <summary>
        /// Starts the single worker, which blocks on the queue and treats an exception from Resolve
        /// as a failed lookup. It posts Complete so that Complete runs on the dispatcher thread
        /// rather than on the worker.
        /// </summary>
        static IconCache() {
            var thread=new Thread(()=>{
                foreach(var job in queue.GetConsumingEnumerable()) {
                    System.Windows.Media.ImageSource image=null;
                    try { image=job.Resolve(); } catch {}
                    var done=job;
                    var result=image;
                    if(Post!=null) Post(()=>Complete(done,result));
                }
            }) { IsBackground=true, Name="ClearDesk shell icons" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// On success the image is cached, the job is removed and each live control is updated. On
        /// failure the counter rises, the letter fallback (or null) is shown, and the job is
        /// dropped or rescheduled with the next delay.
        /// </summary>
        private static void Complete(Job job,System.Windows.Media.ImageSource image) {
            if(image!=null) {
                if(cache.Count<512) cache[job.Key]=image;
                pending.Remove(job.Key);
                foreach(var r in job.Controls) { var img=r.Target as System.Windows.Controls.Image; if(img!=null) img.Source=image; }
                return;
            }
            FailedLookups++;
            // Drops collected controls, so a job that nobody still displays stops retrying.
            job.Controls.RemoveAll(r=>!r.IsAlive);
            var fallback=job.Fallback==null?null:AppIcons.Letter(job.Fallback);
            foreach(var r in job.Controls) { var img=r.Target as System.Windows.Controls.Image; if(img!=null) img.Source=fallback; }
            if(job.Attempts>=retrySeconds.Length || job.Controls.Count==0) {
                pending.Remove(job.Key);
                return;
            }
            job.Next=DateTime.UtcNow.AddSeconds(retrySeconds[job.Attempts]);
            job.Attempts++;
            pending[job.Key]=job;
            StartTimer();
        }

        /// <summary>
        /// Creates at most one timer, which ticks every second. Without App it does nothing, and
        /// retries then happen only through RetryNow. The timer stops and clears itself once no job
        /// has a scheduled time.
        /// </summary>
        private static void StartTimer() {
            if(retryTimer!=null || Program.App==null) return;
            retryTimer=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background) { Interval=TimeSpan.FromSeconds(1) };
            retryTimer.Tick+=(a,b)=>{
                foreach(var job in pending.Values.Where(j=>j.Next!=default(DateTime)&&j.Next<=DateTime.UtcNow).ToList()) {
                    // Clearing Next marks the job as in flight, so neither the next tick nor
                    // RetryNow queues it again before Complete reschedules it.
                    job.Next=default(DateTime);
                    Retries++;
                    Enqueue(job);
                }
                if(!pending.Values.Any(j=>j.Next!=default(DateTime))) { retryTimer.Stop(); retryTimer=null; }
            };
            retryTimer.Start();
        }

        private static void Enqueue(Job job) {
            if(Synchronous) {
                System.Windows.Media.ImageSource image=null;
                try { image=job.Resolve(); } catch {}
                Complete(job,image);
            } else queue.Add(job);
        }
        public static void Forget(string path) { cache.Remove(path); }

        /// <summary>
        /// Runs every scheduled retry now without resetting Attempts; jobs already in flight are
        /// skipped.
        /// </summary>
        internal static void RetryNow() {
            foreach(var job in pending.Values.Where(x=>x.Next!=default(DateTime)).ToList()) {
                job.Next=default(DateTime);
                Retries++;
                Enqueue(job);
            }
        }
        internal static bool IsCached(string key) { return cache.ContainsKey(key); }
        internal static void Reset() { cache.Clear(); pending.Clear(); FailedLookups=0; Retries=0; }

        public static void Bind(System.Windows.Controls.Image control,string path) {
            BindWith(control,path,()=>Native.Icon(path),null);
        }
        /// <summary>
        /// A cache hit is shown at once. For a pending key, the control joins that job and shows
        /// the letter fallback, and a retry more than 3 s away is pulled to 1 s, so a job waiting
        /// 15 s runs almost at once. Otherwise a new job is queued, and the control shows nothing
        /// until it completes.
        /// </summary>
        public static void BindWith(System.Windows.Controls.Image control,string key,Func<System.Windows.Media.ImageSource> resolve,string fallbackName) {
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(control,System.Windows.Media.BitmapScalingMode.HighQuality);
            System.Windows.Media.ImageSource img;
            if(cache.TryGetValue(key,out img) && img!=null) { control.Source=img; return; }
            // Never let an old failed/empty entry shadow a fresh request.
            cache.Remove(key);
            Job job;
            if(pending.TryGetValue(key,out job)) {
                job.Controls.Add(new System.WeakReference(control));
                if(fallbackName!=null) control.Source=AppIcons.Letter(fallbackName);
                if(job.Next!=default(DateTime) && job.Next-DateTime.UtcNow>TimeSpan.FromSeconds(3)) {
                    job.Next=DateTime.UtcNow.AddSeconds(1);
                    StartTimer();
                }
                return;
            }
            job=new Job{ Key=key, Resolve=resolve, Fallback=fallbackName };
            job.Controls.Add(new System.WeakReference(control));
            pending[key]=job;
            Enqueue(job);
        }

        /// <summary>
        /// Attempts counts scheduled retries, and a default Next means no retry is waiting.
        /// Controls are weak references, so a job does not keep discarded Image controls alive.
        /// </summary>
        private sealed class Job {
            public string Key;
            public Func<System.Windows.Media.ImageSource> Resolve;
            public string Fallback;
            public int Attempts;
            public DateTime Next;
            public List<System.WeakReference> Controls=new List<System.WeakReference>();
        }
    }
}
