using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClearDesk.Monitor
{
    // Tests: what a full-screen or maximized window on this or another monitor does to the Dock,
    // and that every open widget sits on a monitor it can be reached on.
    internal static class V221Tests
    {
        // Pure rules.
        internal static void Rules(Action<bool, string> check)
        {
            var primary = new Native.RECT { L = 0, T = 0, R = 1920, B = 1080 };
            // The 2 px tolerance: a borderless game window 2 px short of each edge still covers
            // the monitor, 3 px short does not.
            check(DesktopVisibility.CoversMonitor(new Native.RECT { L = 2, T = 2, R = 1918, B = 1078 }, primary)
                  && !DesktopVisibility.CoversMonitor(new Native.RECT { L = 3, T = 0, R = 1920, B = 1080 }, primary),
                "2.2.1 monitor: full screen means covering the monitor within 2 px");
            var right = new Native.RECT { L = 1920, T = 0, R = 3840, B = 1080 };
            check(!DesktopVisibility.ShouldHide(right, primary, false, false) && !DesktopVisibility.ShouldHide(right, primary, true, false)
                  && DesktopVisibility.ShouldHide(new Native.RECT { L = 100, T = 100, R = 600, B = 400 }, primary, true, true),
                "2.2.1 monitor: only a full-screen or maximized window on the Dock's own monitor hides it");
        }

        // Live: every open widget's top-left corner lies on one of the current monitors.
        internal static async Task Run(Action<bool, string> check)
        {
            await Task.Yield();
            var lost = Program.OpenWindows.Where(w => w.IsVisible && !PositionGuard.Reachable(new Point(w.Left, w.Top), PositionGuard.Screens(w)))
                .Select(w => w.ExportName).ToList();
            check(lost.Count == 0, "2.2.1 monitor: every open widget is on a monitor" + (lost.Count == 0 ? "" : " (off screen: " + string.Join(", ", lost) + ")"));
        }
    }
}
