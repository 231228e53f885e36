/*
 * Measures total network throughput across adapters that do not look virtual and shows it in a
 * widget updated once per second. NetSource sums IPv4 byte counters. NetMeter turns successive
 * totals into speeds, 60-sample histories and per-day totals. NetSpeedWindow drives the timer,
 * draws two sparklines and persists the daily totals through ToolStore. The baseline is cleared
 * after a network address change or a failed read, so the next sample only sets a new starting
 * point instead of adding a jump.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ClearDesk
{
    /// <summary>Persisted daily download/upload byte counters.</summary>
    public class NetData
    {
        /// <summary>
        /// Holds a yyyy-MM-dd date that Restore compares with today.
        /// </summary>
        public string Date = "";
        public long Down, Up;
    }
    internal sealed class NetMeter
    {
        /// <summary>
        /// Caps both speed queues, and the chart canvas is History - 1 units wide.
        /// </summary>
        internal const int History = 60;
        internal readonly Queue<double> Down = new Queue<double>(), Up = new Queue<double>();
        internal string Date = "";
        internal double DownSpeed, UpSpeed;
        internal long TodayDown, TodayUp;
        /// <summary>
        /// -1 means there is no baseline yet, so the next Update only records the counters.
        /// </summary>
        private long lastRx = -1, lastTx = -1;
        private DateTime lastTime;
        /// <summary>
        /// Handles a 32-bit counter wrap when the last value lay in the top quarter of that range.
        /// For example, last 4294967000 and now 500 give 796. Any other decrease is treated as a
        /// counter restart and counts now in full.
        /// </summary>
        internal static long Delta(long last, long now)
        {
            if (now >= last) return now - last;
            if (last > 3221225472L && last <= 4294967295L) return now + 4294967296L - last;
            return now;
        }
        /// <summary>
        /// Saved totals are restored only when they belong to today; negative values are clamped to
        /// 0.
        /// </summary>
        internal void Restore(NetData d, DateTime now)
        {
            if (d != null && d.Date == now.ToString("yyyy-MM-dd"))
            { TodayDown = Math.Max(0, d.Down); TodayUp = Math.Max(0, d.Up); }
            Date = now.ToString("yyyy-MM-dd");
        }
        internal NetData Snapshot() { return new NetData { Date = Date, Down = TodayDown, Up = TodayUp }; }
        internal void Update(DateTime now, long rx, long tx)
        {
            string date = now.ToString("yyyy-MM-dd");
            // At a date change the totals reset before the delta is added, so traffic spanning
            // midnight counts toward the new day.
            if (Date != date) { Date = date; TodayDown = 0; TodayUp = 0; }
            // Skips the delta when there is no baseline or the clock did not move forward, but
            // still records the new baseline.
            if (lastRx >= 0 && now > lastTime)
            {
                long deltaDown = Delta(lastRx, rx), deltaUp = Delta(lastTx, tx);
                // The 0.2 s floor stops a very short interval from inflating the speed.
                double seconds = Math.Max(0.2, (now - lastTime).TotalSeconds);
                DownSpeed = deltaDown / seconds; UpSpeed = deltaUp / seconds;
                TodayDown += deltaDown; TodayUp += deltaUp;
                Push(Down, DownSpeed); Push(Up, UpSpeed);
            }
            lastRx = rx; lastTx = tx; lastTime = now;
        }
        private static void Push(Queue<double> q, double v)
        { q.Enqueue(v); while (q.Count > History) q.Dequeue(); }
        internal void ResetBaseline() { lastRx = -1; lastTx = -1; }
        /// <summary>
        /// Below 1000 B/s it shows whole bytes. For example, 1500 gives "1.5 KB/s", 20000 gives "20
        /// KB/s" (19.5 rounded), and 3000000 gives "2.86 MB/s".
        /// </summary>
        internal static string Speed(double bytesPerSecond)
        {
            double value = Math.Max(0, bytesPerSecond);
            if (value < 1000) return Math.Round(value).ToString("0", CultureInfo.InvariantCulture) + " B/s";
            if (value < 1024 * 1024) return (value / 1024).ToString(value / 1024 < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " KB/s";
            return (value / 1024 / 1024).ToString(value / 1024 / 1024 < 10 ? "0.00" : "0.0", CultureInfo.InvariantCulture) + " MB/s";
        }
        /// <summary>
        /// Values of 1000 to 1023 bytes already show as "1 KB". For example, 5 MiB shows as "5.0
        /// MB".
        /// </summary>
        internal static string Bytes(long bytes)
        {
            double value = Math.Max(0, bytes);
            if (value < 1000) return value.ToString("0", CultureInfo.InvariantCulture) + " B";
            if (value < 1024 * 1024) return (value / 1024).ToString("0", CultureInfo.InvariantCulture) + " KB";
            if (value < 1024.0 * 1024 * 1024) return (value / 1048576).ToString(value / 1048576 < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " MB";
            return (value / 1024 / 1024 / 1024).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }
    }
    internal static class NetSource
    {
        /// <summary>
        /// Adapters whose name or description matches any of these patterns are left out of the
        /// totals.
        /// </summary>
        private static readonly Regex Virtual = new Regex("TAP|TUN|Wintun|Meta|Clash|WireGuard|VPN|Virtual|Hyper-V|VMware|VirtualBox|Loopback|Pseudo|Bluetooth|Teredo|ISATAP|6to4|WAN Miniport|Npcap|vEthernet|Tailscale|ZeroTier", RegexOptions.IgnoreCase);
        internal static bool Counts(string description, string name, NetworkInterfaceType type, OperationalStatus status)
        {
            if (status != OperationalStatus.Up || type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel) return false;
            return !Virtual.IsMatch(description ?? "") && !Virtual.IsMatch(name ?? "");
        }
        internal static bool Read(out long rx, out long tx)
        {
            rx = 0; tx = 0;
            bool any = false;
            try
            {
                NetworkInterface[] found = NetworkInterface.GetAllNetworkInterfaces();
                var all = found.Where(n => Counts(n.Description, n.Name, n.NetworkInterfaceType, n.OperationalStatus)).ToList();
                // If the filter excludes every adapter, it falls back to all active adapters that
                // are neither loopback nor tunnel.
                if (all.Count == 0) all = found.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).ToList();
                foreach (var item in all) { var s = item.GetIPv4Statistics(); rx += s.BytesReceived; tx += s.BytesSent; any = true; }
            }
            catch { }
            return any;
        }
    }
    public class NetSpeedWindow : ToolWidget
    {
        private readonly NetMeter meter = new NetMeter();
        private readonly TextBlock down, up, total;
        private readonly Polyline downLine, upLine;
        private System.Windows.Threading.DispatcherTimer sampler;
        private DateTime lastSave;
        internal NetMeter Meter { get { return meter; } }
        /// <summary>
        /// Replaceable clock and counter source; Source returns null when no adapter could be read.
        /// </summary>
        internal Func<DateTime> Now = () => DateTime.Now;
        internal Func<long[]> Source = () => { long rx, tx; return NetSource.Read(out rx, out tx) ? new[] { rx, tx } : null; };

        public NetSpeedWindow() : base("netspeed", "网速", 360, 500, 300, 190)
        {
            meter.Restore(ToolStore.Load<NetData>("netspeed"), Now());
            lastSave = DateTime.UtcNow;
            AddMenuItem("今日流量清零", ResetToday);

            var root = new StackPanel();
            var rates = new Grid();
            rates.ColumnDefinitions.Add(new ColumnDefinition());
            rates.ColumnDefinitions.Add(new ColumnDefinition());
            var downBrush = new SolidColorBrush(Color.FromRgb(76, 155, 255));
            var upBrush = new SolidColorBrush(Color.FromRgb(154, 232, 190));
            down = Label("0 B/s", 22, Brushes.White);
            up = Label("0 B/s", 22, Brushes.White);
            var downBox = new StackPanel();
            downBox.Children.Add(Label("↓ 下载", 11, downBrush));
            downBox.Children.Add(down);
            var upBox = new StackPanel();
            upBox.Children.Add(Label("↑ 上传", 11, upBrush));
            upBox.Children.Add(up);
            Grid.SetColumn(upBox, 1);
            rates.Children.Add(downBox);
            rates.Children.Add(upBox);
            root.Children.Add(rates);

            // Points come normalised (x = sample index, y = 0..1 from the top), so the lines are
            // drawn on a History-1 × 1 canvas that the Viewbox stretches over the strip.
            var canvas = new Canvas { Width = NetMeter.History - 1, Height = 1, ClipToBounds = true };
            // A thickness of 0.05 is in canvas units, which the Viewbox scales along with the
            // points.
            downLine = new Polyline { Stroke = downBrush, StrokeThickness = 0.05, StrokeLineJoin = PenLineJoin.Round };
            upLine = new Polyline { Stroke = upBrush, StrokeThickness = 0.05, StrokeLineJoin = PenLineJoin.Round };
            canvas.Children.Add(downLine);
            canvas.Children.Add(upLine);
            root.Children.Add(new Border
            {
                Height = 40, Margin = new Thickness(0, 8, 0, 6), Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                CornerRadius = new CornerRadius(6), Child = new Viewbox { Stretch = Stretch.Fill, Child = canvas }
            });
            total = Label("", 11.5, Dim);
            root.Children.Add(total);
            Body.Children.Add(root);

            // A changed adapter set would otherwise show up as one huge jump.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetwork;
            sampler = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            sampler.Tick += OnTick;
            sampler.Start();
            Render();
        }
        private void OnNetwork(object s, EventArgs e)
        {
            // Posts the reset to the UI thread, where Sample also touches the meter.
            try { Dispatcher.BeginInvoke(new Action(() => { meter.ResetBaseline(); })); } catch { } // never block inside the network-change notification.
        }
        /// <summary>
        /// Saves on close so up to a minute of unsaved totals is not lost.
        /// </summary>
        protected override void OnWidgetClosed() { sampler.Stop(); System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetwork; Save(); }
        private void Save() { ToolStore.Save("netspeed", meter.Snapshot()); lastSave = DateTime.UtcNow; }
        internal void Sample()
        {
            long[] values = Source();
            // Clearing the baseline makes the next successful read start fresh, so traffic during
            // the gap is not counted as a single jump.
            if (values == null) { meter.ResetBaseline(); return; }
            meter.Update(Now(), values[0], values[1]);
            // Saves at most once a minute here; closing the widget and resetting the totals also
            // save.
            if ((DateTime.UtcNow - lastSave).TotalSeconds >= 60) Save();
            // Data still accumulates while the widget is hidden or collapsed; only drawing is
            // skipped.
            if (IsVisible && !State.Collapsed) Render();
        }
        private static PointCollection Points(IEnumerable<double> values, double max)
        {
            var items = values.ToList(); var points = new PointCollection();
            // With fewer than two samples it draws a flat line along the bottom.
            if (items.Count < 2) { points.Add(new Point(0, 1)); points.Add(new Point(1, 1)); return points; }
            // The y axis is inverted, so a value at max sits at the top (0) and zero sits at the
            // bottom (1).
            for (int i = 0; i < items.Count; i++) points.Add(new Point(i, 1 - Math.Min(1, items[i] / max)));
            return points;
        }
        private void Render()
        {
            down.Text = NetMeter.Speed(meter.DownSpeed); up.Text = NetMeter.Speed(meter.UpSpeed);
            // The scale floor is 64 KiB/s; otherwise it adds 15% headroom, so a peak of 1000000
            // B/s gives a max of 1150000.
            double max = Math.Max(65536, Math.Max(meter.Down.DefaultIfEmpty(0).Max(), meter.Up.DefaultIfEmpty(0).Max()) * 1.15);
            downLine.Points = Points(meter.Down, max); upLine.Points = Points(meter.Up, max);
            total.Text = "今日  ↓ " + NetMeter.Bytes(meter.TodayDown) + "   ↑ " + NetMeter.Bytes(meter.TodayUp);
        }
        private void ResetToday()
        {
            // Only the daily totals are cleared; current speeds and history stay.
            meter.TodayDown = 0; meter.TodayUp = 0;
            Save();
            Render();
        }
        private void OnTick(object s, EventArgs e) { Sample(); }
    }
}
