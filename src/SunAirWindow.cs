/*
 * Shows today's sunrise and sunset, a day-progress bar and the local air-quality index in a tool
 * widget. A cached reading from ToolStore is shown at once. RefreshAsync then finds a place
 * through the Locate hook, recomputes the sun times with Update and fetches air data through
 * AirLogic using the Download hook, saving each success back to the cache. A one-minute dispatcher
 * timer redraws the sun times on every tick and starts a new fetch once the tick count reaches
 * NextMinutes, which backs off after failures; a network address change also starts a fetch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ClearDesk {
	public class SunAirWindow : ToolWidget {
		readonly TextBlock rise, set, dayText, place, aqiNumber, aqiLevel, aqiDetail, status;
		readonly ProgressBar sunBar;
		GeoPlace current;
		SunAirCache cache;
		/// <summary>
		/// Cancelled when the widget closes so pending locate and download calls stop; RefreshAsync
		/// swallows the resulting OperationCanceledException.
		/// </summary>
		readonly CancellationTokenSource cancel = new CancellationTokenSource();
		DispatcherTimer refresh;
		/// <summary>
		/// Counts consecutive failed fetches; it is reset to zero on success and used by
		/// NextMinutes to choose the wait.
		/// </summary>
		int failures;
		internal Func<DateTime> Now;
		internal Func<string, CancellationToken, Task<string>> Download;
		internal Func<CancellationToken, Task<GeoPlace>> Locate;
		internal Task LastRefresh;
		static readonly Random Jitter = new Random();
		// The rows stack in a StackPanel inside the tool's body grid (a grid keeps the other tools' lists scrollable).
		new StackPanel Body { get; } = new StackPanel();

		// 按失败次数退避：成功约 30 分钟，失败 2→4→8 分钟，封顶 15 分钟；成功时带随机抖动，免得大批窗口同一瞬间请求。
		int NextMinutes() {
			double[] step = { 30, 2, 4, 8, 15 };
			// Worked values: failures 0 gives 30 times a factor between 0.9 and 1.1, so 27 to 33
			// minutes; failures 2 gives 4; failures 7 is clamped to the last step, 15.
			return (int)Math.Round(step[Math.Min(failures, step.Length - 1)] * (failures == 0 ? 0.9 + 0.2 * Jitter.NextDouble() : 1));
		}

		public SunAirWindow() : base("日出日落 · 空气质量", "brilaLix", "sunair", "slot-center", 320, 120) {
			base.Body.Children.Add(Body);
			Body.Orientation = Orientation.Vertical;
			cache = ToolStore.Load("sunair", new SunAirCache());

			var times = new Grid { Margin = new Thickness(0, 0, 0, 8) };
			var left = new StackPanel();
			left.Children.Add(Caption("日出", 11));
			rise = Value("--:--", 26, TextAlignment.Left, false, false);
			left.Children.Add(rise);
			times.Children.Add(left);

			var mid = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
			dayText = Value("", 12, TextAlignment.Center, true, false);
			mid.Children.Add(dayText);
			times.Children.Add(mid);

			var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
			right.Children.Add(Caption("日落", 11));
			set = Value("--:--", 26, TextAlignment.Right, false, false);
			right.Children.Add(set);
			times.Children.Add(right);
			Body.Children.Add(times);

			sunBar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 5, Margin = new Thickness(0, 0, 0, 8) };
			Body.Children.Add(sunBar);

			var aqi = new StackPanel();
			aqi.Children.Add(Caption("空气质量（当地）", 11));
			aqiNumber = new TextBlock { FontSize = 34, FontWeight = FontWeights.Light, Text = "—" };
			aqiLevel = new TextBlock { FontSize = 13, Margin = new Thickness(0, -2, 0, 0) };
			var row = new WrapPanel();
			row.Children.Add(aqiNumber);
			row.Children.Add(aqiLevel);
			aqi.Children.Add(row);
			aqiDetail = Value("", 12.5, TextAlignment.Left, true, false);
			aqiDetail.HorizontalAlignment = HorizontalAlignment.Left;
			aqi.Children.Add(aqiDetail);
			Body.Children.Add(aqi);

			place = new TextBlock { FontSize = 11, Foreground = Scheme.SubText, Margin = new Thickness(0, 4, 0, 4) };
			Body.Children.Add(place);
			status = new TextBlock { FontSize = 11, Foreground = Scheme.SubText, TextWrapping = TextWrapping.Wrap };
			Body.Children.Add(status);

			// The defaults are set after the controls exist; the first RefreshAsync below already
			// runs with whatever these fields hold at that point.
			Now = () => DateTime.Now;
			Download = WeatherService.Download;
			// The place is taken, in this order, from the manual setting, from the weather
			// service's cached place, and only then from a live lookup; null means no place is
			// known.
			Locate = async ct => {
				var manual = Program.S.ManualPlace();
				if (manual != null) return manual;
				var c = WeatherService.Shared.Cached;
				if (c != null && c.Place != null) return c.Place;
				// 关过「需要联网」的功能就不自己联网定位，免得这个设置白关（开过的也等天气要定位的那趟）
				if (!Program.S.WeatherOnline) return null;
				var r = await WeatherService.Shared.ReadAsync(false, ct);
				return r.Place;
			};

			ShowCache();
			// Started without awaiting; the task is kept in LastRefresh so callers can await the
			// latest fetch.
			LastRefresh = RefreshAsync();
			refresh = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
			int ticks = 0;
			// ticks counts minutes since the last fetch. NextMinutes is evaluated again on every
			// tick, so a failure shortens the wait immediately.
			refresh.Tick += (a, b) => {
				Update();
				if (++ticks >= NextMinutes()) { ticks = 0; LastRefresh = RefreshAsync(); }
			};
			refresh.Start();
			System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetwork;
		}

		/// <summary>
		/// Clearing current makes RefreshAsync call Locate again instead of reusing the last place.
		/// </summary>
		void Relocate() {
			WeatherService.Shared.NetworkChanged();
			current = null;
			LastRefresh = RefreshAsync();
		}

		void OnNetwork(object s, EventArgs e) {
			// The network event is raised off the UI thread, so the fetch is posted to the
			// dispatcher; current is kept, so the same place is fetched again.
			try { Dispatcher.BeginInvoke(new Action(() => { if (!WasClosed) LastRefresh = RefreshAsync(); })); } catch { }
		}

		protected override void OnWidgetClosed() { cancel.Cancel(); refresh.Stop(); System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetwork; }

		void Update() {
			double lat = cache.Lat, lon = cache.Lon;
			// A cached coordinate pair of exactly 0,0 counts as having no location.
			bool located = (cache.Lat != 0 || cache.Lon != 0);
			if (current != null && current.HasCoords) { lat = current.Lat; lon = current.Lon; located = true; }
			if (!located) {
				rise.Text = set.Text = "--:--";
				dayText.Text = "需要所在地：开启自动天气，或在 设置 → 外观与材质 手动选择区县";
				sunBar.Value = 0;
				return;
			}
			var now = Now();
			// The UTC offset is taken for the current instant, so on a daylight-saving change day
			// the offset in effect right now is used.
			var t = Astronomy.Compute(lat, lon, now.Date, TimeZoneInfo.Local.GetUtcOffset(now).TotalHours);
			rise.Text = t.PolarNight ? "—" : (t.PolarDay ? "极昼" : Astronomy.Clock(t.Sunrise));
			set.Text = t.PolarNight ? "极夜" : (t.PolarDay ? "—" : Astronomy.Clock(t.Sunset));
			var day = Astronomy.DayProgress(t, now);
			// DayProgress returns null outside daylight; the bar then shows empty and is dimmed.
			sunBar.Value = day ?? 0;
			sunBar.Opacity = day != null ? 1 : 0.35;
			dayText.Text = t.DayLength == null ? (t.PolarDay ? "全天日照" : "全天无日照")
				: ("白天 " + Astronomy.Length(t.DayLength) + (day == null ? (now < t.Sunrise ? " · 天还没亮" : " · 已日落") : ""));
			place.Text = current != null ? current.Display : cache.PlaceName;
		}

		void ShowCache() {
			// An Aqi below zero is treated as having no cached reading.
			if (cache.Aqi >= 0) {
				DateTime upd;
				// If parsing fails, upd stays DateTime.MinValue and the reading is still shown as
				// stale.
				DateTime.TryParse(cache.Updated, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out upd);
				Show(new AirReading { Aqi = cache.Aqi, Pm25 = cache.Pm25, Pm10 = cache.Pm10, Source = cache.Source, Scale = cache.Scale, Time = cache.ObservedAt, Updated = upd.ToLocalTime(), Stale = true }, cache.PlaceName);
			} else {
				aqiNumber.Text = "—";
				aqiLevel.Text = "";
				aqiDetail.Text = "";
				status.Text = "正在获取…";   // 不悲观地抢先说「没有缓存」，失败了 RefreshAsync 会改掉
			}
		}

		void Show(AirReading r, string placeName) {
			aqiNumber.Text = r.Aqi.ToString(System.Globalization.CultureInfo.InvariantCulture);
			aqiLevel.Text = r.Level;
			aqiLevel.Foreground = aqiNumber.Foreground = new System.Windows.Media.SolidColorBrush(AirLogic.LevelColor(r.Aqi));
			// Negative PM values are left out, so a reading with only PM10 shows only that part.
			aqiDetail.Text = (r.Pm25 >= 0 ? "PM2.5 " + Math.Round(r.Pm25) + "  " : "") + (r.Pm10 >= 0 ? "PM10 " + Math.Round(r.Pm10) : "");
			status.Text = placeName + " · " + r.Scale + " · " + r.Source + (r.Stale ? " · 更新于 " + r.Updated.ToString("HH:mm") + "（缓存）" : (r.Time.Length > 0 ? " · 观测 " + r.Time : ""));
		}

		internal async Task RefreshAsync() {
			try {
				var ct = cancel.Token;
				var p = current ?? await Locate(ct).ConfigureAwait(true);
				// Without a place, the current status is kept when a cached reading exists;
				// otherwise the user is told how to set a place.
				if (p == null) { Update(); status.Text = cache.Aqi >= 0 ? status.Text : "没有位置：开启自动天气或手动选择区县"; return; }
				current = p;
				Update();
				var log = new System.Collections.Generic.List<string>();
				var r = await AirLogic.FetchAsync(p, Download, ct, log).ConfigureAwait(true);
				if (r == null) {
					failures++;
					// When a cache exists, the stale reading is shown instead of the error, and
					// the log text is dropped.
					if (cache.Aqi >= 0) { ShowCache(); return; }
					status.Text = "空气质量暂不可用（" + string.Join("；", log) + "）";
					return;
				}
				failures = 0;
				Show(r, p.Display);
				// Updated is stored as round-trip UTC text so ShowCache can parse it back with
				// RoundtripKind and convert it to local time.
				cache = new SunAirCache { PlaceName = p.Display, Source = r.Source, Level = r.Level, Scale = r.Scale, Updated = r.Updated.ToUniversalTime().ToString("o"), ObservedAt = r.Time, Aqi = r.Aqi, Pm25 = r.Pm25, Pm10 = r.Pm10, Lat = p.Lat, Lon = p.Lon };
				ToolStore.Save("sunair", cache);
			} catch (OperationCanceledException) {
			} catch (Exception e) {
				failures++;
				if (cache.Aqi < 0) status.Text = "获取失败：" + WeatherService.Reason(e);
			}
		}

		internal string Status => status.Text;
		internal string AqiText => aqiNumber.Text;
		internal string RiseText => rise.Text;
		internal string SetText => set.Text;
	}
}
