/*
 * Keeps a clipboard history in a small WPF tool window. ClipboardHistory holds the list logic: it
 * drops repeats by SHA-1 hash and moves them to the front, caps unpinned entries by count and
 * image bytes, lists pinned entries first, and can encrypt the text entries for saving.
 * ClipboardWindow starts listening for WM_CLIPBOARDUPDATE once its handle exists. Each update
 * restarts a 150 ms timer, and the tick reads the clipboard, filters sensitive copies through
 * ShouldSkip, and adds either text or a PNG-encoded image. Every change goes through Changed,
 * which saves if persistence is on and then rebuilds the clickable rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ClearDesk
{
    // 剪贴板历史 — 纯逻辑（可测）
    internal sealed class ClipboardHistory
    {
        /// <summary>
        /// Newest entries sit at index 0 and Trim removes from the end, so the oldest unpinned
        /// entries are dropped first.
        /// </summary>
        internal readonly List<ClipEntry> Items = new List<ClipEntry>();
        internal bool Paused;
        internal int MaxText = 40;
        internal int MaxImages = 6;
        /// <summary>
        /// Text longer than this is rejected whole, not truncated.
        /// </summary>
        internal int MaxChars = 20000;
        internal int MaxImageBytes = 4 * 1024 * 1024;
        /// <summary>
        /// This budget is checked against the sum over all image entries, pinned ones included.
        /// </summary>
        internal int MaxTotalImageBytes = 16 * 1024 * 1024;

        // 不该被记录的敏感复制：密码管理器格式 / 明确标记「不进剪贴板历史」
        static readonly string[] ExcludeFormats =
        {
            "ExcludeClipboardContentFromMonitorProcessing",
            "Clipboard Viewer Ignore",
            "x-kde-passwordManagerHint"
        };
        /// <summary>
        /// Matched as substrings of the lower-cased exe name, so "KeePassXC.exe" becomes
        /// "keepassxc", which contains "keepass".
        /// </summary>
        static readonly string[] PasswordManagers =
        {
            "keepass", "keepassxc", "1password", "bitwarden", "lastpass", "dashlane",
            "enpass", "nordpass", "roboform", "proton pass", "protonpass", "keeper",
            "kwallet", "passwordsafe", "psafe", "buttercup", "strongbox"
        };

        /// <summary>
        /// Returns true if any exclude format is present (case-insensitive), if a history/cloud
        /// flag format is present and reads as zero, or if the owner exe looks like a password
        /// manager. A null format list counts as empty, and a null reader skips the flag check.
        /// </summary>
        internal static bool ShouldSkip(IEnumerable<string> formats,
            Func<string, object> read, string ownerExe)
        {
            var set = new HashSet<string>(formats ?? Enumerable.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);
            if (ExcludeFormats.Any(set.Contains)) return true;

            // CanIncludeInClipboardHistory / CanUploadToCloudClipboard = 0 表示不需要被系统记录
            foreach (var zero in new[] { "CanIncludeInClipboardHistory", "CanUploadToCloudClipboard" })
            {
                // The flag's data is only read when its format is listed, so normal copies never
                // call read here.
                if (set.Contains(zero) && read != null && IsZeroFlag(SafeRead(read, zero))) return true;
            }
            return IsPasswordManager(ownerExe);
        }

        /// <summary>
        /// Any exception from read becomes null, and IsZeroFlag treats null as not zero, so the
        /// copy is kept.
        /// </summary>
        static object SafeRead(Func<string, object> read, string name)
        {
            try { return read(name); }
            catch { return null; }
        }

        /// <summary>
        /// Only the first four bytes are checked and at least one is required: 00 00 00 00 gives
        /// true, 00 01 gives false, and an empty buffer or an unhandled type gives false.
        /// </summary>
        internal static bool IsZeroFlag(object data)
        {
            if (data is MemoryStream ms)
            {
                var buf = ms.ToArray();
                return buf.Length >= 1 && buf.Take(4).All(x => x == 0);
            }
            if (data is byte[] b) return b.Length >= 1 && b.Take(4).All(x => x == 0);
            if (data is int i) return i == 0;
            if (data is uint u) return u == 0;
            return false;
        }

        internal static bool IsPasswordManager(string exe)
        {
            if (string.IsNullOrEmpty(exe)) return false;
            var name = System.IO.Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
            return PasswordManagers.Any(p => name.Contains(p));
        }

        /// <summary>
        /// Returns true whenever the history changed, including when a repeat is moved to the
        /// front. Returns false when paused, blank or whitespace-only, or longer than MaxChars.
        /// </summary>
        internal bool AddText(string text, DateTime now)
        {
            if (Paused) return false;
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxChars) return false;
            var hash = Sha1(Encoding.UTF8.GetBytes(text));
            // Kind is checked too, because text and image entries share the Hash field.
            var existing = Items.FirstOrDefault(i => i.Hash == hash && i.Kind == "text");
            if (existing != null)
            {
                // A repeat keeps its Id and pinned state and only gets a new time and position.
                // The count is unchanged, so Trim is skipped.
                Items.Remove(existing);
                // The "s" format gives a sortable timestamp with no time zone.
                existing.Time = now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
                Items.Insert(0, existing);
                return true;
            }
            Items.Insert(0, new ClipEntry
            {
                Kind = "text", Text = text, Hash = hash,
                Time = now.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
            });
            // Trim runs after every new insert, so the limits hold after each add.
            Trim();
            return true;
        }

        /// <summary>
        /// Same flow as AddText, keyed on the raw PNG bytes. Text holds a fixed label so image
        /// entries still have display text.
        /// </summary>
        internal bool AddImage(byte[] png, DateTime now)
        {
            if (Paused) return false;
            if (png == null || png.Length == 0 || png.Length > MaxImageBytes) return false;
            var hash = Sha1(png);
            var existing = Items.FirstOrDefault(i => i.Hash == hash && i.Kind == "image");
            if (existing != null)
            {
                Items.Remove(existing);
                existing.Time = now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
                Items.Insert(0, existing);
                return true;
            }
            Items.Insert(0, new ClipEntry
            {
                Kind = "image", Png = png, Hash = hash, Text = "图片",
                Time = now.ToString("s", System.Globalization.CultureInfo.InvariantCulture)
            });
            Trim();
            return true;
        }

        /// <summary>
        /// Text is trimmed by count only. The image loop removes the oldest unpinned image while
        /// either the unpinned count exceeds MaxImages (for example seven become six) or the total
        /// bytes exceed the budget. It stops once no unpinned image is left.
        /// </summary>
        void Trim()
        {
            while (Items.Count(i => i.Kind == "text" && !i.Pinned) > MaxText)
                Items.Remove(Items.Last(i => i.Kind == "text" && !i.Pinned));
            while (Items.Count(i => i.Kind == "image" && !i.Pinned) > MaxImages
                   || Items.Where(i => i.Kind == "image").Sum(i => (long)i.Png.Length) > MaxTotalImageBytes)
            {
                var last = Items.LastOrDefault(i => i.Kind == "image" && !i.Pinned);
                if (last == null) break;
                Items.Remove(last);
            }
        }

        internal void TogglePin(ClipEntry e) { e.Pinned = !e.Pinned; }
        internal void Remove(ClipEntry e) { Items.Remove(e); }
        /// <summary>
        /// Clear(true) removes only unpinned entries and Clear(false) removes all of them. Returns
        /// how many were removed.
        /// </summary>
        internal int Clear(bool keepPinned = true) { return Items.RemoveAll(i => !keepPinned || !i.Pinned); }

        internal List<ClipEntry> Ordered()
        {
            // Each group keeps its newest-first order. A new list is returned, so Rebuild can
            // iterate it while pin and delete handlers change Items.
            return Items.Where(i => i.Pinned).Concat(Items.Where(i => !i.Pinned)).ToList();
        }

        internal static string Sha1(byte[] data)
        {
            // Produces 40 lowercase hex characters with the dashes removed.
            using (var s = SHA1.Create())
                return BitConverter.ToString(s.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        internal static string Preview(string text, int max = 140)
        {
            // CR, LF and tab become spaces, and the loop collapses runs of spaces: "a\r\n\tb"
            // turns into "a   b" and then "a b". Null is treated as empty.
            var t = (text ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            // A text of exactly max characters is returned whole. Longer text is cut to max
            // characters plus an ellipsis.
            return t.Length <= max ? t : t.Substring(0, max) + "…";
        }

        // 文本历史加密持久化（图片不落盘）
        internal string Protect()
        {
            // Copies are built without Png, so only the text fields are serialized. DPAPI encrypts
            // them for the current Windows user with a fixed entropy string, which Unprotect must
            // match.
            var texts = Items.Where(i => i.Kind == "text")
                .Select(i => new ClipEntry { Id = i.Id, Kind = i.Kind, Text = i.Text, Hash = i.Hash, Time = i.Time, Pinned = i.Pinned })
                .ToList();
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(texts);
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(json),
                Encoding.UTF8.GetBytes("ClearDesk.clipboard"), DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Any failure (null or bad base64, another user's data, bad JSON) is caught. If it happens
        /// before Items.Clear, the current items stay. Trim is not called, so up to MaxText+20
        /// loaded texts can stay until the next add.
        /// </summary>
        internal void Unprotect(string blob)
        {
            try
            {
                var raw = ProtectedData.Unprotect(Convert.FromBase64String(blob),
                    Encoding.UTF8.GetBytes("ClearDesk.clipboard"), DataProtectionScope.CurrentUser);
                var list = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<List<ClipEntry>>(Encoding.UTF8.GetString(raw));
                Items.Clear();
                if (list != null) foreach (var e in list.Take(MaxText + 20))
                {
                    // Null entries and entries with empty text are dropped.
                    if (e == null || string.IsNullOrEmpty(e.Text)) continue;
                    Items.Add(e);
                }
            }
            catch { /* 坏数据 → 空历史 */ }
        }
    }

    // 剪贴板历史 — WPF 窗口
    public class ClipboardWindow : ToolWidget
    {
        /// <summary>
        /// Windows sends this message to windows registered through AddClipboardFormatListener.
        /// </summary>
        const int WM_CLIPBOARDUPDATE = 0x031D;
        [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(IntPtr h);
        [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr GetClipboardOwner();

        readonly ClipboardHistory history;
        ClipboardConfig config;
        readonly StackPanel list;
        readonly TextBlock hint;
        IntPtr handle;
        HwndSource source;
        DispatcherTimer debounce;
        Button pauseButton;
        /// <summary>
        /// The clock can be replaced so that timestamps are predictable.
        /// </summary>
        internal Func<DateTime> Now = () => DateTime.Now;

        internal ClipboardHistory History { get { return history; } }
        internal ClipboardConfig Config { get { return config; } }

        /// <summary>
        /// History is restored only when Persist is on. The timer is created here, before OnLoaded
        /// attaches Hook, so Hook never sees a null timer.
        /// </summary>
        public ClipboardWindow() : base("clipboard", "剪贴板", 40, 500, 300, 380)
        {
            config = ToolStore.Load<ClipboardConfig>("clipboard-config");
            history = new ClipboardHistory { Paused = config.Paused };
            // Only an opted-in, encrypted text history is read back; by default nothing is on disk.
            if (config.Persist) history.Unprotect(ToolStore.Load<ClipboardSaved>("clipboard-history").Protected);

            pauseButton = IconButton(config.Paused ? "\uE768" : "\uE769", config.Paused ? "继续记录" : "暂停记录", TogglePause, 12);
            AddHeaderButton(IconButton("\uE74D", "清空（保留固定的）", ClearHistory, 12));
            AddHeaderButton(pauseButton);
            AddMenuItem("加密保存文本历史（开 / 关）", TogglePersist);

            var root = new DockPanel { LastChildFill = true };
            hint = new TextBlock { FontSize = 11, Foreground = Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 0, 0) };
            DockPanel.SetDock(hint, Dock.Bottom);
            list = new StackPanel();
            root.Children.Add(hint);
            root.Children.Add(Scroller(list));
            Body.Children.Add(root);

            // Bursts of clipboard updates are merged: Hook restarts this timer, its tick captures once.
            debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            debounce.Tick += OnDebounceTick;
            Loaded += OnLoaded;
            UpdateHint();
            Rebuild();
        }

        /// <summary>
        /// Unregisters the listener and the hook and stops the timer. Errors from unregistering are
        /// ignored so that closing still finishes.
        /// </summary>
        protected override void OnWidgetClosed()
        {
            try
            {
                if (handle != IntPtr.Zero) RemoveClipboardFormatListener(handle);
                if (source != null) source.RemoveHook(Hook);
            }
            catch { }
            if (debounce != null) debounce.Stop();
        }

        /// <summary>
        /// Never sets handled and returns zero, so other handlers still get the message. Updates
        /// that arrive while paused are dropped, not queued.
        /// </summary>
        IntPtr Hook(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
        {
            if (msg == WM_CLIPBOARDUPDATE && !history.Paused)
            {
                debounce.Stop();
                debounce.Start();    // 合并爆发性更新
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Keeps the config flag and the history flag equal and saves the config at once, so the
        /// pause survives a restart.
        /// </summary>
        void TogglePause()
        {
            config.Paused = !config.Paused;
            history.Paused = config.Paused;
            ToolStore.Save("clipboard-config", config);
            ((TextBlock)pauseButton.Content).Text = config.Paused ? "\uE768" : "\uE769";
            pauseButton.ToolTip = config.Paused ? "继续记录" : "暂停记录";
            UpdateHint();
            Toast(config.Paused ? "\uE769" : "\uE768", config.Paused ? "已暂停记录" : "已继续记录");
        }

        void UpdateHint()
        {
            hint.Text = config.Paused ? "已暂停记录"
                : config.Persist ? "文本历史已加密保存到本机（图片不保存）。点击条目重新复制。"
                : "只保存在内存里，退出即清除。点击条目重新复制。";
        }

        /// <summary>
        /// Maps the clipboard owner window to its process id and then to its exe. Returns null when
        /// there is no owner or a call throws, and IsPasswordManager returns false for null.
        /// </summary>
        string OwnerExe()
        {
            try
            {
                var owner = GetClipboardOwner();
                if (owner == IntPtr.Zero) return null;
                uint pid;
                Native.GetWindowThreadProcessId(owner, out pid);
                return ProcessTree.ExeOf(pid);
            }
            catch { return null; }
        }

        /// <summary>
        /// The attempt count limits retries: attempts 0 to 5 give at most six reads, each retry on
        /// its own one-shot 80 ms timer. Other exceptions are logged and that update is lost.
        /// </summary>
        void Capture(int attempt)
        {
            if (history.Paused) return;
            try
            {
                var obj = Clipboard.GetDataObject();
                if (obj == null) return;
                // Formats and owner are checked before any content is read, so skipped copies
                // never reach the history.
                if (ClipboardHistory.ShouldSkip(obj.GetFormats(), f => obj.GetData(f), OwnerExe())) return;

                bool changed = false;
                // Unicode text takes precedence, so a copy that offers both text and a bitmap is
                // stored as text only.
                if (obj.GetDataPresent(DataFormats.UnicodeText))
                {
                    var text = obj.GetData(DataFormats.UnicodeText) as string;
                    changed = history.AddText(text, Now());
                }
                else if (obj.GetDataPresent(DataFormats.Bitmap))
                {
                    var img = Clipboard.GetImage();
                    if (img != null) changed = history.AddImage(EncodePng(img), Now());
                }
                if (changed) Changed();
            }
            catch (COMException)
            {
                // 剪贴板被占用 → 隔一会再试
                if (attempt < 5)
                {
                    var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                    t.Tick += delegate { t.Stop(); Capture(attempt + 1); };
                    t.Start();
                }
            }
            catch (Exception e) { Program.Log(e); }
        }

        /// <summary>
        /// Images wider than 1600 px are scaled uniformly, for example 3200×1800 by 0.5 to
        /// 1600×900. A large result can still go over MaxImageBytes, and AddImage then rejects it.
        /// </summary>
        internal static byte[] EncodePng(BitmapSource img)
        {
            BitmapSource src = img;
            if (img.PixelWidth > 1600)
            {
                var scale = 1600.0 / img.PixelWidth;
                src = new TransformedBitmap(img, new ScaleTransform(scale, scale));
            }
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using (var ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }

        // 测试用：绕过剪贴板直接注入文本
        internal void Inject(string text)
        {
            // Goes through AddText, so the pause, the length limit and repeat handling still
            // apply.
            if (history.AddText(text, Now())) Changed();
        }

        /// <summary>
        /// Every change to the history ends here, so saving and redrawing stay in step with Items.
        /// </summary>
        void Changed()
        {
            if (config.Persist) SaveHistory();
            Rebuild();
        }

        void SaveHistory()
        {
            ToolStore.Save("clipboard-history", new ClipboardSaved { Protected = history.Protect() });
        }

        void DeleteSaved()
        {
            // Errors such as the file being locked are ignored, so turning persistence off still
            // updates the config and hint.
            try { File.Delete(System.IO.Path.Combine(ToolStore.Root, "clipboard-history.json")); }
            catch { }
        }

        /// <summary>
        /// Writing to the clipboard raises another update, which goes back through Capture and
        /// moves the entry to the front by hash.
        /// </summary>
        internal void CopyBack(ClipEntry e)
        {
            try
            {
                if (e.Kind == "text")
                {
                    Clipboard.SetText(e.Text);
                }
                else
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = new MemoryStream(e.Png);
                    // OnLoad reads the whole stream during EndInit, so the image no longer depends
                    // on the MemoryStream afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    Clipboard.SetImage(bmp);
                }
                Toast("\uE73E", "已复制，按 Ctrl+V 粘贴");
            }
            catch (Exception ex) { Toast("\uE783", "复制失败：" + ex.Message); }
        }

        /// <summary>
        /// Recreates every row from scratch. Handlers capture their own entry e, so pin, delete and
        /// copy act on that entry even after reordering.
        /// </summary>
        void Rebuild()
        {
            list.Children.Clear();
            foreach (var e in history.Ordered())
            {
                var row = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 3), Cursor = Cursors.Hand };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                FrameworkElement content;
                if (e.Kind == "image")
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = new MemoryStream(e.Png);
                    // Thumbnails are decoded at 220 px wide and frozen, so the full image is not
                    // kept for display.
                    bmp.DecodePixelWidth = 220;
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    content = new Image
                    {
                        Source = bmp, MaxHeight = 80, Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4)
                    };
                }
                else
                {
                    content = new TextBlock
                    {
                        Text = ClipboardHistory.Preview(e.Text),
                        FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxHeight = 38,
                        TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.White,
                        Margin = new Thickness(6, 5, 6, 5)
                    };
                }
                var card = new Border
                {
                    Background = e.Pinned ? new SolidColorBrush(Color.FromArgb(60, 76, 155, 255)) : Soft,
                    CornerRadius = new CornerRadius(8), Child = content,
                    ToolTip = e.Kind == "text" ? ClipboardHistory.Preview(e.Text, 600) : "点击重新复制这张图片"
                };
                // Tool buttons stay hidden until hover unless the entry is pinned, and MouseLeave
                // hides them again only for unpinned rows.
                var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Opacity = e.Pinned ? 1 : 0 };
                var pin = IconButton(e.Pinned ? "\uE842" : "\uE840", e.Pinned ? "取消固定" : "固定",
                    () => { history.TogglePin(e); Changed(); }, 11);
                var del = IconButton("\uE711", "删除", () => { history.Remove(e); Changed(); }, 10);
                tools.Children.Add(pin); tools.Children.Add(del);
                Grid.SetColumn(tools, 1);
                row.MouseEnter += (a, b) => tools.Opacity = 1;
                row.MouseLeave += (a, b) => { if (!e.Pinned) tools.Opacity = 0; };
                card.MouseLeftButtonUp += (a, b) => CopyBack(e);
                row.Children.Add(card); row.Children.Add(tools);
                list.Children.Add(row);
            }
            // Shown when the history is empty, with a different message while paused.
            if (list.Children.Count == 0)
                list.Children.Add(new TextBlock
                {
                    Text = config.Paused ? "已暂停。" : "复制文字或图片后会出现在这里。",
                    FontSize = 12, Foreground = Dim, Margin = new Thickness(2, 8, 0, 0)
                });
        }

        /// <summary>
        /// Pinned entries survive clearing.
        /// </summary>
        void ClearHistory()
        {
            history.Clear(true);
            Changed();
        }

        /// <summary>
        /// Turning persistence off deletes the saved file. Turning it on writes the current text
        /// history at once instead of waiting for the next copy.
        /// </summary>
        void TogglePersist()
        {
            config.Persist = !config.Persist;
            ToolStore.Save("clipboard-config", config);
            if (!config.Persist) DeleteSaved();
            else SaveHistory();
            UpdateHint();
        }

        /// <summary>
        /// The window handle exists only after loading. The hook is added before the listener is
        /// registered, so the first clipboard message is not missed.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs args)
        {
            handle = new WindowInteropHelper(this).Handle;
            source = HwndSource.FromHwnd(handle);
            if (source != null)
            {
                source.AddHook(Hook);
                AddClipboardFormatListener(handle);
            }
        }

        void OnDebounceTick(object sender, EventArgs args)
        {
            // Stopping the timer makes each burst capture only once.
            debounce.Stop();
            Capture(0);
        }
    }
}
