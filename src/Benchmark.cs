using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Media;

namespace ClearDesk
{
    /// <summary>
    /// Measures the resident program with its saved widgets: composition intervals over 5 seconds
    /// of idle desktop, then memory before and after a trim. Writes benchmark.json beside the app,
    /// and then quits.
    /// </summary>
    internal static class Benchmark
    {
        public static async void Start()
        {
            try
            {
                // Widgets are created at idle priority, so the measurement starts once they are up.
                await Task.Delay(1500);
                var watch = Stopwatch.StartNew();
                var intervals = new List<double>();
                double previous = -1;
                EventHandler onFrame = (s, e) =>
                {
                    double now = watch.Elapsed.TotalMilliseconds;
                    if (previous >= 0) intervals.Add(now - previous);
                    previous = now;
                };
                CompositionTarget.Rendering += onFrame;
                await Task.Delay(5000);
                CompositionTarget.Rendering -= onFrame;
                var ordered = intervals.OrderBy(x => x).ToList();
                var process = Process.GetCurrentProcess();
                long before = process.WorkingSet64;
                MemoryTrim.Trim();
                process.Refresh();
                File.WriteAllText(Path.Combine(Program.Base, "benchmark.json"),
                    new JavaScriptSerializer().Serialize(new
                    {
                        widgets = Program.OpenWindows.Select(w => w.ExportName).ToArray(),
                        frames = ordered.Count,
                        medianCompositionIntervalMilliseconds = ordered.Count == 0 ? 0 : ordered[ordered.Count / 2],
                        p95CompositionIntervalMilliseconds = ordered.Count == 0 ? 0 : ordered[(int)((ordered.Count - 1) * 0.95)],
                        maximumCompositionIntervalMilliseconds = ordered.Count == 0 ? 0 : ordered.Max(),
                        workingSetBytes = before,
                        workingSetAfterTrimBytes = process.WorkingSet64,
                        managedBytes = GC.GetTotalMemory(false),
                        limitation = "WPF rendering callbacks with the saved widgets; not monitor FPS or input latency."
                    }));
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Program.Base, "benchmark.json"), ex.ToString());
                Environment.ExitCode = 1;
            }
            finally
            {
                Program.Quit();
            }
        }
    }
}
