using System;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ClearDesk {
    /// <summary>The program's icon for WPF windows, read once from the embedded ClearDesk.AppIcon.ico.</summary>
    internal static class AppBrand {
        static BitmapSource icon;

        /// <summary>The largest frame of the embedded icon, so windows and the settings logo stay sharp at any scale.</summary>
        internal static BitmapSource Icon {
            get {
                if (icon != null) return icon;
                using (var s = typeof(AppBrand).Assembly.GetManifestResourceStream("ClearDesk.AppIcon.ico")) {
                    var decoder = new IconBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    var frame = decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
                    frame.Freeze();
                    return icon = frame;
                }
            }
        }
    }
}
