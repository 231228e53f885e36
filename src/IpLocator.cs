/*
 * Works out an approximate location for the machine's public IP by querying several IP geolocation
 * web services, turning each reply into an IpCandidate and voting among the replies. LocateAsync
 * splits the Services table into two waves by whether a service is domestic and runs each wave's
 * queries in parallel through a download function the caller supplies. It stops once at least two
 * services agree. Each parser throws on a refused or empty reply, and Query turns that into a null
 * result plus a log line, unless cancellation was requested. Concurrent queries share the log
 * list, so Query adds to it under a lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClearDesk
{
	internal static class IpLocator
	{
		internal sealed class Service
		{
			public string Name;

			public string Url;

			public bool Domestic;

			/// <summary>
			/// Turns the raw reply text into a candidate or throws; Query records any exception,
			/// including one from a null return, as that service failing.
			/// </summary>
			public Func<string, IpCandidate> Parse;
		}

		internal sealed class Result
		{
			public IpCandidate Winner;

			/// <summary>
			/// Size of the winning vote group, so 1 means no second service confirmed the place.
			/// </summary>
			public int Agreeing;

			/// <summary>
			/// True when China was expected, some usable candidate was in China and another one was
			/// not.
			/// </summary>
			public bool ProxySuspected;
		}

		internal static readonly Service[] Services;

		private static Dictionary<string, object> Obj(string text)
		{
			return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
		}

		/// <summary>
		/// A missing key, a null value or a null dictionary all give "", so callers test Length
		/// instead of null; a JSON number 0 comes back as "0".
		/// </summary>
		private static string Str(Dictionary<string, object> d, string k)
		{
			if (d == null || !d.TryGetValue(k, out var value) || value == null)
			{
				return "";
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
		}

		/// <summary>
		/// NaN stands for "no coordinate", covering missing, unparsable and infinite values alike.
		/// </summary>
		private static double Num(Dictionary<string, object> d, string k)
		{
			string value = Str(d, k);
			if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
			{
				return double.NaN;
			}
			if (double.IsNaN(result) || double.IsInfinity(result))
			{
				return double.NaN;
			}
			return result;
		}

		private static Dictionary<string, object> Child(Dictionary<string, object> d, string k)
		{
			if (d == null || !d.TryGetValue(k, out var value))
			{
				return null;
			}
			return value as Dictionary<string, object>;
		}

		/// <summary>
		/// An explicit code wins and is upper-cased ("us" becomes "US"), except that any China
		/// marker gives "CN". With no code, a non-China name gives "??" (foreign, code unknown),
		/// and nothing at all gives "".
		/// </summary>
		private static string Country(string code, string name)
		{
			string upperCode = (code ?? "").Trim().ToUpperInvariant();
			string simpleName = PlaceNames.Simplify(name);
			if (upperCode == "CN" || simpleName == "中国" || simpleName == "中华人民共和国" || simpleName == "China")
			{
				return "CN";
			}
			if (upperCode.Length > 0)
			{
				return upperCode;
			}
			if (simpleName.Length <= 0)
			{
				return "";
			}
			return "??";
		}

		internal static IpCandidate ParseIpwho(string text)
		{
			Dictionary<string, object> dictionary = Obj(text);
			// Only a JSON boolean true passes; a string "true" or a missing field counts as
			// refusal.
			if (!dictionary.TryGetValue("success", out var value) || !(value is bool) || !((bool)value))
			{
				string message = Str(dictionary, "message");
				throw new InvalidOperationException((message.Length > 0) ? message : "服务拒绝了请求");
			}
			IpCandidate ipCandidate = new IpCandidate
			{
				Service = "ipwho.is",
				Country = Country(Str(dictionary, "country_code"), ""),
				Province = PlaceNames.Clean(Str(dictionary, "region")),
				City = PlaceNames.Clean(Str(dictionary, "city")),
				Lat = Num(dictionary, "latitude"),
				Lon = Num(dictionary, "longitude")
			};
			// A reply that names only a country is treated as useless and fails this service.
			if (ipCandidate.City.Length == 0 && ipCandidate.Province.Length == 0)
			{
				throw new FormatException("未返回城市");
			}
			return ipCandidate;
		}

		internal static IpCandidate ParseIpApi(string text)
		{
			Dictionary<string, object> dictionary = Obj(text);
			if (Str(dictionary, "status") != "success")
			{
				string message = Str(dictionary, "message");
				throw new InvalidOperationException((message.Length > 0) ? message : "服务拒绝了请求");
			}
			IpCandidate ipCandidate = new IpCandidate
			{
				Service = "ip-api.com",
				Country = Country(Str(dictionary, "countryCode"), ""),
				Province = PlaceNames.Clean(Str(dictionary, "regionName")),
				City = PlaceNames.Clean(Str(dictionary, "city")),
				District = PlaceNames.Clean(Str(dictionary, "district")),
				Lat = Num(dictionary, "lat"),
				Lon = Num(dictionary, "lon")
			};
			if (ipCandidate.City.Length == 0 && ipCandidate.Province.Length == 0)
			{
				throw new FormatException("未返回城市");
			}
			return ipCandidate;
		}

		internal static IpCandidate ParsePconline(string text)
		{
			Dictionary<string, object> dictionary = Obj(text.Trim());
			if (Str(dictionary, "err").Length > 0)
			{
				throw new InvalidOperationException(Str(dictionary, "err"));
			}
			string province = PlaceNames.Clean(Str(dictionary, "pro"));
			string city = PlaceNames.Clean(Str(dictionary, "city"));
			string district = PlaceNames.Clean(Str(dictionary, "region"));
			IpCandidate ipCandidate = new IpCandidate
			{
				Service = "pconline",
				Country = ((province.Length + city.Length > 0) ? "CN" : ((Str(dictionary, "addr").Length > 0) ? "??" : "")),
				Province = province,
				City = city,
				District = district
			};
			if (ipCandidate.Country.Length == 0)
			{
				throw new FormatException("未返回地址");
			}
			return ipCandidate;
		}

		internal static IpCandidate ParseIpip(string text)
		{
			Dictionary<string, object> dictionary = Obj(text);
			if (Str(dictionary, "ret") != "ok")
			{
				throw new InvalidOperationException("服务拒绝了请求");
			}
			Dictionary<string, object> data = Child(dictionary, "data");
			object value;
			// The location array must hold at least the country, province and city slots.
			IList list = ((data != null && data.TryGetValue("location", out value)) ? (value as IList) : null);
			if (list == null || list.Count < 3)
			{
				throw new FormatException("未返回地址");
			}
			// Slots that are out of range or null read as "" rather than throwing.
			Func<int, string> nth = (int i) => (i >= list.Count || list[i] == null) ? "" : PlaceNames.Clean(Convert.ToString(list[i], CultureInfo.InvariantCulture));
			string country = Country("", nth(0));
			// Foreign results skip the empty-place check and carry no district; Vote drops them
			// later if province and city are both empty.
			if (country != "CN")
			{
				return new IpCandidate
				{
					Service = "ipip.net",
					Country = country,
					Province = nth(1),
					City = nth(2)
				};
			}
			IpCandidate ipCandidate = new IpCandidate
			{
				Service = "ipip.net",
				Country = "CN",
				Province = nth(1),
				City = nth(2),
				District = nth(3)
			};
			if (ipCandidate.Province.Length == 0 && ipCandidate.City.Length == 0)
			{
				throw new FormatException("未返回城市");
			}
			return ipCandidate;
		}

		internal static IpCandidate ParseBilibili(string text)
		{
			Dictionary<string, object> dictionary = Obj(text);
			// The numeric code 0 arrives as the string "0" through Str.
			if (Str(dictionary, "code") != "0")
			{
				throw new InvalidOperationException("服务拒绝了请求");
			}
			Dictionary<string, object> data = Child(dictionary, "data");
			if (data == null)
			{
				throw new FormatException("未返回地址");
			}
			IpCandidate ipCandidate = new IpCandidate
			{
				Service = "bilibili",
				Country = Country("", Str(data, "country")),
				Province = PlaceNames.Clean(Str(data, "province")),
				City = PlaceNames.Clean(Str(data, "city")),
				Lat = Num(data, "latitude"),
				Lon = Num(data, "longitude")
			};
			if (ipCandidate.Province.Length == 0 && ipCandidate.City.Length == 0)
			{
				throw new FormatException("未返回城市");
			}
			return ipCandidate;
		}

		/// <summary>
		/// Drops candidates with neither city nor province. When China is expected and at least one
		/// Chinese candidate exists, all foreign ones are discarded and proxySuspected is set if
		/// any existed. Candidates are then grouped by country plus Key. The largest group wins,
		/// and a tie goes to the group whose first member appears earliest in the list. For
		/// example, A(CN, X), B(CN, Y), C(CN, Y) lets Y win with agreeing 2, while A(X) and B(Y)
		/// alone let X win with agreeing 1. Returns null when nothing usable is left.
		/// </summary>
		internal static IpCandidate Vote(IList<IpCandidate> all, bool expectChina, out int agreeing, out bool proxySuspected)
		{
			agreeing = 0;
			proxySuspected = false;
			List<IpCandidate> list = all.Where((IpCandidate c) => c != null && (c.City.Length > 0 || c.Province.Length > 0)).ToList();
			if (list.Count == 0)
			{
				return null;
			}
			if (expectChina && list.Any((IpCandidate c) => c.IsChina))
			{
				proxySuspected = list.Any((IpCandidate c) => !c.IsChina);
				list = list.Where((IpCandidate c) => c.IsChina).ToList();
			}
			var winning = list.Select((IpCandidate c, int i) => new
			{
				c = c,
				i = i
			}).GroupBy(x => x.c.Country + "|" + x.c.Key).Select(g => new
			{
				Items = g.Select(x => x.c).ToList(),
				First = g.Min(x => x.i)
			})
				.ToList()
				.OrderByDescending(g => g.Items.Count)
				.ThenBy(g => g.First)
				.First();
			agreeing = winning.Items.Count;
			// Prefers a member with a district so that country, city and district come from one
			// consistent reply. Province falls back to the first non-empty one in the group.
			IpCandidate placeSource = winning.Items.FirstOrDefault((IpCandidate c) => c.District.Length > 0) ?? winning.Items[0];
			IpCandidate merged = new IpCandidate
			{
				Service = string.Join("+", winning.Items.Select((IpCandidate c) => c.Service)),
				Country = placeSource.Country,
				Province = winning.Items.Select((IpCandidate c) => c.Province).FirstOrDefault((string p) => p.Length > 0) ?? "",
				City = placeSource.City,
				District = placeSource.District
			};
			// Coordinates come from the first group member that has them; otherwise merged keeps
			// IpCandidate's defaults.
			IpCandidate withCoords = winning.Items.FirstOrDefault((IpCandidate c) => c.HasCoords);
			if (withCoords != null)
			{
				merged.Lat = withCoords.Lat;
				merged.Lon = withCoords.Lon;
			}
			return merged;
		}

		/// <summary>
		/// The first wave uses services whose Domestic flag matches expectChina. Vote reruns over
		/// all results gathered so far after each wave, so second-wave replies can join first-wave
		/// ones. If two waves pass without agreement, the best single-service answer is returned
		/// with Agreeing 1. Throws only when no service produced a usable place.
		/// </summary>
		internal static async Task<Result> LocateAsync(Func<string, CancellationToken, Task<string>> download, bool expectChina, CancellationToken ct, List<string> log)
		{
			List<Service> firstWave = Services.Where((Service s) => s.Domestic == expectChina).ToList();
			List<Service> secondWave = Services.Where((Service s) => s.Domestic != expectChina).ToList();
			List<IpCandidate> got = new List<IpCandidate>();
			Result r = new Result();
			foreach (List<Service> wave in new List<Service>[2] { firstWave, secondWave })
			{
				// Task.WhenAll keeps results in service order, so the list order, and with it
				// Vote's tie-break, follows the Services table rather than response speed.
				got.AddRange((await Task.WhenAll(wave.Select((Service s) => Query(s, download, ct, log))).ConfigureAwait(continueOnCapturedContext: false)).Where((IpCandidate x) => x != null));
				r.Winner = Vote(got, expectChina, out var agreeing, out var proxySuspected);
				r.Agreeing = agreeing;
				r.ProxySuspected = proxySuspected;
				if (r.Winner != null && r.Agreeing >= 2)
				{
					break;
				}
				// Checked between waves so that a cancellation does not start the second wave's
				// requests.
				ct.ThrowIfCancellationRequested();
			}
			if (r.Winner == null)
			{
				throw new InvalidOperationException("所有 IP 定位服务都没有返回可用结果。");
			}
			if (log != null)
			{
				log.Add("IP 定位投票：" + r.Winner.Country + " " + r.Winner.Province + " " + r.Winner.City + "（" + r.Agreeing + " 个服务一致" + (r.ProxySuspected ? "；检测到境外结果，疑似代理出口，已忽略" : "") + "）");
			}
			return r;
		}

		private static async Task<IpCandidate> Query(Service s, Func<string, CancellationToken, Task<string>> download, CancellationToken ct, List<string> log)
		{
			Stopwatch sw = Stopwatch.StartNew();
			try
			{
				// The stopwatch time includes both the download and the parse.
				IpCandidate ipCandidate = s.Parse(await download(s.Url, ct).ConfigureAwait(continueOnCapturedContext: false));
				Log(log, s.Name + " " + sw.ElapsedMilliseconds + "ms → " + ipCandidate.Country + " " + ipCandidate.Province + " " + ipCandidate.City + " " + ipCandidate.District);
				return ipCandidate;
			}
			catch (Exception ex)
			{
				// On cancellation the exception is rethrown so the whole wave stops, instead of
				// being logged as a single service failing.
				if (ct.IsCancellationRequested)
				{
					throw;
				}
				Log(log, s.Name + " 失败 " + sw.ElapsedMilliseconds + "ms：" + WeatherService.Reason(ex));
				return null;
			}
		}

		private static void Log(List<string> log, string m)
		{
			if (log != null)
			{
				// The queries of a wave run concurrently and may finish on different threads, and
				// List is not thread-safe.
				lock (log)
				{
					log.Add(m);
				}
			}
		}

		static IpLocator()
		{
			// Array order matters: it sets the tie-break order inside a wave and the order of
			// names joined into a merged candidate's Service.
			Services = new Service[5]
			{
				new Service
				{
					Name = "pconline",
					Domestic = true,
					Url = "https://whois.pconline.com.cn/ipJson.jsp?json=true",
					Parse = ParsePconline
				},
				new Service
				{
					Name = "ipip.net",
					Domestic = true,
					Url = "http://myip.ipip.net/json",
					Parse = ParseIpip
				},
				new Service
				{
					Name = "bilibili",
					Domestic = true,
					Url = "https://api.live.bilibili.com/ip_service/v1/ip_service/get_ip_addr",
					Parse = ParseBilibili
				},
				new Service
				{
					Name = "ipwho.is",
					Domestic = false,
					Url = "https://ipwho.is/?lang=zh-CN&fields=success,message,country_code,region,city,latitude,longitude",
					Parse = ParseIpwho
				},
				new Service
				{
					Name = "ip-api.com",
					Domestic = false,
					Url = "http://ip-api.com/json/?lang=zh-CN&fields=status,message,countryCode,regionName,city,district,lat,lon",
					Parse = ParseIpApi
				}
			};
		}
	}
}
