using System;

namespace ClearDesk
{
    /// <summary>
    /// Glyphs and status texts of the quick controls (Segoe MDL2 code points, Chinese labels). Plain
    /// strings and numbers only, so the rules run without a window.
    /// </summary>
    internal static class QuickLogic
    {
        /// <summary>
        /// Mute wins at any level; otherwise silent, one wave below half, full speaker from half up
        /// (the same steps as the speaker drawing of the volume row).
        /// </summary>
        internal static string VolumeGlyph(double level, bool muted)
        {
            if (muted) return "\uE74F";
            if (level <= 0.001) return "\uE992";
            return level < 0.5 ? "\uE993" : "\uE767";
        }

        /// <summary>0..1 as a whole percentage, clamped: 0.456 gives "46%", 1.2 gives "100%".</summary>
        internal static string Percent(double level)
        {
            double v = Math.Max(0, Math.Min(1, level));
            return (int)Math.Round(v * 100, MidpointRounding.AwayFromZero) + "%";
        }

        /// <summary>
        /// Windows reports 0..5 signal bars; the glyph has four steps (Wifi1..Wifi3, full). Without
        /// bars (radio off or not connected) the plain WLAN glyph is shown; the tile dims it when off.
        /// </summary>
        internal static string WifiGlyph(bool on, int? bars)
        {
            if (!on || bars == null) return "\uE701";
            int b = bars.Value;
            if (b >= 5) return "\uE701";
            if (b >= 3) return "\uE874";
            return b == 2 ? "\uE873" : "\uE872";
        }

        internal static string WifiText(RadioView view, bool connected, string ssid = null, int? bars = null)
        {
            switch (view)
            {
                case RadioView.On:
                    if (!connected) return "未连接";
                    if (string.IsNullOrEmpty(ssid)) return "已连接";
                    return bars == null ? ssid : ssid + " · " + Bars(bars.Value) + "/5";
                case RadioView.Off: return "已关闭";
                default: return Common(view, "WLAN");
            }
        }

        internal static string SignalText(int? bars)
        {
            return bars == null ? "信号未知" : "信号 " + Bars(bars.Value) + "/5";
        }

        internal static string BluetoothText(RadioView view, int connected)
        {
            switch (view)
            {
                case RadioView.On: return connected > 0 ? "已连接 " + connected + " 个设备" : "已开启 · 无设备连接";
                case RadioView.Off: return "已关闭";
                default: return Common(view, "蓝牙");
            }
        }

        // The states both radios word alike.
        static string Common(RadioView view, string name)
        {
            switch (view)
            {
                case RadioView.Denied: return "无权控制 · 请在隐私设置中允许";
                case RadioView.Missing: return "未找到" + name + "适配器";
                case RadioView.Disabled: return "已被硬件开关或系统禁用";
                default: return "读取中…";
            }
        }

        static int Bars(int bars) { return Math.Max(0, Math.Min(5, bars)); }
    }
}
