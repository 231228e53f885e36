/*
 * Shows the top-level entries of one chosen folder as clickable tiles inside a desktop card,
 * either as one row per item or as an icon grid. The folder path, view mode, icon size,
 * hidden-item flag and classic/compact style live in FolderData, which is loaded by card id and
 * saved after each change. A FileSystemWatcher passes its events through Soon into a 300 ms
 * debounce timer, which calls Refresh. Refresh rebuilds every tile, sizes them with ApplyMetrics
 * and then fills in icons in batches at background priority. When the folder is missing or
 * watching fails, a 3 s rewatch timer polls until the folder exists again, and size changes reach
 * ApplyMetrics through QueueMetrics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace ClearDesk
{
    /// <summary>管一个真实文件夹：它的所有顶层项目都出现在卡片里，文件夹一改，卡片就跟着改。</summary>
    public class FolderWindow : ToolWidget
    {
        /// <summary>
        /// Per-card settings; every method that changes them calls Save right after.
        /// </summary>
        FolderData data;
        readonly WrapPanel grid;
        readonly ScrollViewer scroller;
        readonly TextBlock title;
        readonly TextBlock note;
        readonly StackPanel emptyPanel;
        /// <summary>
        /// Null while no path is set, while the folder is missing, or after creating the watcher
        /// failed; Watch disposes the old one before making another.
        /// </summary>
        FileSystemWatcher watcher;
        /// <summary>
        /// Restarted on every watcher event, so a burst of changes yields a single Refresh 300 ms
        /// after the last event.
        /// </summary>
        readonly DispatcherTimer debounce;
        /// <summary>
        /// Runs only while the folder is missing or watching failed; RewatchTick stops it once the
        /// folder exists.
        /// </summary>
        readonly DispatcherTimer rewatch;
        /// <summary>
        /// The tile highlighted by the last left click; Refresh clears it because it rebuilds all
        /// tiles.
        /// </summary>
        Border selected;

        internal int Refreshes;

        /// <summary>打开一个项目（文件、程序或快捷方式）。桌面端默认用系统程序打开；单独运行的宿主会接管并导航到那个路径。</summary>
        internal Action<string> Open = p => Program.OpenItem(p);
        /// <summary>选择文件夹的方式；默认是系统文件夹对话框，宿主或测试可以接管。返回 null 表示取消。</summary>
        internal Func<string> Pick;

        internal FolderData Data { get { return data; } }
        /// <summary>当前列出的项目数。</summary>
        internal int Shown { get { return grid.Children.Count; } }
        internal WrapPanel Tiles { get { return grid; } }
        internal ScrollViewer Scroller { get { return scroller; } }

        readonly Button pick, more, openBtn, viewBtn;

        /// <summary>
        /// One entry per tile, in the same order as grid.Children; Refresh rebuilds it and
        /// ApplyMetrics resizes through it without walking the visual tree.
        /// </summary>
        readonly List<Part> parts = new List<Part>();

        sealed class Part
        {
            public Border Tile;
            public Image Img;
            public TextBlock Name;
        }

        public FolderWindow() : base("folder", "文件夹映射", 1000, 400, 260, 300)
        {
            // Settings are keyed by this card's id, so each folder card keeps its own folder and
            // view.
            data = ToolStore.Load<FolderData>(State.Id);
            // A card without a stored view starts as a list (one row per item).
            if (data.View == null) data.View = "list";
            // The heading is the card's title: it shows the chosen folder's name.
            title = Heading;

            grid = new WrapPanel();
            scroller = ToolWidget.Scroller(grid);
            // The scrollbar stays hidden; ScrollerWheel still scrolls the content.
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scroller.PreviewMouseWheel += ScrollerWheel;
            note = new TextBlock { FontSize = 11.5, Foreground = Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 6), Visibility = Visibility.Collapsed };
            emptyPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            emptyPanel.Children.Add(new TextBlock
            {
                Text = "选择一个文件夹，它的文件和子文件夹就会显示在这里", FontSize = 12, Foreground = Dim,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(6, 0, 6, 10)
            });
            var choose = TextButton("选择文件夹…", EmptyPickClicked, true);
            choose.HorizontalAlignment = HorizontalAlignment.Center;
            emptyPanel.Children.Add(choose);
            // Scroller and empty prompt share one grid cell; Refresh makes exactly one of them
            // visible.
            var area = new Grid();
            area.Children.Add(scroller);
            area.Children.Add(emptyPanel);
            var panel = new DockPanel();
            // The note sits above the item area, and the area fills the rest of the dock panel.
            DockPanel.SetDock(note, Dock.Top);
            panel.Children.Add(note);
            panel.Children.Add(area);
            Body.Children.Add(panel);
            Body.SizeChanged += BodySizeChanged;

            // Header order, left to right: title, [pick] or [view, open, more] (ApplyCompact shows one set).
            pick = IconButton("\uE8DA", "选择文件夹", PickClicked);
            viewBtn = BarButton("\uE80A", "切换列表 / 图标", ToggleView);
            openBtn = BarButton("\uE838", "打开文件夹", OpenFolderOrPick);
            more = BarButton("\uE712", "更多", ShowMoreMenu);
            // All four buttons are added here; ApplyCompact then shows either pick alone or the
            // other three.
            foreach (var b in new[] { pick, viewBtn, openBtn, more }) AddHeaderButton(b);

            // Items are inserted at the top of the widget menu, so they are added bottom-up.
            AddMenuItem("紧凑 / 经典样式", ToggleCompact);
            AddMenuItem("显示隐藏的项目", ToggleHidden);
            AddMenuItem("图标大小", CycleIconSize);
            AddMenuItem("列表 / 图标视图", ToggleViewFromMenu);
            AddMenuItem("打开文件夹", OpenFolder);
            AddMenuItem("选择文件夹…", PickClicked);

            debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            debounce.Tick += DebounceTick;
            rewatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            rewatch.Tick += RewatchTick;

            // ApplyCompact sets the margins that ApplyMetrics reads, so it runs first; the
            // ApplyMetrics inside Refresh returns early until the scroller has a height, and the
            // later Body resize queues the real pass.
            ApplyCompact();
            Watch();
            Refresh();
        }

        // 这个按钮属于整张卡片，不属于这一行：放在每行里的话，一张 300 像素宽的卡片写着 30+ 像素的图标，
        // 桌面空间全被装饰吃掉，而折进卡片后，卡片显示的就是你真正能用的那份空间。
        Button BarButton(string glyph, string tip, Action click)
        {
            // Icon size 10 and a 20×18 button keep the bar small; the lowered opacity keeps the
            // buttons dim.
            var b = ToolWidget.IconButton(glyph, tip, click, 10);
            b.Width = 20; b.Height = 18;
            b.Margin = new Thickness(1, 0, 0, 0);
            b.Opacity = 0.75;
            return b;
        }

        /// <summary>true = 原来那种巨大文件夹卡片；false = 可折叠的快捷栏。</summary>
        internal bool Compact { get { return !data.Classic; } }
        // 快捷栏没有标题可看；只剩“文件夹图标 + 你选的文件夹名”，再缩就会把那个名字藏起来。
        internal const double CompactMinW = 120, CompactMinH = 96;
        internal const double RowHeight = 26, RowFont = 12.5, RowIcon = 18;

        /// <summary>
        /// Compact mode can be shrunk below the base widget's minimum, down to 120×96.
        /// </summary>
        protected override double MinCustomW { get { return Compact ? CompactMinW : base.MinCustomW; } }
        protected override double MinCustomH { get { return Compact ? CompactMinH : base.MinCustomH; } }

        internal TextBlock TestTitle { get { return title; } }
        /// <summary>
        /// Same steps as ToggleCompact, exposed for tests.
        /// </summary>
        internal void TestToggleCompact() { data.Classic = !data.Classic; Save(); ApplyCompact(); QueueMetrics(); }
        internal Button TestViewButton { get { return viewBtn; } }
        internal Button TestMoreButton { get { return more; } }
        internal Button TestOpenButton { get { return openBtn; } }

        /// <summary>
        /// Compact docks the header at the bottom with thin margins and shows view/open/more;
        /// classic docks it on top with 20 px padding and shows only pick. Both paths reset chromeH
        /// so the next ApplyMetrics measures the chrome again.
        /// </summary>
        void ApplyCompact()
        {
            bool c = Compact;
            Layout.Margin = c ? new Thickness(5, 5, 5, 6) : new Thickness(20);
            Header.Margin = c ? new Thickness(2, 3, 20, 0) : new Thickness(0, 0, 0, 18);
            DockPanel.SetDock(Header, c ? Dock.Bottom : Dock.Top);
            Heading.FontSize = c ? 11.5 : 13;
            Heading.Opacity = c ? 0.9 : 1;
            Heading.VerticalAlignment = VerticalAlignment.Center;
            pick.Visibility = c ? Visibility.Collapsed : Visibility.Visible;
            foreach (var b in new[] { more, openBtn, viewBtn }) b.Visibility = c ? Visibility.Visible : Visibility.Collapsed;
            grid.Margin = c ? new Thickness(0) : new Thickness(0, 0, 0, 4);
            SetCorner(c ? 12 : 22);
            UpdateViewGlyph();
            chromeH = -1; // 提示文字的高度会变，量给它的高度也得跟着变
        }

        void UpdateViewGlyph()
        {
            // 按钮显示的是“点一下会变成什么”：现在是平铺就显示一个列表符号
            if (viewBtn != null) ((TextBlock)viewBtn.Content).Text = IsList ? "\uE80A" : "\uE8FD";
        }

        void Save() { ToolStore.Save(State.Id, data); }

        // ---------------------------------------------------------- 自适应重排
        // 卡片比一个项目高时，额外的高度全归项目图标去占；窗口要挤进一列时，图标和字号要一起收。
        internal void ApplyMetrics()
        {
            // Sizes every tile from the card's user size rather than its live size. Available
            // width and height are the user size minus margins and the scaled header. Sizes in
            // pixels are divided by the content scale s when applied to the elements.
            MetricsRuns++;
            double s = ContentScale;
            // A zero, negative or NaN scale falls back to 1, so the divisions below stay finite.
            if (s <= 0 || double.IsNaN(s)) s = 1;
            double w = UserW, h = UserH;            // 按用户设置的尺寸算，故意不去读 State.Width
            if (w <= 0 || h <= 0 || Header == null) return;
            // Height reserved for the header row: 18 in compact mode and 26 in classic mode.
            double rh = Compact ? 18 : 26;
            if (rh <= 0 || scroller.ActualHeight <= 0) return;   // 还没挂进布局树，量出来的是 0
            double header, inW, full;
            Thickness m = Layout.Margin, p = Header.Margin, q = Body.Margin;
            // Vertical chrome is the sum of the layout, header and body margins plus 2. The note's
            // height and the grid's margins are added next.
            double ch = m.Top + m.Bottom + p.Top + p.Bottom + q.Top + q.Bottom + 2;
            double noteH = note.Visibility == Visibility.Visible ? note.ActualHeight + note.Margin.Top + note.Margin.Bottom : 0;
            ch += noteH;
            ch += grid.Margin.Top + grid.Margin.Bottom;
            chromeH = ch;
            chromeW = m.Left + m.Right + q.Left + q.Right + 2;
            // Rounded to two decimals so small jitter stays under the 0.01 threshold that replaces
            // the header transform.
            header = Math.Round((Compact ? FolderLogic.CompactBarScale(w, h) : FolderLogic.HeaderScale(w, h)) / s, 2);
            inW = Math.Max(1, w - chromeW * s);
            // Example in classic mode with s = 1, header scale 1 and no Body margin: chrome is 40
            // + 18 + 2 + 4 = 64, so h = 300 leaves 300 − (64 + 26) − 4 = 206.
            full = Math.Max(1, h - (chromeH + rh * header) * s) - 4;
            if (Compact) {
                // In compact mode the chrome is charged at the larger of s and this outer scale,
                // and the bar at CompactBarScale for width 1e6.
                double outer = WidgetLook.ContentScale(h * 1000, h, DefaultWidth, DefaultHeight, MinScale, 4);
                double bar = FolderLogic.CompactBarScale(1e6, h);
                full = Math.Max(1, h - chromeH * Math.Max(s, outer) - rh * bar) - 4;
            }
            if (IsList) {
                FolderLogic.ListSize lm = FolderLogic.ListMetrics(inW, full, parts.Count);
                double fullW = Math.Max(60, inW / s - 2);
                // Hysteresis compares the new size with the last one and the height at which that
                // size was chosen. lastInH moves only when the icon size changes or on the first
                // pass (Row == 0).
                lm = FolderLogic.Hysteresis(LastList, lm, lastInH, full);
                if (lm.Icon != LastList.Icon || (LastList.Row == 0)) lastInH = full;
                LastList = lm;
                TestTrace.Add(h + ":" + full.ToString("0.0") + ":" + lm.Icon + ":" + s.ToString("0.000"));
                // Keeps only the newest 40 trace entries.
                if (TestTrace.Count > 40) TestTrace.RemoveAt(0);   // 呼吸测试只看最近一段
                foreach (Part r in parts) {
                    r.Img.Width = r.Img.Height = lm.Icon / s;
                    // Side margins grow with the icon. A 32 px icon gives a factor of 2, so the
                    // margins are 12 and 16 at s = 1; icons of 16 px or less keep 6 and 8.
                    r.Img.Margin = new Thickness(6 / s * Math.Max(1, lm.Icon / 16), 0, 8 / s * Math.Max(1, lm.Icon / 16), 0);
                    r.Name.FontSize = lm.Font / s;
                    r.Tile.Height = lm.Row / s;
                    r.Tile.Width = fullW;
                }
            }
            else {
                // In icon view, TileMetrics picks the icon edge from the space, the item count and
                // the chosen IconSize.
                double tile = FolderLogic.TileMetrics(inW, full, parts.Count, data.IconSize);
                // 高度几乎没变、图标只差一两像素时沿用上一拍的图标，免得在两个相邻分级之间来回闪。
                if (LastTileIcon > 0 && Math.Abs(tile - LastTileIcon) <= 2 && Math.Abs(full - lastInH) < 6) tile = LastTileIcon;
                else lastInH = full;
                LastTileIcon = tile;
                // The name font follows the icon at 11.5 per 44 px, clamped to 11.5–18. A 64 px
                // icon gives 16.7, a 96 px icon gives 18 and a 32 px icon gives 11.5.
                double nameF = Math.Max(11.5, Math.Min(RowIcon, 11.5 * tile / 44));
                foreach (Part r in parts)
                {
                    r.Img.Width = r.Img.Height = tile / s;
                    r.Name.FontSize = nameF / s;
                    // The label is 34 px wider than the icon and the tile 40 px wider, matching
                    // the widths Refresh builds with.
                    r.Name.Width = (tile + 34) / s;
                    r.Name.MaxHeight = nameF * 2.8 / s; // 比 2.4 倍行距再多出一点余量，不让最后一行渲染时被小数裁掉
                    r.Tile.Width = (tile + 40) / s;
                }
            }
            // The transform is replaced only when the scale moves by 0.01 or more. A scale of
            // about 1 removes it entirely.
            if (Math.Abs(header - appliedHeader) >= 0.01) {
                appliedHeader = header;
                Header.LayoutTransform = Math.Abs(header - 1) < 0.01 ? null : (Transform)new ScaleTransform(header, header);
            }
            LastHeaderScale = appliedHeader * s;
        }

        DateTime lastMetrics;
        bool metricsQueued;
        internal double LastHeaderScale;      // 表头当前实际乘上的比例（内容缩放 × 自己的比例）
        double appliedHeader = 1;             // 表头现在挂在 LayoutTransform 上的那个比例；一样就别再换 Transform
        internal int MetricsRuns;
        internal FolderLogic.ListSize LastList;
        internal double LastTileIcon;         // 上一拍（平铺）的实际图标，靠它锁住相邻分级之间的闪动
        internal readonly List<string> TestTrace = new List<string>();   // 呼吸测试用：最近几次 逻辑高:比例:图标
        /// <summary>
        /// chromeH is set to −1 by ApplyCompact. lastInH is the available height recorded when the
        /// current icon size was chosen.
        /// </summary>
        double chromeH, chromeW, lastS, lastInH;
        bool lastNote;

        /// <summary>
        /// The user's custom size when set, otherwise the widget default.
        /// </summary>
        double UserW { get { return State.CustomW > 0 ? State.CustomW : DefaultWidth; } }
        double UserH { get { return State.CustomH > 0 ? State.CustomH : DefaultHeight; } }

        /// <summary>
        /// Keeps at most one metrics pass pending and spaces passes about 16 ms apart. If the last
        /// pass ran 10 ms ago, a one-shot timer waits 6 ms; if it ran 16 ms ago or more, the pass
        /// is posted at Background priority right away.
        /// </summary>
        void QueueMetrics()
        {
            if (metricsQueued) return;
            metricsQueued = true;
            double ms = 16 - (DateTime.UtcNow - lastMetrics).TotalMilliseconds;
            Action run = delegate { metricsQueued = false; lastMetrics = DateTime.UtcNow; ApplyMetrics(); };
            if (ms <= 0) Dispatcher.BeginInvoke(DispatcherPriority.Background, run);
            else {
                var d = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(ms) };
                d.Tick += delegate { d.Stop(); run(); };
                d.Start();
            }
        }

        protected override void OnResponsive(double extraW, double extraH) { base.OnResponsive(extraW, extraH); QueueMetrics(); }

        internal bool IsList { get { return data.View == "list"; } }

        internal void SetView(string view)
        {
            // Any value other than "icons" is stored as "list".
            data.View = view == "icons" ? "icons" : "list";
            Save();
            UpdateViewGlyph();
            Refresh();
        }

        double RowWidth()
        {
            // 这个容器会吃掉滚动条的宽度，所以不能简单用卡片宽度。
            double vw = scroller.ViewportWidth > 0 ? scroller.ViewportWidth : scroller.ActualWidth;
            // Before layout, both widths are 0 and 340 is assumed, giving 338. A 300 px viewport
            // gives 298, and the result is never below 60.
            return Math.Max(60, (vw > 0 ? vw : 340) - 2);
        }

        void ChooseFolder()
        {
            // A null or empty result from the Pick hook or the dialog counts as cancel and leaves
            // the folder unchanged.
            string path = null;
            if (Pick != null) path = Pick();
            else using (var owner = new DialogHost())
            using (var dlg = new WinForms.FolderBrowserDialog())
            {
                dlg.Description = "选择要映射到桌面的文件夹";
                dlg.ShowNewFolderButton = false;
                // The dialog opens on the current folder when it still exists.
                dlg.SelectedPath = Directory.Exists(data.Path) ? data.Path : "";
                if (dlg.ShowDialog(owner.Win32) == WinForms.DialogResult.OK) path = dlg.SelectedPath;
            }
            if (string.IsNullOrEmpty(path)) return;
            SetFolder(path);
        }

        /// <summary>
        /// The path is not checked here; Watch starts polling when it does not exist, and Refresh
        /// shows the listing error.
        /// </summary>
        internal void SetFolder(string path)
        {
            data.Path = path;
            Save();
            Watch();
            Refresh();
        }

        void Watch()
        {
            if (watcher != null)
            {
                try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { }
                watcher = null;
            }
            // With no path set there is nothing to poll for; a path whose folder is missing starts
            // the rewatch timer.
            if (string.IsNullOrEmpty(data.Path) || !Directory.Exists(data.Path))
            {
                if (!string.IsNullOrEmpty(data.Path)) rewatch.Start();   // 文件夹暂时不存在也别放弃：等它重新出现
                return;
            }
            try
            {
                watcher = new FileSystemWatcher(data.Path);
                watcher.IncludeSubdirectories = false;
                // Attribute changes are watched too, so toggling a file's hidden flag refreshes
                // the list.
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes;
                watcher.InternalBufferSize = 32768;
                // Watcher events can arrive on background threads, so every handler goes through
                // Soon or Dispatcher.BeginInvoke.
                FileSystemEventHandler h = delegate { Soon(); };
                watcher.Created += h; watcher.Deleted += h; watcher.Changed += h;
                watcher.Renamed += delegate { Soon(); };
                // On a watcher error, the watcher is rebuilt and the list refreshed on the UI
                // thread, because events may have been lost.
                watcher.Error += delegate
                {
                    Dispatcher.BeginInvoke(new Action(delegate { Watch(); Refresh(); }));
                };
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Program.Log(e);
                // If the watcher cannot be created, the error is logged and polling starts;
                // RewatchTick retries once the folder exists.
                rewatch.Start();
            }
        }

        void Soon()   // 可能来自后台线程
        {
            // Stop followed by Start restarts the 300 ms interval, which is what debounces the
            // events.
            try { Dispatcher.BeginInvoke(new Action(delegate { debounce.Stop(); debounce.Start(); })); } catch { }
        }

        internal void Refresh()
        {
            // Rebuilds all tiles from scratch, so any selection is dropped.
            Refreshes++;
            grid.Children.Clear();
            parts.Clear();
            selected = null;

            bool has = !string.IsNullOrEmpty(data.Path);
            title.Text = has ? FolderName(data.Path) : "文件夹映射";
            emptyPanel.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            scroller.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            if (!has) { note.Visibility = Visibility.Collapsed; return; }

            int total; string error;
            var items = FolderLogic.List(data.Path, data.ShowHidden, out total, out error);
            // The note shows one message, in this priority: listing error, empty folder, then a
            // list cut short by FolderLogic.List.
            if (error != null)
            {
                note.Text = error;
                note.Visibility = Visibility.Visible;
                if (!Directory.Exists(data.Path)) rewatch.Start();
            }
            else if (total == 0) { note.Text = "这个文件夹是空的"; note.Visibility = Visibility.Visible; }
            else if (total > items.Count) { note.Text = "只显示前 " + items.Count + " 项（共 " + total + " 项）"; note.Visibility = Visibility.Visible; }
            else note.Visibility = Visibility.Collapsed;

            // List rows always use 18 px icons; icon view clamps IconSize to 24–96, so 0 becomes
            // 24 and 128 becomes 96.
            int size = IsList ? 18 : Math.Max(24, Math.Min(96, data.IconSize));
            bool list = IsList;
            var pending = new List<KeyValuePair<Image, string>>();
            foreach (var row in items)
            {
                FolderEntry item = row;
                var icon = new Image { Width = size, Height = size, Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
                RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
                // Icons are only queued here and filled in after all tiles exist.
                pending.Add(new KeyValuePair<Image, string>(icon, item.Path));

                Border tile;
                if (list)
                {
                    // 列表模式：和 Windows 小组件一样一行一个项目，窗口一拉大，可点的范围就跟着变大。
                    // 画面因此恢复成紧凑的清单，见到多少项由你拉出来的窗口决定，不再靠一个容量上限硬塞进来。
                    icon.Margin = new Thickness(6, 0, 8, 0);
                    icon.VerticalAlignment = VerticalAlignment.Center;
                    var label = new TextBlock
                    {
                        Text = item.Name, FontSize = RowFont, Foreground = Brushes.White,
                        TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    var rowPanel = new DockPanel { LastChildFill = true };
                    DockPanel.SetDock(icon, Dock.Left);
                    rowPanel.Children.Add(icon);
                    rowPanel.Children.Add(label);
                    tile = new Border
                    {
                        Child = rowPanel,
                        Height = RowHeight, Width = RowWidth(), Margin = new Thickness(1, 0, 1, 1),
                        CornerRadius = new CornerRadius(5), Background = Brushes.Transparent,
                        ToolTip = item.Name + "\n" + item.Path, Cursor = Cursors.Hand, Tag = item
                    };
                }
                else
                {
                    var label = new TextBlock
                    {
                        Text = item.Name, FontSize = 11.5, Foreground = Brushes.White,
                        TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                        TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 32, Width = size + 34,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    var sp = new StackPanel();
                    sp.Children.Add(icon);
                    sp.Children.Add(label);
                    tile = new Border
                    {
                        Child = sp, Width = size + 40, Padding = new Thickness(3, 6, 3, 5), Margin = new Thickness(1),
                        CornerRadius = new CornerRadius(8), Background = Brushes.Transparent,
                        ToolTip = item.Name + "\n" + item.Path, Cursor = Cursors.Hand, Tag = item
                    };
                }
                // 记录每个项目的图标和名字，供重排时直接调整尺寸
                parts.Add(new Part { Tile = tile, Img = icon, Name = (TextBlock)(list ? ((DockPanel)tile.Child).Children[1] : ((StackPanel)tile.Child).Children[1]) });
                tile.MouseEnter += delegate { if (tile != selected) tile.Background = Hover; };
                tile.MouseLeave += delegate { if (tile != selected) tile.Background = Brushes.Transparent; };
                tile.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                {
                    // The press is marked handled so it stops at the tile; a double click also
                    // opens the item.
                    e.Handled = true;
                    if (selected != null) selected.Background = Brushes.Transparent;
                    selected = tile;
                    tile.Background = Soft;
                    if (e.ClickCount == 2) OpenItem(item);
                };
                var cm = new ContextMenu();
                cm.Items.Add(Item("打开", delegate { OpenItem(item); }));
                // Explorer's /select switch opens the parent folder with the item highlighted;
                // failures are ignored.
                cm.Items.Add(Item("在资源管理器中显示", delegate { try { Process.Start("explorer.exe", "/select,\"" + item.Path + "\""); } catch { } }));
                cm.Items.Add(Item("复制路径", delegate { try { System.Windows.Clipboard.SetText(item.Path); Toast("\uE8C8", "已复制路径"); } catch { } }));
                tile.ContextMenu = cm;
                grid.Children.Add(tile);
            }

            // Sizes the new tiles now when the card is already laid out.
            ApplyMetrics();

            // 先把卡片摆上去，图标再一个个补上：文件夹里有几百个项目时，同步取图标会把卡片冻住几秒
            int at = 0;
            Action next = null;
            next = delegate
            {
                // Loads at most 24 icons per dispatcher pass, then requeues itself at Background
                // priority. For 100 items, 5 passes load 24, 24, 24, 24 and 4. An icon that fails
                // to load is left without a source.
                int done = 0;
                while (done < 24 && at < pending.Count)
                {
                    KeyValuePair<Image, string> p = pending[at];
                    ImageSource src = null;
                    try { src = Native.Icon(p.Value); } catch { }
                    p.Key.Source = src;
                    done++; at++;
                }
                if (at < pending.Count) Dispatcher.BeginInvoke(DispatcherPriority.Background, next);
            };
            Dispatcher.BeginInvoke(DispatcherPriority.Background, next);
        }

        void OpenItem(FolderEntry item)
        {
            // A failed open shows the exception message in a toast instead of throwing.
            try { Open(item.Path); }
            catch (Exception e) { Toast("\uE783", "无法打开：" + e.Message); }
        }

        static string FolderName(string p)
        {
            // Trailing separators are trimmed first, so "D:\Docs\" yields "Docs". For a root like
            // "C:\", GetFileName gives "", and the full path is shown.
            string n = Path.GetFileName(p.TrimEnd('\\', '/'));
            return string.IsNullOrEmpty(n) ? p : n;
        }

        protected override void OnWidgetClosed()
        {
            // Stops both timers and disposes the watcher so no refresh runs after the card closes.
            debounce.Stop();
            rewatch.Stop();
            if (watcher != null) { try { watcher.EnableRaisingEvents = false; watcher.Dispose(); } catch { } watcher = null; }
        }

        void PickClicked() { ChooseFolder(); }

        void ShowMoreMenu()
        {
            // Opens the card's own context menu, which holds the AddMenuItem entries, above the
            // more button.
            ContextMenu menu = ContextMenu;
            if (menu != null)
            {
                menu.PlacementTarget = more;
                menu.Placement = PlacementMode.Top;
                menu.IsOpen = true;
            }
        }

        void OpenFolderOrPick()
        {
            // A missing folder turns the open button into a folder picker.
            if (Directory.Exists(data.Path)) { Open(data.Path); return; }
            ChooseFolder();
        }

        void ToggleView() { SetView(IsList ? "icons" : "list"); }

        void ScrollerWheel(object s, MouseWheelEventArgs e)
        {
            // Scrolls by the wheel delta divided by 2.4, so a 120-unit notch moves the view 50 px.
            scroller.ScrollToVerticalOffset(scroller.VerticalOffset - e.Delta / 2.4);
            e.Handled = true;
        }

        void EmptyPickClicked() { ChooseFolder(); }

        void BodySizeChanged(object s, SizeChangedEventArgs e) { QueueMetrics(); }

        void ToggleCompact()
        {
            data.Classic = !data.Classic;
            Save();
            ApplyCompact();
            QueueMetrics();
        }

        void ToggleViewFromMenu() { SetView(IsList ? "icons" : "list"); }

        void CycleIconSize()
        {
            // Cycles through 32 → 44 → 64 → 32. Any value of 56 or more goes to 32, 44–55 to 64,
            // and anything below 44 to 44.
            data.IconSize = data.IconSize >= 56 ? 32 : data.IconSize >= 44 ? 64 : 44;
            Save();
            Refresh();
        }

        void ToggleHidden()
        {
            data.ShowHidden = !data.ShowHidden;
            Save();
            Refresh();
        }

        void OpenFolder()
        {
            if (Directory.Exists(data.Path)) Open(data.Path);
        }

        void DebounceTick(object s, EventArgs e)
        {
            // Stopping first makes the debounce fire once per burst.
            debounce.Stop();
            Refresh();
        }

        void RewatchTick(object s, EventArgs e)
        {
            // Polls until the folder exists, then stops polling, watches it again and reloads the
            // list.
            if (Directory.Exists(data.Path))
            {
                rewatch.Stop();
                Watch();
                Refresh();
            }
        }
    }
}
