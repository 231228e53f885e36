/*
 * Checks two defaults and proportional scaling on the clock: it reuses an open clock or creates
 * one, applies SetScale with 1.5, 9, 0.1 and 1, and compares ActualWidth and ContentScale. Width
 * is expected to stay at the layout size while ActualWidth grows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using static ClearDesk.Program;

namespace ClearDesk
{
    // Self-tests for 2.0.5: top taskbar auto-hide off by default, proportional widget scaling
    // (clamped, resettable; organizers / Dock keep their own sizing).
    static class V205Tests
    {
        public static async Task Run(Action<bool, string> check)
        {
            check(!new Settings().TopTaskbarAutoHide && new BoxData().Scale == 1, "2.0.5: top taskbar auto-hide off by default; widgets start at 100%");
            var clock = OpenWindows.OfType<ClockWindow>().FirstOrDefault(w => !w.WasClosed) ?? NewWidget("clock", PlaceMode.Default, false);
            await Task.Delay(600);
            check(clock != null && clock.Scalable, "clock widget supports proportional resizing");
            // Returns early so later steps do not dereference null; the failure is already
            // reported.
            if (clock == null) return;
            double baseW = clock.Width, baseActual = clock.ActualWidth;
            clock.SetScale(1.5, false);
            clock.UpdateLayout();
            await Task.Delay(250);
            // At 150 %, a 200-wide clock should become about 300 wide (within 3), while Width
            // keeps its layout value.
            check(Math.Abs(clock.ActualWidth - baseActual * 1.5) < 3 && Math.Abs(clock.Width - baseW) < .01, "scale 150% enlarges the window while keeping the layout size (" + baseActual + " -> " + clock.ActualWidth + ")");
            clock.SetScale(9, false);
            // 9 is clamped to 4, and in the next step 0.1 is clamped to 0.6.
            check(Math.Abs(clock.ContentScale - 4) < .001, "scale is clamped to the maximum");
            clock.SetScale(.1, false);
            check(Math.Abs(clock.ContentScale - .6) < .001, "scale is clamped to the minimum");
            clock.SetScale(1, false);
            clock.UpdateLayout();
            await Task.Delay(250);
            // Scale 1 must bring ActualWidth back to within 3 of the starting width.
            check(Math.Abs(clock.ActualWidth - baseActual) < 3, "reset returns to the original size");
            check(clock.ContextMenu.Items.OfType<System.Windows.Controls.MenuItem>().Any(m => Equals(m.Tag, "size")), "widget menu has 恢复默认大小");
            check(!OpenWindows.OfType<OrganizerWindow>().Any(o => o.Scalable) && !OpenWindows.OfType<DockWindow>().Any(d => d.Scalable), "收纳格 / Dock keep their own sizing");
        }
    }
}
