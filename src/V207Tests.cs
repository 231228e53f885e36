/*
 * Runs the 2.0.7 regression checks in order and passes each outcome and message to the check
 * callback. It takes an open weather widget or creates one, and unlocks it for the duration. It
 * then drives the widget through SetCustomSize, ResetSize, a simulated legacy Scale and the
 * WidgetManager reset, reading ContentScale, ExtraWidth and ExtraHeight after each step. Each step
 * starts from the size the previous one left, so reordering them changes what is measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Web.Script.Serialization;
using Color = System.Windows.Media.Color;

namespace ClearDesk
{
    /// <summary>Desk 2.0.7: free per-axis widget resizing, size reset from 组件管理 and the
    /// right-click menu, and layouts (forecast, lyrics) that fill larger widgets.</summary>
    internal static class V207Tests
    {
        public static async Task Run(Action<bool, string> check)
        {
            // 2.0.7: resizing is a custom size, independent per axis
            var empty = new BoxData();
            // A newly created BoxData is expected to have zero in both custom axes.
            check(empty.CustomW == 0 && empty.CustomH == 0, "2.0.7: widgets start without a custom size");

            // Reuses the first weather window that has not been closed, and creates one only when
            // there is none.
            GlassWindow w = Program.OpenWindows.OfType<WeatherWindow>()
                .FirstOrDefault(x => !x.WasClosed)
                ?? Program.NewWidget("weather", PlaceMode.Default, false);
            // Gives a newly created window time to show and lay out before it is measured.
            await Task.Delay(600);
            check(w != null && w.Scalable, "weather supports free resizing");
            if (w == null) return;

            // Resizing runs unlocked; the original lock state is kept so it can be put back once
            // the size checks finish.
            bool wasLocked = w.TestState.Locked;
            if (wasLocked) w.SetLocked(false);
            double bw = w.DefaultWidth, bh = w.DefaultHeight;
            // width is independent of height now (custom-size system)
            w.SetCustomSize(bw * 1.5, bh); w.UpdateLayout();
            await Task.Delay(200);
            // Example: with a default width of 300, the widget should measure 450 wide and keep
            // its default height, each within 3 pixels.
            check(Math.Abs(w.ActualWidth - bw * 1.5) < 3 && Math.Abs(w.ActualHeight - bh) < 3,
                "width and height are independent (" + w.ActualWidth + "×" + w.ActualHeight + ")");
            // A width-only change should keep ContentScale at 1, hand the added half of the width
            // to ExtraWidth and leave ExtraHeight near zero.
            check(Math.Abs(w.ContentScale - 1.0) < 0.001 && w.ExtraWidth > bw * 0.4 && w.ExtraHeight < 1,
                "width-only resize re-flows instead of scaling");
            w.SetCustomSize(bw, bh * 1.6); w.UpdateLayout();
            check(Math.Abs(w.ContentScale - 1.0) < 0.001 && w.ExtraHeight > bh * 0.5,
                "height-only resize gives extra room to the layout");

            // 2.0.7: the layout complements the space (forecast, more hours, more lyrics)
            var ww = w as WeatherWindow;
            // ForecastFor is checked on its own. Zero for both arguments gives no days, 120 in the
            // second gives at least three, adding 200 in the first gives more, and 900 for both
            // caps at seven.
            check(WeatherWindow.ForecastFor(0, 0) == 0 && WeatherWindow.ForecastFor(0, 120) >= 3
                  && WeatherWindow.ForecastFor(200, 120) > WeatherWindow.ForecastFor(0, 120)
                  && WeatherWindow.ForecastFor(900, 900) == 7,
                "weather shows more forecast days when larger");
            if (ww != null)
            {
                var r = new WeatherReading
                {
                    City = "测试",
                    Days = Enumerable.Range(0, 7).Select(i => new ForecastDay
                        { Date = DateTime.Today.AddDays(i), Code = i, Max = 20 + i, Min = 10 }).ToList()
                };
                // A seven-day reading gives the forecast row data to render at the 1.6× height
                // left by the previous step.
                ww.TestShowReading(r);
                check(ww.TestForecastDays >= 3, "tall weather widget renders the forecast row");
            }

            w.SetCustomSize(bw * 2.0, bh * 1.5);
            // The expected scale is the smaller of the two ratios: width 2.0 and height 1.5 give
            // 1.5.
            check(Math.Abs(w.ContentScale - 1.5) < 0.01, "text scales by the smaller ratio so content never overflows");
            // A 1 × 1 request is expected to clamp to a ContentScale of 0.6 while a custom size is
            // still recorded.
            w.SetCustomSize(1, 1);
            check(Math.Abs(w.ContentScale - 0.6) < 0.001, "minimum size is clamped");
            check(w.HasCustomSize, "custom size is stored");

            // 恢复默认大小
            w.ResetSize(false); w.UpdateLayout();
            check(!w.HasCustomSize && Math.Abs(w.ActualWidth - bw) < 3 && Math.Abs(w.ActualHeight - bh) < 3,
                "恢复默认大小 returns to the default size");

            // a widget saved by 2.0.6 (Scale) migrates to the custom-size system
            w.TestState.Scale = 1.25;
            // After this width assignment, the check expects the Scale of 1.25 to be folded into
            // CustomW = default width × 1.25, with Scale back at 1 and ContentScale at 1.25.
            w.Width = bw;
            check(Math.Abs(w.TestState.Scale - 1) < 0.001
                  && Math.Abs(w.TestState.CustomW - bw * 1.25) < 1
                  && Math.Abs(w.ContentScale - 1.25) < 0.01,
                "old Scale migrates to a custom size");

            // 组件管理 can reset size too (shared with right-click)
            var entry = new WidgetEntry { Kind = "weather", Data = w.TestState };
            // The entry wraps the widget's own TestState object, so the WidgetManager reset acts
            // on the same data the window reads.
            check(WidgetManager.CanResetSize(entry), "组件管理 重置大小 sees the custom size");
            WidgetManager.ResetSize(entry);
            check(!w.HasCustomSize && w.TestState.Scale == 1, "组件管理 重置大小 clears the custom size");

            // the right-click menu has it too
            var mi = w.ContextMenu.Items.OfType<MenuItem>().FirstOrDefault(m => Equals(m.Tag, "size"));
            // The item is located by its Tag "size", and its Header is cast to string before
            // comparison.
            check(mi != null && (string)mi.Header == "恢复默认大小", "right-click menu has 恢复默认大小");

            // Restores the lock removed at the start.
            if (wasLocked) w.SetLocked(true);

            // music: more vertical space → more lyric lines
            var m = Program.OpenWindows.OfType<MusicWindow>().FirstOrDefault(x => !x.WasClosed);
            // Skipped when no music widget is open or lyrics are off in settings.
            if (m != null && Program.S.MusicLyrics)
            {
                m.SetCustomSize(m.DefaultWidth, m.DefaultHeight + 150); m.UpdateLayout();
                check(m.TestLyricsHeight > 200 && m.TestLyricNextLines >= 3,
                    "taller music widget shows more lyric lines (" + m.TestLyricNextLines + ")");
                m.ResetSize(false);
                // After the reset, the lyrics area is expected back at 126 high with one upcoming
                // line.
                check(Math.Abs(m.TestLyricsHeight - 126) < 0.5 && m.TestLyricNextLines == 1,
                    "music lyrics return to default");
            }

            // forecast parsing from real Open-Meteo JSON
            string json = "{\"daily\":{\"time\":[\"2026-10-22\",\"2026-10-23\"],\"weather_code\":[0,61]," +
                          "\"temperature_2m_max\":[22.1,19],\"temperature_2m_min\":[12,11.5]}}";
            // The sample holds two days, so exactly two entries are expected back.
            var daily = WeatherService.Daily(
                new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json));
            check(daily.Count == 2, "forecast parsing reads daily data");
        }
    }
}
