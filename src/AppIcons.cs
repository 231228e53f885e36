using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClearDesk
{
    /// <summary>Everything known about an app that its icon can come from: the executable,
    /// the package id, the name and up to four of its windows.</summary>
    internal sealed class AppIconRequest
    {
        public string Exe;
        public string AppId;
        public string Name;
        public string LaunchPath;
        public IntPtr[] Windows;

        /// <summary>One icon per app: by package id, else by executable (a UWP host's own
        /// executable says nothing about the app, so such an app goes by name).</summary>
        public string CacheKey
        {
            get
            {
                if (!string.IsNullOrEmpty(AppId)) return "appicon:" + AppId.ToLowerInvariant();
                if (!string.IsNullOrEmpty(Exe) && !AppIconLogic.IsHostExe(Exe)) return "appicon:" + Exe.ToLowerInvariant();
                return "appicon:name:" + (Name ?? LaunchPath ?? "").ToLowerInvariant();
            }
        }
    }

    /// <summary>Finds an app's icon. The sources are hooks, so the order can be checked with
    /// fakes: exe → its windows → package → Start menu shortcut → the exe's generic icon.</summary>
    internal static class AppIcons
    {
        [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")] static extern IntPtr GetClassLongPtr64(IntPtr h, int index);
        [DllImport("user32.dll", EntryPoint = "GetClassLongW")] static extern IntPtr GetClassLongPtr32(IntPtr h, int index);
        const uint WM_GETICON = 0x7F, SMTO_ABORTIFHUNG = 2;
        const int ICON_SMALL = 0, ICON_BIG = 1, ICON_SMALL2 = 2, GCLP_HICON = -14, GCLP_HICONSM = -34;

        internal static Func<string, ImageSource> ExeIcon = Native.Icon;
        internal static Func<string, ImageSource> PackageIcon = ShellApps.Icon;
        internal static Func<IntPtr, ImageSource> WindowIcon = ReadWindowIcon;
        internal static Func<AppIconRequest, ImageSource> ShortcutIcon = StartMenuIcon;
        internal static Func<string, bool> IsGenericExe = Native.HasGenericIcon;

        internal static ImageSource Resolve(AppIconRequest request, out string source)
        {
            return Find(request, null, out source);
        }

        /// <summary>Resolve, writing each source tried and what it gave to trace, and saving every
        /// image found into saveDir (--dock-diag).</summary>
        internal static ImageSource Trace(AppIconRequest request, List<string> trace, string saveDir, string name)
        {
            int n = 0;
            string source;
            ImageSource icon = Find(request, (step, image, verdict) =>
            {
                string file = null;
                if (image != null) file = Save(image, saveDir, SafeName(name) + "-" + (++n) + ".png");
                trace.Add("    " + step + "：" + verdict + (file != null ? "  " + file : ""));
            }, out source);
            if (icon != null) trace.Add("    → " + source);
            return icon;
        }

        static ImageSource Find(AppIconRequest r, Action<string, ImageSource, string> note, out string source)
        {
            source = null;
            ImageSource found = null; string from = null;
            Func<string, ImageSource, string, bool> take = (step, image, src) =>
            {
                bool ok = !IsBlank(image);
                if (note != null) note(step, image, image == null ? "无" : ok ? "可用" : "全透明");
                if (ok) { found = image; from = src; }
                return ok;
            };
            IntPtr[] windows = r.Windows ?? new IntPtr[0];
            Func<bool> byWindow = () => windows.Any(w => take("窗口图标 0x" + w.ToInt64().ToString("X"), Ask(WindowIcon, w), "window icon 0x" + w.ToInt64().ToString("X")));
            Func<bool> byPackage = () => !string.IsNullOrEmpty(r.AppId) && take("包图标 " + r.AppId, Ask(PackageIcon, r.AppId), "package icon");
            Func<bool> byShortcut = () => take("开始菜单快捷方式", Ask(ShortcutIcon, r), "Start menu shortcut");
            if (IsHostExe(r.Exe))
            {
                // A UWP host's exe and frame windows show the host, not the app: the package
                // comes first and the exe is never asked.
                if (byPackage() || byShortcut() || byWindow()) { source = from; return found; }
                return null;
            }
            bool hasExe = !string.IsNullOrEmpty(r.Exe);
            if (hasExe)
            {
                ImageSource exe = Ask(ExeIcon, r.Exe);
                // The shell's generic "application" icon is only a last resort.
                bool generic = !IsBlank(exe) && Ask(IsGenericExe, r.Exe);
                if (generic) { if (note != null) note("exe 图标 " + r.Exe, exe, "系统通用图标，留作最后手段"); }
                else if (take("exe 图标 " + r.Exe, exe, "exe icon")) { source = from; return found; }
            }
            if (byWindow() || byPackage() || byShortcut()
                // Asked again rather than kept: a lookup that failed a moment ago may work now.
                || (hasExe && take("exe 图标（通用）" + r.Exe, Ask(ExeIcon, r.Exe), "exe icon (generic)")))
            { source = from; return found; }
            return null;
        }

        /// <summary>A hook that throws counts as one that found nothing.</summary>
        static T Ask<TIn, T>(Func<TIn, T> hook, TIn value)
        {
            try { return hook(value); } catch { return default(T); }
        }

        internal static bool IsHostExe(string exe) { return AppIconLogic.IsHostExe(exe); }

        /// <summary>Null, empty and fully transparent images are blank.</summary>
        internal static bool IsBlank(ImageSource image)
        {
            if (image == null) return true;
            var bitmap = image as BitmapSource;
            if (bitmap == null) return image.Width <= 0 || image.Height <= 0;
            if (bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) return true;
            try
            {
                BitmapSource bgra = bitmap.Format == PixelFormats.Bgra32 || bitmap.Format == PixelFormats.Pbgra32
                    ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
                int stride = bgra.PixelWidth * 4;
                var pixels = new byte[stride * bgra.PixelHeight];
                bgra.CopyPixels(pixels, stride, 0);
                return AppIconLogic.IsBlank(pixels);
            }
            catch { return true; }
        }

        static readonly Color[] Tones =
        {
            Color.FromRgb(0x3B, 0x82, 0xF6), Color.FromRgb(0x10, 0xB9, 0x81), Color.FromRgb(0xF5, 0x9E, 0x0B),
            Color.FromRgb(0xEF, 0x44, 0x44), Color.FromRgb(0x8B, 0x5C, 0xF6), Color.FromRgb(0xEC, 0x48, 0x99),
            Color.FromRgb(0x14, 0xB8, 0xA6), Color.FromRgb(0x64, 0x74, 0x8B),
        };
        static readonly Dictionary<string, ImageSource> letters = new Dictionary<string, ImageSource>();

        /// <summary>A 128 px rounded tile with the name's first letter: what the Dock shows while
        /// an icon cannot be found. Always an image, even for an empty name.</summary>
        internal static ImageSource Letter(string name)
        {
            string glyph = AppIconLogic.Letter(name);
            Color tone = Tones[AppIconLogic.Tone(name, Tones.Length)];
            string key = glyph + "|" + tone;
            ImageSource known;
            if (letters.TryGetValue(key, out known)) return known;
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                var back = new LinearGradientBrush(tone, Color.FromRgb((byte)(tone.R * 0.75), (byte)(tone.G * 0.75), (byte)(tone.B * 0.75)), 90);
                dc.DrawRoundedRectangle(back, null, new Rect(4, 4, 120, 120), 28, 28);
                var text = new FormattedText(glyph, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(new FontFamily("Segoe UI, Microsoft YaHei UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
                    64, Brushes.White, 1.0);
                dc.DrawText(text, new Point((128 - text.Width) / 2, (128 - text.Height) / 2));
            }
            var tile = new RenderTargetBitmap(128, 128, 96, 96, PixelFormats.Pbgra32);
            tile.Render(visual);
            tile.Freeze();
            if (letters.Count >= 256) letters.Clear();
            letters[key] = tile;
            return tile;
        }

        /// <summary>The window's own icon: WM_GETICON (big, then small), else its class icon.</summary>
        static ImageSource ReadWindowIcon(IntPtr window)
        {
            if (window == IntPtr.Zero || !Native.IsWindow(window)) return null;
            IntPtr icon = IntPtr.Zero;
            foreach (int kind in new[] { ICON_BIG, ICON_SMALL2, ICON_SMALL })
            {
                // A hung window is not waited on for more than 200 ms.
                if (Native.SendMessageTimeout(window, WM_GETICON, (IntPtr)kind, IntPtr.Zero, SMTO_ABORTIFHUNG, 200, out icon) != IntPtr.Zero && icon != IntPtr.Zero) break;
                icon = IntPtr.Zero;
            }
            if (icon == IntPtr.Zero) icon = ClassLong(window, GCLP_HICON);
            if (icon == IntPtr.Zero) icon = ClassLong(window, GCLP_HICONSM);
            if (icon == IntPtr.Zero) return null;
            // The icon belongs to the window and is not destroyed here.
            BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }

        static IntPtr ClassLong(IntPtr window, int index)
        {
            return IntPtr.Size == 8 ? GetClassLongPtr64(window, index) : GetClassLongPtr32(window, index);
        }

        static readonly object linkGate = new object();
        static List<KeyValuePair<string, AppIdentity>> links;
        static DateTime linksAt;

        /// <summary>The icon of a Start menu shortcut to the app: one that resolves to the same
        /// identity, or one named like the app.</summary>
        static ImageSource StartMenuIcon(AppIconRequest r)
        {
            var want = new AppIdentity { Exe = string.IsNullOrEmpty(r.Exe) ? null : AppIdentity.Normalize(r.Exe), AppId = r.AppId };
            string name = string.IsNullOrWhiteSpace(r.Name) ? null : r.Name.Trim();
            foreach (var link in StartMenu())
            {
                if (!AppIdentity.Matches(link.Value, want) &&
                    !(name != null && string.Equals(Path.GetFileNameWithoutExtension(link.Key), name, StringComparison.OrdinalIgnoreCase))) continue;
                ImageSource icon = Native.Icon(link.Key);
                if (!IsBlank(icon)) return icon;
            }
            return null;
        }

        /// <summary>Every Start menu shortcut with its identity, read again after five minutes.</summary>
        static List<KeyValuePair<string, AppIdentity>> StartMenu()
        {
            lock (linkGate)
            {
                if (links != null && DateTime.UtcNow - linksAt < TimeSpan.FromMinutes(5)) return links;
                var found = new List<KeyValuePair<string, AppIdentity>>();
                foreach (string file in RunningApps.StartMenuLinks()) found.Add(new KeyValuePair<string, AppIdentity>(file, ShellIdentity.Resolve(file)));
                links = found; linksAt = DateTime.UtcNow;
                return links;
            }
        }

        static string SafeName(string name)
        {
            string s = string.IsNullOrWhiteSpace(name) ? "app" : name.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        static string Save(ImageSource image, string dir, string file)
        {
            var bitmap = image as BitmapSource;
            if (bitmap == null) return null;
            try
            {
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, file);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(path)) png.Save(stream);
                return path;
            }
            catch { return null; }
        }
    }
}
