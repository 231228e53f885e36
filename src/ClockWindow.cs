/*
 * Defines two glass desktop widgets that refresh themselves on base-class timers. ClockWindow
 * formats the local time into three text blocks every second. PerformanceWindow samples CPU,
 * memory, network and GPU load on a worker task every two seconds. Each sample compares system
 * counters with the values stored by the previous sample, then writes the results to the tiles
 * back on the UI thread. The stored counters, timestamp and cycle count are shared between the
 * constructor, the worker task and the next sample, so samples must not overlap.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ClearDesk
{
    public class ClockWindow : GlassWindow
    {
        readonly TextBlock time, seconds, date;

        /// <summary>
        /// Large hours and minutes with smaller seconds beside them, and the date and weekday
        /// underneath; refreshed every second while shown.
        /// </summary>
        public ClockWindow()
            : base(Program.Widget("clock", SystemParameters.WorkArea.Right - 370, 60, 350, 180), "时钟", false)
        {
            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            time = Program.Text("", 54, "#F4F6FC");
            time.FontWeight = FontWeights.Light;
            seconds = Program.Text("", 20, "#BBD0E5");
            seconds.VerticalAlignment = VerticalAlignment.Bottom;
            seconds.Margin = new Thickness(6, 0, 0, 12);
            row.Children.Add(time); row.Children.Add(seconds);
            panel.Children.Add(row);
            date = Program.Text("", 13, "#D0D7E1");
            date.TextAlignment = TextAlignment.Center;
            panel.Children.Add(date);
            Body.Children.Add(panel);
            // Called once before the timer starts so the text is not empty during the first
            // second.
            Show(DateTime.Now);
            Tick(1000, () => Show(DateTime.Now));
        }

        void Show(DateTime now)
        {
            time.Text = now.ToString("HH:mm");
            seconds.Text = now.ToString("ss");
            // The date line only changes at midnight, so it is rewritten only when it differs.
            string d = now.ToString("M月d日 dddd", System.Globalization.CultureInfo.GetCultureInfo("zh-CN"));
            if (date.Text != d) date.Text = d;
        }

        protected override void OnResponsive(double extraW, double extraH)
        {
            CenterBody(extraH);
        }
    }

    public class PerformanceWindow : GlassWindow
    {
        TextBlock cpu, gpu, mem, net;
        ProgressBar cp, gp, mp;
        long lastIdle, lastKernel, lastUser, lastRx, lastTx;
        DateTime last = DateTime.UtcNow;
        readonly GpuUsage gpuUsage;
        int cycles;
        /// <summary>
        /// Set while a sample is in progress; the timer keeps firing during the awaited work, and
        /// overlapping samples would race on the stored counters.
        /// </summary>
        bool sampling;

        /// <summary>
        /// Four tiles in two columns (CPU, GPU, memory, network); samples every two seconds and
        /// releases the GPU counters when the window closes.
        /// </summary>
        public PerformanceWindow()
            : base(Program.Widget("performance", 20, 200, 350, 210), "性能", false)
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            cpu = Metric(grid, "CPU", out cp, "#4C9BFF");
            gpu = Metric(grid, "GPU", out gp, "#9AE8BE");
            mem = Metric(grid, "内存", out mp, "#FFC86B");
            net = Metric(grid, "网络", out ProgressBar netBar, "#F2B5AF");
            // The network tile shows two rates, not a share, so its bar is not shown.
            netBar.Visibility = Visibility.Collapsed;
            Body.Children.Add(grid);
            gpuUsage = new GpuUsage();
            Closed += ReleaseGpu;
            Native.GetSystemTimes(out lastIdle, out lastKernel, out lastUser);
            // The counters are read once here, so the first sample measures two seconds rather than
            // everything since boot.
            ReadNet(out lastRx, out lastTx);
            Tick(2000, Update);
        }

        /// <summary>
        /// Adds a labelled tile to the panel and returns its value text, handing back the tile's
        /// 0–100 bar through the out parameter.
        /// </summary>
        TextBlock Metric(Panel p, string name, out ProgressBar bar, string color)
        {
            var c = new StackPanel { Margin = new Thickness(0, 0, 16, 18) };
            c.Children.Add(Program.Text(name, 11, "#D0D7E1"));
            var v = Program.Text("—", 18, "#F4F6FC"); v.Margin = new Thickness(0, 5, 0, 6);
            c.Children.Add(v);
            bar = new ProgressBar
            {
                Minimum = 0, Maximum = 100, Height = 3,
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(color),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(70, 255, 255, 255)),
                BorderThickness = new Thickness(0)
            };
            c.Children.Add(bar);
            p.Children.Add(c);
            return v;
        }

        /// <summary>
        /// Sums IPv4 byte counters over every interface that is up and not loopback; an interface
        /// whose statistics throw is skipped rather than aborting the total.
        /// </summary>
        void ReadNet(out long rx, out long tx)
        {
            rx = 0; tx = 0;
            foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                    || n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                try
                {
                    var ns = n.GetIPv4Statistics();
                    rx += ns.BytesReceived;
                    tx += ns.BytesSent;
                }
                catch { }
            }
        }

        async void Update()
        {
            // Skips the sample while one is already running, after closing, or when the loaded
            // window is hidden or collapsed; before the window loads it still samples.
            if (sampling || WasClosed || (IsLoaded && (!IsVisible || State.Collapsed))) return;
            sampling = true;
            try
            {
                var values = await System.Threading.Tasks.Task.Run(() =>
                {
                    Native.GetSystemTimes(out long idle, out long kernel, out long user);
                    // Kernel time from GetSystemTimes includes idle time, so busy time is total
                    // minus idle: kernel 600, user 400 and idle 500 ticks give 500 of 1000, or
                    // 50%.
                    long total = (kernel - lastKernel) + (user - lastUser);
                    double cpuUsage = total <= 0 ? 0 : Math.Max(0, Math.Min(100, 100.0 * (total - (idle - lastIdle)) / total));
                    lastIdle = idle; lastKernel = kernel; lastUser = user;
                    var mem = new Native.MEMORY { length = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.MEMORY)) };
                    Native.GlobalMemoryStatusEx(ref mem);
                    ReadNet(out long rx, out long tx);
                    // Elapsed time is floored at 0.1 s to avoid dividing by zero, and a negative
                    // byte difference, as when an interface drops out of the sum, counts as 0.
                    double seconds = Math.Max(0.1, (DateTime.UtcNow - last).TotalSeconds);
                    double down = Math.Max(0, rx - lastRx) / seconds, up = Math.Max(0, tx - lastTx) / seconds;
                    lastRx = rx; lastTx = tx; last = DateTime.UtcNow;
                    double g = -1;
                    // Runs on samples 0, 3, 6 and so on, about every six seconds; otherwise g
                    // stays -1, meaning no new GPU value, and a failed read also leaves -1.
                    if (cycles++ % 3 == 0) try { g = gpuUsage.Sample(); } catch { }
                    // Returned in a fixed order that the UI code reads by index: CPU %, memory
                    // load %, used GiB, total GiB (bytes divided by 2^30), download and upload
                    // bytes per second, GPU %.
                    return new[] { cpuUsage, mem.load,
                        (mem.totalPhys - mem.availPhys) / 1073741824.0,
                        mem.totalPhys / 1073741824.0,
                        down, up, g };
                });
                if (WasClosed) return;
                cp.Value = values[0]; cpu.Text = values[0].ToString("0") + "%";
                mp.Value = values[1]; mem.Text = values[1].ToString("0") + "%";
                mem.ToolTip = values[2].ToString("0.0") + " / " + values[3].ToString("0.0") + " GB";
                // With no new GPU value the previous one stays; the placeholder changes to
                // unavailable only if no value has ever been shown.
                if (values[6] >= 0)
                {
                    gp.Value = values[6]; gpu.Text = values[6].ToString("0") + "%";
                }
                else if (gpu.Text == "—")
                {
                    gpu.Text = "不可用";
                }
                net.FontSize = 11;
                net.Text = "↓ " + Rate(values[4]) + "\n↑ " + Rate(values[5]);
            }
            catch (Exception e)
            {
                Program.Log(e);
            }
            finally
            {
                sampling = false;
            }
        }

        /// <summary>
        /// Switches to MB/s above 1 MiB per second: 2097152 gives 2.0 MB/s and 1536 gives 1.5 KB/s.
        /// </summary>
        static string Rate(double n) => n > 1048576 ? (n / 1048576.0).ToString("0.0") + " MB/s" : (n / 1024.0).ToString("0.0") + " KB/s";

        void ReleaseGpu(object sender, EventArgs e)
        {
            gpuUsage.Dispose();
        }
    }
}
