/*
 * Times how the Launchpad window opens over eight trials. Each trial hooks
 * CompositionTarget.Rendering, opens the Launchpad, collects frame intervals for 450 ms, then
 * unhooks, closes the window and waits. The per-trial figures are serialized to
 * popup-benchmark.json under Program.Base. On failure the file gets the exception text instead and
 * the exit code is set to 1. The program quits in both cases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ClearDesk
{
    internal static class PopupBenchmark
    {
        public static async void Start()
        {
            var trials = new List<object>();
            try
            {
                await Task.Delay(700);
                for (var trial = 0; trial < 8; trial++)
                {
                    var watch = Stopwatch.StartNew();
                    var timestamps = new List<double>();
                    var firstFrame = -1.0;
                    var previousFrame = -1.0;
                    var gridSettled = false;
                    // Frames are ignored until a loaded, visible LaunchpadWindow exists. The first
                    // such frame records its time and whether the grid had settled, and each later
                    // frame adds the interval since the previous one.
                    EventHandler onFrame = (s, e) =>
                    {
                        var visible = Program.App.Windows.OfType<LaunchpadWindow>()
                            .FirstOrDefault(w => w.IsLoaded && w.IsVisible);
                        if (visible == null) return;
                        var now = watch.Elapsed.TotalMilliseconds;
                        if (firstFrame < 0) { firstFrame = now; gridSettled = visible.TestGridSettled; }
                        if (previousFrame >= 0) timestamps.Add(now - previousFrame);
                        previousFrame = now;
                    };
                    System.Windows.Media.CompositionTarget.Rendering += onFrame;
                    Program.Launchpad();
                    var pad = Program.App.Windows.OfType<LaunchpadWindow>().First();
                    // This is how long the Launchpad call took to return, measured separately from
                    // when the first frame was rendered.
                    var openElapsed = watch.Elapsed.TotalMilliseconds;
                    await Task.Delay(450);
                    // The handler is removed before the list is sorted, so no further frame can
                    // add to it during the calculation.
                    System.Windows.Media.CompositionTarget.Rendering -= onFrame;
                    var ordered = timestamps.OrderBy(x => x).ToList();
                    // The p95 index is truncated: with 27 intervals it is (26 * 0.95) = 24.7,
                    // which becomes element 24. An empty list reports 0 for both figures.
                    trials.Add(new
                    {
                        trial,
                        showReturnedMilliseconds = openElapsed,
                        firstRenderCompositionPassMilliseconds = firstFrame,
                        gridSettledAtFirstFrame = gridSettled,
                        maximumCompositionIntervalMilliseconds = ordered.Count == 0 ? 0 : ordered.Max(),
                        p95CompositionIntervalMilliseconds = ordered.Count == 0 ? 0 :
                            ordered.ElementAt((int)((ordered.Count - 1) * 0.95))
                    });
                    // The 120 ms pause after closing gives the close time to complete before the
                    // next trial opens another window.
                    pad.Close();
                    await Task.Delay(120);
                }
                File.WriteAllText(Path.Combine(Program.Base, "popup-benchmark.json"),
                    new JavaScriptSerializer().Serialize(new
                    {
                        trials,
                        limitation = "Synthetic WPF rendering callbacks; not monitor FPS or user input latency. " +
                                     "Preview mode, outside-click hook excluded."
                    }));
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Program.Base, "popup-benchmark.json"), ex.ToString());
                Environment.ExitCode = 1;
            }
            finally
            {
                Program.Quit();
            }
        }
    }
}
