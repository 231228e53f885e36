/*
 * Supports the widgets settings page and widget windows. WidgetLook clamps appearance values,
 * scales content and padding, and stores background images in a folder under file names built from
 * the widget id and a content hash. WidgetManager builds one list entry per saved singleton, tool
 * instance, note and box, and shows, hides, resets, deletes or renames them through Program's
 * settings and open windows. WidgetPlacement clamps new widgets to the work area under the cursor
 * and keeps the most recent cursor position for later placement.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace ClearDesk
{
    // 组件的外观与背景图。
    internal static class WidgetLook
    {
        internal const double MinOpacity = 0.05;
        internal const double MaxDim = 0.85;
        internal const double DefaultDim = 0.25;
        internal const double PadBase = 20;        // 组件内边距（最小值，按缩放增大）
        /// <summary>
        /// 40 MiB, that is 41,943,040 bytes; applied to source files and to re-encoded PNG data
        /// alike.
        /// </summary>
        internal const long MaxBytes = 40L * 1024 * 1024;
        /// <summary>
        /// The first entry is the default that NormalizeFit falls back to.
        /// </summary>
        internal static readonly string[] Fits = { "cover", "contain", "stretch" };
        /// <summary>
        /// Mutable statics read on each TextShadow call, so a change affects only shadows created
        /// afterwards.
        /// </summary>
        internal static double ShadowBlur = 2.5, ShadowOpacity = 0.55;
        internal static RenderingBias ShadowBias = RenderingBias.Quality;

        internal static string FitName(string fit)
        {
            // Any other value, null included, gets the cover label, matching NormalizeFit's
            // fallback.
            if (fit == "contain") return "适应（完整显示）";
            if (fit == "stretch") return "拉伸（铺满）";
            return "填充（裁剪铺满）";
        }
        internal static string NormalizeFit(string fit) { return Fits.Contains(fit) ? fit : Fits[0]; }
        internal static Stretch StretchFor(string fit)
        {
            fit = NormalizeFit(fit);
            if (fit == "contain") return Stretch.Uniform;
            if (fit == "stretch") return Stretch.Fill;
            return Stretch.UniformToFill;
        }
        internal static double ClampOpacity(double v)
        {
            // NaN becomes fully opaque; otherwise the value is clamped, so 0.01 gives 0.05 and 1.3
            // gives 1.
            if (double.IsNaN(v)) return 1;
            return Math.Max(MinOpacity, Math.Min(1.0, v));
        }
        internal static double ClampDim(double v)
        {
            // NaN falls back to the default dim; otherwise the range is 0 to 0.85.
            if (double.IsNaN(v)) return DefaultDim;
            return Math.Max(0, Math.Min(MaxDim, v));
        }

        // 内容随组件缩放：内容区放大时内容一起放大，变小时同比缩小。
        // 按「当前区域/设计尺寸」取较小者，保证缩放后仍完整落在区域内；
        // 下限防止内容被缩到不可读，上限防止放得过大撑满整块桌面。
        internal static double ContentScale(double width, double height, double baseWidth, double baseHeight,
            double min, double max)
        {
            if (baseWidth <= 0 || baseHeight <= 0 || double.IsNaN(width) || double.IsNaN(height)) return 1;
            // Example: a 300 x 200 area with a 200 x 200 design gives min(1.5, 1.0) = 1.0, so the
            // content still fits the shorter side.
            double factor = Math.Min(width / baseWidth, height / baseHeight);
            if (double.IsNaN(factor) || factor <= 0) return 1;
            return Math.Max(min, Math.Min(max, factor));
        }

        // 按多出的宽高相对基础尺寸的比例（取较大者）算出倍率：每多一个基础尺寸增加 0.5，
        // 限制在 1 到 2 之间。
        internal static double EdgeFactor(double extraWidth, double extraHeight, double baseWidth, double baseHeight)
        {
            if (baseWidth <= 0 || baseHeight <= 0) return 1;
            // Negative extras count as zero. Example: 100 extra width on a base of 200 gives 1 +
            // 0.5 × 0.5 = 1.25; 600 extra gives 2.5, capped to 2.
            double ratio = Math.Max(Math.Max(0, extraWidth) / baseWidth,
                Math.Max(0, extraHeight) / baseHeight);
            return Math.Max(1, Math.Min(2, 1 + ratio * 0.5));
        }

        // 内边距 = 基础值 × 倍率（限制在 1 到 2 之间），取到 0.5 的整数倍。
        internal static double Pad(double edgeFactor)
        {
            // Example: factor 1.23 gives 24.6, doubled to 49.2, rounded to 49, halved to 24.5.
            return Math.Round(PadBase * Math.Max(1, Math.Min(2, edgeFactor)) * 2) / 2;
        }

        // 上下间距随区域高度增加，降低长条组件的拥挤感。
        internal static double Gap(double baseGap, double extraHeight, double baseHeight, double maxFactor = 3.0)
        {
            if (baseHeight <= 0) return baseGap;
            // Example: base gap 8 with 50 extra on a base height of 100 gives 8 × 1.6 = 12.8; the
            // multiplier never exceeds maxFactor.
            return baseGap * Math.Max(1, Math.Min(maxFactor,
                1 + Math.Max(0, extraHeight) / baseHeight * 1.2));
        }

        internal static string Folder { get { return Path.Combine(ToolStore.Root, "backgrounds"); } }

        // 只有落在背景文件夹内的路径才算本程序保存的背景图，删除前必须先经过这个判断。
        internal static bool IsStored(string path)
        {
            try
            {
                // The trailing separator keeps a sibling folder whose name merely starts with
                // "backgrounds" from matching. GetFullPath resolves ".." segments first, and a
                // null path becomes "", which throws and so returns false.
                string root = Path.GetFullPath(Folder).TrimEnd('\\') + "\\";
                return Path.GetFullPath(path ?? "").StartsWith(root,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string SafeId(string id)
        {
            // Each invalid file-name character becomes '_'. A null id becomes "w" on the first
            // pass, since the invalid-character list is not empty. The result is cut to 36
            // characters.
            foreach (char c in Path.GetInvalidFileNameChars()) id = (id ?? "w").Replace(c, '_');
            return id.Length > 36 ? id.Substring(0, 36) : id;
        }
        private static string Hash(byte[] data)
        {
            // The first 12 lowercase hex digits of the SHA-1 hash, so identical bytes always give
            // the same file name.
            using (var sha = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant().Substring(0, 12);
        }

        internal static string CopyIn(string widgetId, string source)
        {
            try
            {
                // Rejected in order: a name AlbumLogic.IsImage does not accept, a missing file, an
                // empty or oversized file, then bytes that fail to decode. Each case returns null;
                // exceptions are logged and also return null.
                if (!AlbumLogic.IsImage(source) || !File.Exists(source)) return null;
                var info = new FileInfo(source);
                if (info.Length == 0 || info.Length > MaxBytes) return null;
                byte[] data = File.ReadAllBytes(source);
                if (!Decodes(data)) return null;   // 非图片一律不导入，坏图也不提示成功
                // The source's own extension is kept, lowercased.
                return Write(widgetId, data, Path.GetExtension(source).ToLowerInvariant());
            }
            catch (Exception ex) { Program.Log(ex); return null; }
        }

        internal static string CopyIn(string widgetId, BitmapSource bitmap)
        {
            try
            {
                // Pasted or dropped bitmaps are re-encoded as PNG; the size limit applies to the
                // encoded bytes.
                if (bitmap == null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) return null;
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    if (stream.Length > MaxBytes) return null;
                    return Write(widgetId, stream.ToArray(), ".png");
                }
            }
            catch (Exception ex) { Program.Log(ex); return null; }
        }

        private static bool Decodes(byte[] data)
        {
            try
            {
                using (var stream = new MemoryStream(data))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream,
                        BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    // OnLoad forces a real decode while the stream is still open, so truncated
                    // data throws here and counts as not decoding.
                    return decoder.Frames.Count > 0 && decoder.Frames[0].PixelWidth > 0;
                }
            }
            catch { return false; }
        }
        private static string Write(string widgetId, byte[] data, string ext)
        {
            Directory.CreateDirectory(Folder);
            string target = Path.Combine(Folder, SafeId(widgetId) + "-" + Hash(data) + ext);
            string temp = target + ".tmp";
            // The same widget importing the same bytes reuses the existing file instead of writing
            // again.
            if (File.Exists(target)) return target;
            // Writing to a temporary name and then moving it means the target name only ever holds
            // a complete file.
            File.WriteAllBytes(temp, data);
            File.Move(temp, target);
            return target;
        }

        internal static void Remove(string path)
        {
            // Deletes only files that IsStored places inside the background folder; anything else
            // is left alone.
            try { if (IsStored(path) && File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { Program.Log(ex); }
        }
        internal static void Prune(string widgetId, string keep)
        {
            try
            {
                if (!Directory.Exists(Folder)) return;
                // Deletes every file named with this widget's id prefix except keep. The
                // comparison is on the full path as returned by GetFiles, ignoring case, and
                // failures are ignored.
                foreach (string file in Directory.GetFiles(Folder, SafeId(widgetId) + "-*"))
                    if (!string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                        try { File.Delete(file); } catch { }
            }
            catch { }
        }

        // 剪贴板可能被其它程序独占，取图/取文件名不应把设置界面弄崩
        internal static BitmapSource ClipboardImage()
        {
            // Returns null when the clipboard has no image or when reading it throws.
            try { return System.Windows.Clipboard.ContainsImage() ? System.Windows.Clipboard.GetImage() : null; }
            catch { return null; }
        }
        internal static string[] ClipboardFiles()
        {
            try
            {
                // An empty array, never null, when there is no file list or reading fails.
                return System.Windows.Clipboard.ContainsFileDropList()
                    ? System.Windows.Clipboard.GetFileDropList().Cast<string>().ToArray()
                    : new string[0];
            }
            catch { return new string[0]; }
        }

        // 换背景应即时生效：直接读取指定文件，加载后冻结。
        internal static BitmapSource Load(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                int width = 0;
                // Only the first frame's header is read here, with DelayCreation, to learn its
                // width before the full load.
                using (FileStream stream = File.OpenRead(path))
                    width = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation,
                        BitmapCacheOption.None).Frames[0].PixelWidth;
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(path);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // Only the width is set, so the height scales with it: a 4000 × 3000 image decodes
                // at 2400 × 1800.
                if (width > 2400) image.DecodePixelWidth = 2400;    // 大图降采样，省显存
                image.EndInit();
                // Frozen so the image is read-only and can be shared across threads.
                image.Freeze();
                return image;
            }
            catch (Exception ex) { Program.Log(ex); return null; }
        }

        // 拖入组件的数据：文件、图片或 PNG。空数据、纯文本等不改动现有背景。
        internal static bool Droppable(System.Windows.IDataObject d)
        {
            try
            {
                string[] files = d.GetDataPresent(System.Windows.DataFormats.FileDrop)
                    ? d.GetData(System.Windows.DataFormats.FileDrop) as string[] : null;
                // When a file list is present, it alone decides, even if bitmap data is also
                // offered.
                if (files != null)
                    return files.Any(f => AlbumLogic.IsImage(f));
                return d.GetDataPresent(System.Windows.DataFormats.Bitmap)
                    || d.GetDataPresent("PNG");
            }
            catch { return false; }
        }

        internal static BitmapSource BitmapFrom(System.Windows.IDataObject d)
        {
            try
            {
                // Bitmap data is tried before a PNG stream. A file list is never read here.
                if (d.GetDataPresent(System.Windows.DataFormats.Bitmap))
                {
                    var bitmap = d.GetData(System.Windows.DataFormats.Bitmap) as BitmapSource;
                    if (bitmap != null) return bitmap;
                }
                if (d.GetDataPresent("PNG"))
                {
                    var png = d.GetData("PNG") as MemoryStream;
                    if (png != null)
                        return new PngBitmapDecoder(png, BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.OnLoad).Frames[0];
                }
            }
            catch { }
            return null;
        }

        // 给文字加一圈深色投影，没有背景、文字直接落在桌面上时也能看清。
        internal static Effect TextShadow()
        {
            // Each call returns a new effect. Direction 270 with depth 1 puts the shadow one unit
            // straight below the text.
            return new DropShadowEffect
            {
                BlurRadius = ShadowBlur,
                ShadowDepth = 1,
                Direction = 270,
                Opacity = ShadowOpacity,
                Color = System.Windows.Media.Colors.Black,
                RenderingBias = ShadowBias,
            };
        }
    }

    // 组件呈现在设置的「组件」列表里的一行；既可能是背后已有窗口的带窗组件，
    // 也可能是只有一份保存数据、尚未放置也没有窗口的组件。
    internal sealed class WidgetEntry
    {
        public string Kind;              // 组件类型
        public string Id;                // 组件唯一标识
        public string Name;              // 列表中的名称，含同类组件的序号
        public string Detail;            // 位置、内容数等补充信息
        public BoxData Data;             // 背后的保存数据
        public bool Visible;             // 当前是否显示
        /// <summary>
        /// False when there is no saved data.
        /// </summary>
        public bool Locked { get { return Data != null && Data.Locked; } }
        public string Status { get { return WidgetManager.StatusText(Visible, Locked); } }
    }

    // 设置「组件」页的数据来源与操作。约束：
    //   * 删除只移除引用与偏好，绝不触碰被引用的外部文件/文件夹/应用；
    //   * 只隐藏会把窗口关掉，两类来源都不删除任何数据。
    internal static class WidgetManager
    {
        /// <summary>
        /// Sets the order of list rows. Multi-instance tools are expanded into their instances in
        /// List.
        /// </summary>
        internal static readonly string[] Singletons = { "clock", "weather", "music", "calendar", "almanac",
            "performance", "quick", "todo", "countdown", "schedule", "clipboard", "netspeed", "launcher",
            "album", "sunair", "folder", "battery" };

        // 类型名，取自 WidgetCatalog；找不到时原样返回类型标识。
        internal static string KindName(string kind)
        {
            var hit = WidgetCatalog.Kinds.FirstOrDefault(p => p.Key == kind);
            // With no match, FirstOrDefault yields a default pair whose Value is null, so the kind
            // itself is returned.
            return hit.Value ?? kind;
        }
        internal static string StatusText(bool visible, bool locked)
        {
            // A closed widget shows as closed whether or not it is locked.
            return visible ? (locked ? "已锁定" : "显示中") : "已关闭";
        }

        // 单例是否当前显示；工具类组件交给 ToolWidgets 判断。
        internal static bool SingletonOn(string kind, string id = null)
        {
            var s = Program.S;
            switch (kind)
            {
                case "clock": return s.Clock;
                case "weather": return s.Weather;
                case "music": return s.Music;
                case "calendar": return s.Calendar;
                case "almanac": return s.Almanac;
                case "performance": return s.Performance;
                case "quick": return s.QuickControls;
                default:
                    // Tool kinds are looked up by instance id, falling back to the kind. Kinds
                    // that are not tools count as off.
                    if (ToolWidgets.IsTool(kind)) return ToolWidgets.On(id ?? kind);
                    return false;
            }
        }

        private static void SetSingleton(string kind, bool on, string id = null)
        {
            var s = Program.S;
            switch (kind)
            {
                case "clock": s.Clock = on; break;
                case "weather": s.Weather = on; break;
                case "music": s.Music = on; break;
                case "calendar": s.Calendar = on; break;
                case "almanac": s.Almanac = on; break;
                case "performance": s.Performance = on; break;
                case "quick": s.QuickControls = on; break;
                default:
                    // Kinds that are neither listed nor tools are silently ignored.
                    if (ToolWidgets.IsTool(kind)) ToolWidgets.Set(id ?? kind, on);
                    break;
            }
        }

        // 列表里用便签的首个非空行作预览
        internal static string NotePreview(string text)
        {
            // Example: "\r\n  Buy milk\n" gives "Buy milk". A line longer than 24 characters is
            // cut to 24 and followed by an ellipsis.
            string line = (text ?? "").Replace("\r", "").Split('\n')
                .Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            if (line == null) return "（空白便签）";
            return line.Length > NotePreviewLength ? line.Substring(0, NotePreviewLength) + "…" : line;
        }
        internal const int NotePreviewLength = 24;

        // 收纳格展开后的项目数。桌面开关会并入点在内的整个桌面，
        // 计数必须按同一个集合来算，而不能只统计列表里保存下来的项目。
        internal static int BoxCount(BoxData b)
        {
            IEnumerable<string> all = b.Items;
            if (b.Desktop) all = all.Concat(Program.DesktopItems()).Concat(SystemItems.OnDesktop());
            // Duplicates are merged ignoring case. Example: 3 saved items plus 5 desktop items, 1
            // of them already saved and 1 excluded, count 3 + 5 − 1 − 1 = 6.
            return all.Distinct(StringComparer.OrdinalIgnoreCase).Count(p => !b.Excluded.Contains(p));
        }

        // 组件清单：单例/工具、便签、收纳格都直接从保存数据列出。
        internal static List<WidgetEntry> List()
        {
            var result = new List<WidgetEntry>();
            foreach (string kind in Singletons)
            {
                var ids = ToolWidgets.IsMulti(kind) ? ToolWidgets.Instances(kind) : new List<string>();
                // A kind with no instances, or one that is not multi-instance, gets a single row
                // whose id is the kind itself.
                if (ids.Count == 0) ids.Add(kind);
                foreach (string id in ids)
                {
                    BoxData data;
                    Program.S.Widgets.TryGetValue(id, out data);
                    // A number is appended only from the second instance on, so the first instance
                    // keeps the bare kind name.
                    int n = ToolWidgets.NumberOf(id);
                    result.Add(new WidgetEntry
                    {
                        Kind = kind, Id = id,
                        Name = KindName(kind) + (n > 1 ? " " + n : ""),
                        Data = data,
                        Visible = SingletonOn(kind, id),
                        Detail = data != null ? "位置 " + (int)data.X + ", " + (int)data.Y : "尚未放置到桌面",
                    });
                }
            }
            // The note detail counts characters with line breaks removed.
            foreach (var b in Program.S.Notes)
                result.Add(new WidgetEntry
                {
                    Kind = "note", Id = b.Id, Name = "便签 · " + NotePreview(b.Text), Data = b, Visible = b.Enabled,
                    Detail = b.Text == null || b.Text.Replace("\r", "").Replace("\n", "").Length == 0
                        ? "空白" : b.Text.Replace("\r", "").Replace("\n", "").Length + " 字",
                });
            foreach (var b in Program.S.Boxes)
                result.Add(new WidgetEntry
                {
                    Kind = "box", Id = b.Id, Name = b.Title, Data = b, Visible = b.Enabled,
                    Detail = BoxCount(b) + " 个项目" + (b.Desktop ? " · 含桌面项目" : ""),
                });
            return result;
        }

        internal static GlassWindow Window(WidgetEntry e)
        {
            // Matches by ExportName against the entry id and skips windows already closed. Returns
            // null when none is open.
            return Program.OpenWindows.FirstOrDefault(w => !w.WasClosed && w.ExportName == e.Id);
        }

        // 显示：便签/收纳格必须真的开一个新窗口，不能只改 Enabled 标志——
        // 否则磁盘上标着显示，运行中却不存在，下一次退出还会写回「没显示」。
        internal static void SetVisible(WidgetEntry e, bool visible)
        {
            GlassWindow existing = Window(e);
            if (e.Kind == "note" || e.Kind == "box")
            {
                // Saved before any window is opened or closed.
                e.Data.Enabled = visible;
                // A box being shown is expanded and given a height of at least 170.
                if (visible && e.Kind == "box") { e.Data.Collapsed = false; e.Data.Height = Math.Max(170, e.Data.Height); }
                Program.Save();
                if (visible && existing == null)
                {
                    GlassWindow win = e.Kind == "note" ? (GlassWindow)new NoteWindow(e.Data) : new OrganizerWindow(e.Data);
                    Program.AddWindow(win);
                }
                if (!visible && existing != null) existing.Close();
            }
            else if (visible)
            {
                // Singletons and tools are shown by creating the widget anew at the default place.
                Program.NewWidget(e.Id, PlaceMode.Default, true);
            }
            else
            {
                SetSingleton(e.Kind, false, e.Id);
                if (e.Data != null) e.Data.Enabled = false;
                Program.Save();
                if (existing != null) existing.Close();
            }
            // The row is updated last, on every path.
            e.Visible = visible;
        }

        internal static bool CanResetSize(WidgetEntry e)
        {
            // A non-positive scale counts as 1, and differences up to 0.001 are ignored. Notes and
            // boxes never offer a reset.
            return e.Data != null && e.Kind != "note" && e.Kind != "box"
                && (Math.Abs((e.Data.Scale <= 0 ? 1 : e.Data.Scale) - 1) > 0.001
                    || e.Data.CustomW > 0 || e.Data.CustomH > 0);
        }

        internal static void ResetSize(WidgetEntry e)
        {
            if (e.Data == null) return;
            // The saved data is reset first, then any open window, then everything is saved.
            e.Data.Scale = 1; e.Data.CustomW = 0; e.Data.CustomH = 0;
            GlassWindow existing = Window(e);
            if (existing != null) existing.ResetSize(false);
            Program.Save();
        }

        // 未显示的组件先显示出来，再让它的窗口闪烁提示所在位置。
        internal static GlassWindow Locate(WidgetEntry e)
        {
            // Can still return null if no window is found after showing.
            if (!e.Visible) SetVisible(e, true);
            GlassWindow win = Window(e);
            if (win != null) win.Flash();
            return win;
        }

        internal static string ConfirmText(WidgetEntry e)
        {
            if (e.Kind == "note")
            {
                // Note and box branches read e.Data directly, so those entries must have data. The
                // note text reuses Detail for the character count.
                string text = e.Data.Text ?? "";
                return "永久删除这张便签？\n\n"
                    + (string.IsNullOrWhiteSpace(text) ? "这张便签是空白的。"
                        : "便签中的全部文字（" + e.Detail + "，开头为“" + NotePreview(text) + "”）将被删除，无法恢复。")
                    + (e.Data.Images != null && e.Data.Images.Count > 0
                        ? "\n其中的 " + e.Data.Images.Count + " 张图片也会一并删除。" : "")
                    + "\n颜色、位置和尺寸也会一并清除。\n\n若只想暂时隐藏，请改用“关闭”，之后可随时重新显示。";
            }
            if (e.Kind == "box")
            {
                // The count is computed now with BoxCount, so it includes desktop items when the
                // box uses them.
                int n = BoxCount(e.Data);
                return "永久删除收纳格“" + e.Data.Title + "”？\n\n"
                    + "将移除其中 " + n + " 个项目的引用，以及名称、位置、尺寸、材质与视图设置。\n"
                    + "只会删除引用：原文件和文件夹不会被删除，仍保留在原来的位置"
                    + (e.Data.Desktop ? "（桌面上的文件也不受影响）" : "") + "。"
                    + "\n\n若只想暂时隐藏，请改用“关闭”，之后可随时重新显示。";
            }
            return "删除“" + e.Name + "”组件？\n\n"
                + "将从桌面移除它，并清除它保存的位置、尺寸、材质和锁定设置。\n"
                + "以后可通过“新建组件”重新添加（恢复为默认位置）。"
                + "\n\n若只想暂时隐藏，请改用“关闭”，之后可随时重新显示。";
        }

        // 只动引用与偏好，绝不删除文件/文件夹/应用本身
        internal static bool Delete(WidgetEntry e, Func<string, bool> confirm)
        {
            // A null confirm deletes without asking; a false answer returns before anything
            // changes.
            if (confirm != null && !confirm(ConfirmText(e))) return false;
            GlassWindow existing = Window(e);
            if (e.Kind == "note")
            {
                var note = existing as NoteWindow;
                // An open note window carries out its own deletion. Otherwise the note, its images
                // and the settings are handled here.
                if (note != null) note.Delete(false);
                else
                {
                    Program.S.Notes.Remove(e.Data);
                    NoteWindow.DeleteImages(e.Data);
                    Program.Save();
                }
            }
            else if (e.Kind == "box")
            {
                Program.S.Boxes.Remove(e.Data);
                Program.Save();
                if (existing != null) existing.Close();
            }
            else
            {
                // The flag is cleared and the saved data removed and saved before the window
                // closes. Tool data is forgotten last.
                SetSingleton(e.Kind, false, e.Id);
                Program.S.Widgets.Remove(e.Id);
                Program.Save();
                if (existing != null) existing.Close();
                ToolWidgets.ForgetData(e.Id);
            }
            e.Visible = false;
            return true;
        }

        // 收纳格改名；带窗口的就直接改窗口标题，否则只改保存数据
        internal static bool Rename(WidgetEntry e, string name, bool save = false)
        {
            // Only boxes can be renamed, and blank names are refused. The name is trimmed, and
            // nothing is saved unless save is true.
            if (e.Kind != "box" || string.IsNullOrWhiteSpace(name)) return false;
            var win = Window(e) as OrganizerWindow;
            if (win != null) win.SetTitle(name.Trim());
            else e.Data.Title = name.Trim();
            // Read back from the data after the change, whether it went through the window or not.
            e.Name = e.Data.Title;
            if (save) Program.Save();
            return true;
        }
    }

    // 放置新组件的位置计算。纯逻辑：显示器工作区和组件尺寸都以参数给出。
    internal static class WidgetPlacement
    {
        // 把组件放到光标处（可选以光标为中心），并限制在光标所在的工作区内。
        internal static System.Windows.Point Place(System.Windows.Point cursor, Size size,
            IList<Rect> areas, bool centered)
        {
            Rect work = AreaFor(cursor, areas);
            double x = centered ? cursor.X - size.Width / 2 : cursor.X;
            double y = centered ? cursor.Y - size.Height / 2 : cursor.Y;
            // Example: a work area of 0,0 to 1920 × 1040, a cursor at 1900,500 and a 300 × 200
            // widget, not centered, give x = min(1900, 1620) = 1620 and y = 500.
            x = Math.Max(work.Left, Math.Min(x, work.Right - size.Width));
            y = Math.Max(work.Top, Math.Min(y, work.Bottom - size.Height));
            // Applied after the clamp, so an oversized widget starts at the area's left or top
            // edge instead of a negative offset.
            if (size.Width >= work.Width) x = work.Left;      // 组件比显示器宽：左上角对齐，能看到起点
            if (size.Height >= work.Height) y = work.Top;
            return new System.Windows.Point(x, y);
        }

        // 吸附到其它组件后，再按工作区把位置收回，避免吸到屏幕外。
        internal static System.Windows.Point Snap(System.Windows.Point topLeft, Size size,
            IList<Rect> others, IList<Rect> snapAreas, IList<Rect> workAreas)
        {
            SnapResult snapped = MagnetSnap.Snap(new Rect(topLeft, size), others, snapAreas, MagnetSnap.Threshold);
            // The snapped top-left is clamped again without centering, so it moves only if
            // snapping pushed it out of the work area.
            return Place(new System.Windows.Point(snapped.X, snapped.Y), size, workAreas, false);
        }

        internal static System.Windows.Point Compute(System.Windows.Point cursor, Size size,
            IList<Rect> workAreas, IList<Rect> others, IList<Rect> snapAreas, bool snap, bool centered)
        {
            System.Windows.Point placed = Place(cursor, size, workAreas, centered);
            return snap ? Snap(placed, size, others, snapAreas, workAreas) : placed;
        }

        // 多显示器下每块屏幕的布局/缩放可以完全不同：
        // (1) 给定点落在某块工作区内 -> 该工作区；
        // (2) 落在所有工作区之外 -> 与它最近的那块（点到矩形的距离）；
        // (3) 区域为空（未知）-> 退回 1920x1080，保证永远返回非空。
        // 绝不把工作区求并集：并集里两块不相交的区域之间会出现空洞，
        // 一个本来完全可见的组件会被误判成「跨屏」而被拉回。
        internal static Rect AreaFor(System.Windows.Point p, IList<Rect> areas)
        {
            if (areas == null || areas.Count == 0) return new Rect(0, 0, 1920, 1080);   // (3)
            foreach (Rect a in areas) if (a.Contains(p)) return a;                       // (1)
            Func<Rect, double> distSq = delegate(Rect a)
            {
                double dx = Math.Max(Math.Max(a.Left - p.X, 0), p.X - a.Right);
                double dy = Math.Max(Math.Max(a.Top - p.Y, 0), p.Y - a.Bottom);
                return dx * dx + dy * dy;
            };
            // Example: point (2000, 500) with areas spanning 0–1920 and 2100–4020 is 80 from the
            // first and 100 from the second, so the first wins. OrderBy is stable, so ties go to
            // the area listed first.
            return areas.OrderBy(distSq).First();                                        // (2)
        }

        // 最近一次记录的光标位置：单一缓冲、加锁读写，超过 RecentMs 视为过期。
        private static readonly object gate = new object();
        /// <summary>
        /// MinValue marks that nothing is recorded.
        /// </summary>
        private static long lastAt = long.MinValue;
        private static int lastX, lastY;

        internal static long NowMs()
        {
            // Stopwatch ticks divided by ticks per second give a monotonic millisecond clock that
            // ignores wall-clock changes.
            return (long)(System.Diagnostics.Stopwatch.GetTimestamp()
                * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }
        internal static void Record(int x, int y, long atMs)
        {
            // One slot: each call overwrites the previous position.
            lock (gate) { lastX = x; lastY = y; lastAt = atMs; }
        }
        internal static void Forget()
        {
            lock (gate) lastAt = long.MinValue;
        }
        internal static bool TryRecent(long nowMs, out int x, out int y)
        {
            // x and y are filled even when the result is false. Example: recorded at 1000, a query
            // at 31000 is 30000 old and true, and one at 31001 is false; a time before the record
            // is also false.
            lock (gate) { x = lastX; y = lastY; return lastAt != long.MinValue && nowMs - lastAt >= 0 && nowMs - lastAt <= RecentMs; }
        }
        internal const int RecentMs = 30000;

        // 屏幕物理像素 -> WPF 设备无关单位。比例无效时按 1 处理。
        internal static System.Windows.Point ToDip(double px, double py, double scaleX, double scaleY)
        {
            // Example: 1920 pixels at scale 1.5 gives 1280 DIPs; a zero or negative scale leaves
            // the value unchanged.
            return new System.Windows.Point(px / (scaleX <= 0 ? 1 : scaleX), py / (scaleY <= 0 ? 1 : scaleY));
        }
    }
}
