/*
 * Checks the 快捷控制 widget. Rules feeds fixed values to QuickLogic formatters and to catalog and
 * manager lookups. Run opens the real widget through NewWidget, waits for system reads, and
 * compares its text with the live volume state. It then writes a preview PNG on a gradient
 * background and closes the widget through WidgetManager. Every result goes to the check callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static ClearDesk.Program;

namespace ClearDesk
{
    // 2.0.4 self-tests: 快捷控制 formatting rules, the widget catalog entry, and a live QuickControlWindow
    // (spec + preview snapshot; the window hides and frees its listeners on close).
    static class V204Tests
    {
        public static void Rules(Action<bool, string> check)
        {
            // The glyph strings are compared as they stand: mute with a nonzero level, zero level
            // unmuted, and half level unmuted each give a different glyph.
            check(QuickLogic.VolumeGlyph(0.5, true) == "\uE74F" && QuickLogic.VolumeGlyph(0, false) == "\uE992"
                && QuickLogic.VolumeGlyph(0.5, false) == "\uE767", "quick: volume glyph follows level and mute");
            // 0.456 rounds to 46%, while 1.2 and -1 clamp to 100% and 0%.
            check(QuickLogic.Percent(0.456) == "46%" && QuickLogic.Percent(1.2) == "100%"
                && QuickLogic.Percent(-1) == "0%", "quick: volume percent is clamped and rounded");
            // With a name and bars, the text is name · bars/5. Without a name it reads connected
            // or not connected. Off gives 已关闭 even when a name and bars are passed.
            check(QuickLogic.WifiText(RadioView.On, true, "Home-5G", 4) == "Home-5G · 4/5"
                && QuickLogic.WifiText(RadioView.On, true) == "已连接"
                && QuickLogic.WifiText(RadioView.On, false) == "未连接"
                && QuickLogic.WifiText(RadioView.Off, true, "x", 3) == "已关闭", "quick: WLAN status text");
            check(QuickLogic.WifiText(RadioView.Denied, false).Contains("隐私设置")
                && QuickLogic.BluetoothText(RadioView.Missing, 0).Contains("未找到蓝牙"), "quick: denied / missing radios explain themselves");
            // A count of 0 and a count of 2 give different texts while on. Off ignores the count.
            check(QuickLogic.BluetoothText(RadioView.On, 0) == "已开启 · 无设备连接" && QuickLogic.BluetoothText(RadioView.On, 2) == "已连接 2 个设备"
                && QuickLogic.BluetoothText(RadioView.Off, 2) == "已关闭", "quick: Bluetooth status text");
            check(QuickLogic.WifiGlyph(true, 1) == "\uE872" && QuickLogic.WifiGlyph(true, 5) == "\uE701", "quick: WLAN glyph follows signal bars");
            // "quick" must be known to the catalog, listed as a singleton, and named 快捷控制.
            check(WidgetCatalog.IsKnown("quick") && WidgetManager.Singletons.Contains("quick")
                && WidgetManager.KindName("quick") == "快捷控制", "quick: listed in 新建组件 catalog and 组件管理");
            check(!new Settings().QuickControls, "quick: off by default");
        }

        public static async Task Run(Action<bool, string> check)
        {
            var window = (QuickControlWindow)NewWidget("quick", PlaceMode.Default, false);
            // The 2.5 s wait gives the first volume and radio reads time to arrive before their
            // text is checked.
            await Task.Delay(2500); // let the first volume / radio reads land
            check(window != null && window.IsVisible && S.QuickControls, "新建组件 → 快捷控制 opens the widget");
            // A second NewWidget call must return the same window object.
            check(ReferenceEquals(NewWidget("quick", PlaceMode.Default, false), window), "快捷控制 is single-instance");
            // Real default output device: the volume and its name come from the system.
            var vol = window.TestVolume;
            // && binds tighter than ||, so this passes on (静音 and Muted) or on text equal to
            // Percent of the live level.
            if (vol != null && vol.Available)
                check(window.TestVolumeText == "静音" && vol.Muted || window.TestVolumeText == QuickLogic.Percent(vol.Level),
                    "volume shows the default device's real level (" + window.TestVolumeText + ")");
            else check(window.TestVolumeText == "—", "without an output device the volume reads —");
            // Passes once the device name is non-empty and no longer shows the 正在读取 placeholder.
            check(!string.IsNullOrEmpty(window.TestDeviceText) && !window.TestDeviceText.StartsWith("正在读取"), "output device name is shown: " + window.TestDeviceText);
            check(window.TestWifiText != "读取中…" && window.TestBluetoothText != "读取中…", "radios resolve their state: " + window.TestWifiText + " / " + window.TestBluetoothText);
            check(window.ContextMenu.Items.OfType<System.Windows.Controls.MenuItem>().Any(m => Equals(m.Header, "材质设置"))
                && window.TestLockItem != null, "快捷控制 has the usual material / lock menu");
            var entry = WidgetManager.List().Single(e => e.Kind == "quick");
            check(entry.Visible && entry.Name == "快捷控制", "组件管理 lists 快捷控制 as 显示中");
            // Preview snapshot on the usual desktop-like gradient background.
            var element = (FrameworkElement)window.Content;
            element.UpdateLayout();
            const int margin = 20;
            // Adds 20 on every side: content 300 × 120 gives a 340 × 160 image.
            int w = (int)Math.Ceiling(element.ActualWidth) + margin * 2, h = (int)Math.Ceiling(element.ActualHeight) + margin * 2;
            var visual = new DrawingVisual();
            using (var cx = visual.RenderOpen())
            {
                // The background fills the whole image with a 35° gradient. The widget's content
                // is then drawn over it through a VisualBrush, offset by the margin.
                cx.DrawRectangle(new LinearGradientBrush(Color.FromRgb(38, 58, 96), Color.FromRgb(86, 62, 110), 35), null, new Rect(0, 0, w, h));
                cx.DrawRectangle(new VisualBrush(element), null, new Rect(margin, margin, element.ActualWidth, element.ActualHeight));
            }
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            Directory.CreateDirectory(Path.Combine(Base, "preview"));
            using (var stream = File.Create(Path.Combine(Base, "preview", "quick-controls.png"))) png.Save(stream);
            // Closing hides the widget and frees the volume/radio listeners (the window object stays).
            WidgetManager.SetVisible(entry, false);
            await Task.Delay(100);
            // Closing sets WasClosed and clears S.QuickControls.
            check(window.WasClosed && !S.QuickControls, "关闭 hides 快捷控制 and releases its listeners");
        }
    }
}
