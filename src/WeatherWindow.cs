/*
 * Shows the current weather, an optional multi-day forecast and the data sources on a glass
 * widget, reading data through an injected IWeatherService. Every fetch goes through FetchAsync. A
 * one-minute timer, network-address and resume events (debounced through a DispatcherTimer) and a
 * context-menu relocate item all call it. FetchAsync then decides from the online setting, a busy
 * flag and a retryAfter time whether to send a request. A successful read is stored as lastReading
 * and schedules the next request about 20 minutes out; failures back off progressively and keep
 * showing the last reading, marked stale. Closing the window cancels the request and detaches the
 * system event handlers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClearDesk
{
    public class WeatherWindow : GlassWindow
    {
        TextBlock temp, description, detail;
        readonly IWeatherService weather;
        readonly System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();
        WeatherReading lastReading;
        bool busy;
        DateTime retryAfter;
        readonly UniformGrid forecast = new UniformGrid();
        int forecastDays;
        readonly TextBlock source;
        int failures;
        System.Windows.Threading.DispatcherTimer netTimer;
        DateTime lastNetworkRefresh;

        /// <summary>
        /// Returns how many forecast days fit: none below 70 of extra height, otherwise (300 +
        /// extraW) / 60 clamped to 3–7. With extraW 0 that is 5 days, with 150 it is 7, and with
        /// -200 it is 3.
        /// </summary>
        internal static int ForecastFor(double extraW, double extraH)
        {
            if (extraH < 70) return 0;
            return Math.Max(3, Math.Min(7, (int)((300 + extraW) / 60.0)));
        }

        internal int TestForecastDays { get { return forecastDays; } }

        protected override void OnResponsive(double extraW, double extraH)
        {
            int days = ForecastFor(extraW, extraH);
            // Rebuilds the forecast only when the day count changes, not on every resize.
            if (days == forecastDays) return;
            forecastDays = days;
            RenderForecast();
        }

        void RenderForecast()
        {
            forecast.Children.Clear();
            var days = lastReading == null ? null : lastReading.Days;
            // Shows no more days than the reading holds; with no reading n is 0 and the strip is
            // collapsed.
            int n = days == null ? 0 : Math.Min(forecastDays, days.Count);
            forecast.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Kept at least 1 so the grid still gets a positive column count when there are no
            // days.
            forecast.Columns = Math.Max(1, n);
            for (int i = 0; i < n; i++)
            {
                var day = days[i];
                var sp = new StackPanel { Margin = new Thickness(2, 0, 2, 0) };
                // The first entry is labelled today; the others index a string ordered from
                // Sunday, matching DayOfWeek where Sunday is 0.
                var w = Program.Text(i == 0 ? "今天" : "周" + "日一二三四五六"[(int)day.Date.DayOfWeek], 11, "#C8D4E2");
                w.HorizontalAlignment = HorizontalAlignment.Center;
                var d = Program.Text(Description(day.Code), 12, "#F4F6FC");
                d.HorizontalAlignment = HorizontalAlignment.Center; d.Margin = new Thickness(0, 3, 0, 2);
                var tp = Program.Text(day.Max.ToString("0") + "° / " + day.Min.ToString("0") + "°", 11, "#A8B7C9");
                tp.HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.Add(w); sp.Children.Add(d); sp.Children.Add(tp);
                forecast.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(2, 6, 2, 6),
                    Margin = new Thickness(2, 0, 2, 0),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(18, 255, 255, 255)),
                    Child = sp
                });
            }
        }

        internal void TestShowReading(WeatherReading r)
        {
            lastReading = r;
            RenderForecast();
        }

        public WeatherWindow()
            : this(WeatherService.Shared)
        {
        }

        /// <summary>
        /// Builds the card, fetches at once and then checks every minute; FetchAsync itself decides
        /// (backoff, online setting) whether a request is really sent. Network changes and resume
        /// trigger a debounced refetch.
        /// </summary>
        internal WeatherWindow(IWeatherService service)
            : base(Program.Widget("weather", SystemParameters.WorkArea.Right - 740, 60, 350, 200), "天气", false)
        {
            weather = service;
            temp = Program.Text("—", 40, "#F4F6FC");
            temp.FontWeight = FontWeights.Light;
            description = Program.Text("", 14, "#F4F6FC");
            description.Margin = new Thickness(0, 2, 0, 4);
            detail = Program.Text("", 11.5, "#C8D4E2");
            forecast.Margin = new Thickness(-2, 10, -2, 0);
            forecast.Visibility = Visibility.Collapsed;
            source = Program.Text("", 10.5, "#8FA0B5");
            source.Margin = new Thickness(0, 6, 0, 0);
            var panel = new StackPanel();
            panel.Children.Add(temp);
            panel.Children.Add(description);
            panel.Children.Add(detail);
            panel.Children.Add(forecast);
            panel.Children.Add(source);
            Body.Children.Add(panel);

            ContextMenu.Items.Insert(0, Item("重新定位并刷新", RelocateAndRefresh, false));

            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkEvent;
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerEvent;
            Closed += StopUpdates;
            FetchAsync(false);
            Tick(60 * 1000, Refresh);
        }

        /// <summary>
        /// A success gives 18 to 22 minutes. Failure n uses the nth step of 1, 2, 4, 8, 15 minutes,
        /// capped at the last, scaled by 0.8 to 1.2. Three failures with random 0.5 wait 4 minutes,
        /// and seven failures wait 15.
        /// </summary>
        internal static TimeSpan NextDelay(int failureCount, double random)
        {
            if (failureCount <= 0) return TimeSpan.FromMinutes(20 * (0.9 + 0.2 * random));
            double[] delays = { 1, 2, 4, 8, 15 };
            return TimeSpan.FromMinutes(delays[Math.Min(failureCount, delays.Length) - 1] * (0.8 + 0.4 * random));
        }

        void OnNetworkEvent(object sender, EventArgs e)
        {
            // NetworkAddressChanged is raised off the UI thread, so the refresh is scheduled
            // through the dispatcher.
            try { Dispatcher.BeginInvoke(new Action(() => ScheduleRefresh(6))); } catch { }
        }

        void OnPowerEvent(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                try { Dispatcher.BeginInvoke(new Action(() => ScheduleRefresh(12))); } catch { }
            }
        }

        /// <summary>
        /// Debounces bursts: each call restarts the same timer, so a flurry of events leads to one
        /// refetch the given number of seconds after the last event.
        /// </summary>
        void ScheduleRefresh(int seconds)
        {
            if (WasClosed) return;
            if (netTimer == null)
            {
                netTimer = new System.Windows.Threading.DispatcherTimer();
                netTimer.Tick += (a, b) =>
                {
                    netTimer.Stop();
                    if (WasClosed || !Program.S.WeatherOnline) return;
                    // Refetches from these events at most once a minute.
                    if (DateTime.UtcNow - lastNetworkRefresh < TimeSpan.FromSeconds(60)) return;
                    lastNetworkRefresh = DateTime.UtcNow;
                    weather.NetworkChanged();
                    // Clears the backoff so the unforced fetch below is not held back by
                    // retryAfter.
                    retryAfter = DateTime.MinValue;
                    FetchAsync(false);
                };
            }
            netTimer.Stop();
            netTimer.Interval = TimeSpan.FromSeconds(seconds);
            netTimer.Start();
        }

        static string Age(WeatherReading r)
        {
            // A default timestamp means the reading has none, so no time is shown.
            return r.Updated == default(DateTime) ? "" : "更新于 " + r.Updated.ToString("HH:mm");
        }

        void Show(WeatherReading reading)
        {
            lastReading = reading;
            temp.FontSize = 40;
            temp.Text = reading.Temperature.ToString("0°");
            description.Text = reading.City + " · " + Description(reading.Code);
            detail.Text = "湿度 " + reading.Humidity.ToString("0") + "%  ·  风速 " + reading.Wind.ToString("0.#") + " km/h" + "\n"
                + (reading.Stale ? Age(reading) + "（离线，显示上次数据）"
                    : Age(reading) + (string.IsNullOrEmpty(reading.Time) ? "" : " · 天气时间 " + reading.Time));
            var placeKind = reading.Place == null ? "" : reading.Place.Kind;
            source.Text = "天气：" + (string.IsNullOrEmpty(reading.Source) ? "—" : reading.Source)
                + " · 定位：" + (string.IsNullOrEmpty(reading.PlaceSource) ? "自动" : reading.PlaceSource);
            // The tooltip explains where the location came from; unknown kinds get no tooltip.
            detail.ToolTip = placeKind == "ip" ? "城市由网络 IP 推断，只能到城市级别，代理或 VPN 可能影响结果。可在 设置 → 外观与材质 手动选择区县。"
                : placeKind == "system" ? "位置来自 Windows 定位服务（在 Windows 设置 → 隐私和安全性 → 位置 中管理）。"
                : placeKind == "manual" ? "位置为你在设置里手动选择的区县。" : null;
            RenderForecast();
        }

        internal async Task FetchAsync(bool force)
        {
            // The busy flag keeps timer, event and menu calls from starting a second request while
            // one is awaited.
            if (busy || WasClosed) return;
            // When online weather is off, the card shows instructions and retryAfter is left
            // untouched.
            if (!Program.S.WeatherOnline)
            {
                temp.Text = "未联网";
                temp.FontSize = 28;
                description.Text = "在设置中开启自动天气联网";
                detail.Text = "可手动选择区县，或使用 Windows 定位 / 网络 IP 自动定位。";
                source.Text = "";
                return;
            }
            // The minute timer calls this unforced, so requests actually go out only after the
            // backoff or success delay has passed.
            if (!force && DateTime.UtcNow < retryAfter) return;
            busy = true;
            if (lastReading == null) description.Text = "正在自动定位并获取天气…";
            try
            {
                var reading = await weather.ReadAsync(force, cancel.Token);
                // The setting or the window may have changed during the await.
                if (WasClosed || !Program.S.WeatherOnline) return;
                failures = 0;
                Show(reading);
                retryAfter = DateTime.UtcNow + NextDelay(0, Jitter.NextDouble());
            }
            catch (Exception e)
            {
                // Closing cancels the token, so the exception from an aborted request is ignored.
                if (WasClosed || cancel.IsCancellationRequested) return;
                failures++;
                var backoff = NextDelay(failures, Jitter.NextDouble());
                retryAfter = DateTime.UtcNow + backoff;
                // Keeps at most three reasons that contain the failure marker, joined so they can
                // later become tooltip lines.
                string reasons = e is WeatherException
                    ? string.Join("；", ((WeatherException)e).Reasons.Where(x => x.Contains("失败")).Take(3))
                    : "";
                if (lastReading == null)
                {
                    temp.Text = "—"; temp.FontSize = 40;
                    description.Text = "自动天气暂不可用";
                    // Minutes are rounded and kept at least 1, so a 0.8-minute backoff reads as 1.
                    detail.Text = "已尝试多个天气来源都没有成功，约 " + Math.Max(1, (int)Math.Round(backoff.TotalMinutes)) + " 分钟后自动重试。\n也可右键重新定位并刷新。";
                    source.Text = e is WeatherException && !string.IsNullOrEmpty(e.Message) ? e.Message : "";
                }
                else
                {
                    // Without a new reading the previous one is shown again, marked stale, with
                    // the retry time.
                    lastReading.Stale = true;
                    temp.FontSize = 40;
                    temp.Text = lastReading.Temperature.ToString("0°");
                    description.Text = lastReading.City + " · " + Description(lastReading.Code);
                    detail.Text = "湿度 " + lastReading.Humidity.ToString("0") + "%  ·  风速 " + lastReading.Wind.ToString("0.#")
                        + " km/h\n" + Age(lastReading) + "（网络异常，约 " + Math.Max(1, (int)Math.Round(backoff.TotalMinutes)) + " 分钟后重试）";
                    RenderForecast();
                }
                detail.ToolTip = (e is OperationCanceledException ? "请求超时" : "定位或天气服务暂不可用")
                    + (reasons.Length > 0 ? "：\n" + reasons.Replace("；", "\n") : "");
            }
            finally { busy = false; }
        }

        internal string TestDescription { get { return description.Text; } }
        internal string TestDetail { get { return detail.Text; } }
        internal string TestSource { get { return source.Text; } }
        internal string TestTemperature { get { return temp.Text; } }

        /// <summary>
        /// Maps a numeric condition code to a Chinese label. 101 and 102 are checked first, then
        /// ascending upper bounds, so 45 gives fog and 61 gives rain, and any value above 86 other
        /// than 101 or 102 gives thunderstorm.
        /// </summary>
        public static string Description(int code)
        {
            if (code == 101) return "沙尘";
            if (code == 102) return "霾";
            if (code == 0) return "晴";
            if (code <= 3) return "多云";
            if (code <= 48) return "雾";
            if (code <= 57) return "毛毛雨";
            if (code <= 67) return "雨";
            if (code <= 77) return "雪";
            if (code <= 82) return "阵雨";
            if (code <= 86) return "阵雪";
            return "雷雨";
        }

        /// <summary>
        /// One generator shared by all windows supplies the random factor for NextDelay.
        /// </summary>
        static readonly Random Jitter = new Random();

        void RelocateAndRefresh()
        {
            weather.NetworkChanged();
            // Forced, so it ignores retryAfter, but it is still skipped while a request is in
            // progress or when online weather is off.
            FetchAsync(true);
        }

        void Refresh()
        {
            FetchAsync(false);
        }

        /// <summary>
        /// Detaching from the static system events matters because a static event keeps a reference
        /// to each handler's window after that window closes.
        /// </summary>
        void StopUpdates(object sender, EventArgs e)
        {
            cancel.Cancel();
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkEvent;
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerEvent;
            if (netTimer != null) netTimer.Stop();
        }
    }
}
