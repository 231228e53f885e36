using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ClearDesk
{
    // The window every widget lives in: a borderless, transparent window whose content is a
    // framed glass panel (Frame → Root → Surface, background picture, Layout with Header and
    // Body). It keeps the widget's place, size, look and lock in its BoxData, drags with magnet
    // snapping, and offers the shared widget menu.
    public class GlassWindow : Window
    {
        /// <summary>
        /// Content scale limits: a widget's content shrinks to 60% at the smallest and grows to
        /// four times its design size at the largest.
        /// </summary>
        protected const double MinScale = 0.6;
        private const double MaxScale = 4;

        private const int WM_WINDOWPOSCHANGING = 0x46;
        private const uint SWP_NOZORDER = 4;
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        [StructLayout(LayoutKind.Sequential)]
        private struct WINDOWPOS
        {
            public IntPtr hwnd, after;
            public int x, y, cx, cy;
            public uint flags;
        }

        private Vector dragOffset;                 // 拖动时指针相对窗口左上角的偏移
        private bool dragging, applying, placing, built, settling;
        // The last place the program put the window itself; a LocationChanged there is not a
        // user move (e.g. an off-screen place that was only rescued for this session).
        private Point placedAt = new Point(double.NaN, double.NaN);
        private DateTime settleUntil;
        private DispatcherTimer settleTimer, toastTimer;
        private double corner = 22, edgePad = WidgetLook.PadBase, scale = 1, extraWidth, extraHeight;
        private readonly RectangleGeometry clip = new RectangleGeometry();
        private readonly Grid backLayer = new Grid { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        private readonly Border picture = new Border(), dim = new Border();
        private ImageBrush brush;
        private FrameworkElement toast;
        private MenuItem lockItem, materialItem, framelessItem, shadowItem;
        private Thumb grip;
        private readonly EventHandler displayChanged;

        protected BoxData State { get; private set; }
        protected Grid Root { get; private set; }
        protected Border Frame { get; private set; }
        protected DockPanel Layout { get; private set; }
        protected DockPanel Header { get; private set; }
        protected TextBlock Heading { get; private set; }
        protected Grid Body { get; private set; }
        protected GlassPane Surface { get; set; }
        protected DispatcherTimer Timer { get; set; }

        /// <summary>
        /// Builds the chrome for the widget whose saved box is state. Widgets live on the desktop
        /// layer; topmost keeps a window above other windows instead (probes and overlays).
        /// </summary>
        public GlassWindow(BoxData state, string title, bool topmost = false)
        {
            State = state;
            Title = "ClearDesk · " + title;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = topmost;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            Foreground = new SolidColorBrush(Color.FromRgb(244, 246, 252));
            base.Width = Math.Max(1, state.Width);
            base.Height = Math.Max(1, state.Height);

            Heading = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            // The transparent background lets a double-click anywhere on the title row count.
            Header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10), Background = Brushes.Transparent };
            Header.Children.Add(Heading);
            DockPanel.SetDock(Header, Dock.Top);
            Body = new Grid();
            Layout = new DockPanel { Margin = new Thickness(edgePad) };
            Layout.Children.Add(Header);
            Layout.Children.Add(Body);
            Surface = new GlassPane(state.Material);
            picture.CornerRadius = dim.CornerRadius = new CornerRadius(corner);
            backLayer.Children.Add(picture);
            backLayer.Children.Add(dim);
            // An almost transparent fill instead of Transparent: a layered window lets clicks
            // through pixels of alpha 0, and frameless widgets must still be draggable.
            Root = new Grid { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)), Clip = clip };
            Root.Children.Add(Surface);
            Root.Children.Add(backLayer);
            Root.Children.Add(Layout);
            // The same geometry is updated in place, so a subclass that drops the clip (Dock)
            // does not get it back on the next resize.
            Root.SizeChanged += delegate { clip.Rect = new Rect(Root.RenderSize); clip.RadiusX = clip.RadiusY = Math.Max(0, corner - 1); };
            Frame = new Border
            {
                CornerRadius = new CornerRadius(corner), BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)), Child = Root
            };
            Content = Frame;

            // A saved place that is on no monitor any more is only rescued for this session; the
            // saved value stays until the user moves the widget.
            var place = new Point(state.X, state.Y);
            bool rescued = !PositionGuard.Reachable(place, PositionGuard.Screens(null));
            if (rescued) place = PositionGuard.Clamp(place, new Size(DefaultWidth, DefaultHeight), PositionGuard.WorkAreas(null));
            MoveTo(place);

            ContextMenu = Menu();
            ContextMenu.Opened += delegate { RefreshMenu(); };
            ApplyLook();
            ShowBackground();
            if (Scalable) AddGrip();
            SetCollapsed();

            LocationChanged += Moved;
            MouseLeftButtonDown += PressDown;
            MouseMove += PointerMove;
            MouseLeftButtonUp += delegate { EndDrag(); };
            LostMouseCapture += delegate { EndDrag(); };
            MouseLeave += delegate { Surface.Leave(); };
            Header.MouseLeftButtonDown += (s, e) =>
            {
                if (e.ClickCount != 2 || !HeaderDoubleClickCollapses) return;
                State.Collapsed = !State.Collapsed;
                SetCollapsed();
                Program.Save();
                e.Handled = true;
            };
            SourceInitialized += delegate { Attach(rescued); };
            Loaded += delegate
            {
                // Subclass fields exist only now, so the responsive layout runs from here on.
                built = true;
                FitSize();
                ApplyCrispText();
                // Widgets that take no drops themselves accept a dropped picture as background.
                if (!AllowDrop)
                {
                    AllowDrop = true;
                    DragOver += (s, e) => { e.Effects = WidgetLook.Droppable(e.Data) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
                    Drop += (s, e) => { if (!DropBackground(e.Data)) Toast("\uE783", "无法使用这张图片"); e.Handled = true; };
                }
            };
            // Display changes arrive on a system thread; the window reacts on its own.
            displayChanged = delegate { Dispatcher.BeginInvoke(new Action(NoteSystemChange)); };
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += displayChanged;
            DpiChanged += delegate { NoteSystemChange(); };
            Closed += delegate
            {
                WasClosed = true;
                if (dragging) GuideOverlay.Hide();
                if (settleTimer != null) settleTimer.Stop();
                if (toastTimer != null) toastTimer.Stop();
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= displayChanged;
            };
        }

        internal BoxData TestState { get { return State; } }
        internal Grid TestRoot { get { return Root; } }
        internal Border TestFrame { get { return Frame; } }
        internal DockPanel TestLayout { get { return Layout; } }
        internal GlassPane TestSurface { get { return Surface; } }
        internal FrameworkElement TestToast { get { return toast; } }
        internal MenuItem TestLockItem { get { return lockItem; } }
        internal FrameworkElement TestBackgroundImage { get { return picture; } }
        internal TileBrush TestBackgroundBrush { get { return brush; } }
        internal double TestMinW { get { return MinCustomW; } }
        internal double TestMinH { get { return MinCustomH; } }
        internal void TestMaterial(string material) { Material(material); }

        /// <summary>The widget's id: "calendar", "album~2", a box's GUID, ...</summary>
        internal string ExportName { get { return State.Id; } }
        internal bool WasClosed { get; private set; }
        /// <summary>Set by DesktopKeeper while it holds the widget above the desktop icons.</summary>
        internal bool DesktopLayer { get; set; }
        // Dock and launchpad place and stack themselves.
        private bool Shell { get { return this is DockWindow || this is LaunchpadWindow; } }
        /// <summary>A locked widget stays at the bottom of the z-order unless the desktop keeper lifts it.</summary>
        internal bool PinnedToBottom { get { return State.Locked && !DesktopLayer && !Shell; } }
        // 收纳格、Dock、启动台和便签自己管理尺寸；其余组件可以自由缩放。
        internal bool Scalable { get { return !(Shell || this is OrganizerWindow || this is NoteWindow); } }
        internal int PositionRestores { get; private set; }

        // ---------------------------------------------------------------- size and scale

        /// <summary>
        /// Widgets that scale size themselves to their content: their Width reads as the design
        /// width, and a width or height set from outside that differs from the design size becomes
        /// the custom size; either re-applies the saved size (this is also where an old Scale
        /// migrates).
        /// </summary>
        public new double Width { get { return Scalable ? DefaultWidth : base.Width; } set { base.Width = value; if (Scalable && !applying && Math.Abs(value - DefaultWidth) > 0.001) State.CustomW = value; FitSize(); } }
        public new double Height { get { return base.Height; } set { base.Height = value; if (Scalable && !applying && Math.Abs(value - DefaultHeight) > 0.001) State.CustomH = value; FitSize(); } }

        internal double DefaultWidth { get { return State.Width; } }
        internal double DefaultHeight { get { return State.Height; } }
        internal double ExtraWidth { get { return extraWidth; } }
        internal double ExtraHeight { get { return extraHeight; } }
        internal double ContentScale { get { return scale; } }
        internal bool HasCustomSize { get { return State.CustomW > 0 || State.CustomH > 0; } }
        protected virtual double MinCustomW { get { return DefaultWidth * MinScale; } }
        protected virtual double MinCustomH { get { return DefaultHeight * MinScale; } }

        /// <summary>Proportional resize: the design size times the scale, clamped to 0.6–4.</summary>
        internal void SetScale(double scale, bool save)
        {
            double s = Math.Max(MinScale, Math.Min(MaxScale, scale));
            if (Math.Abs(s - 1) < 0.001) { ResetSize(save); return; }
            SetCustomSize(DefaultWidth * s, DefaultHeight * s, save);
        }

        internal void SetCustomSize(double width, double height, bool save = true)
        {
            if (!Scalable) return;
            State.CustomW = Math.Max(MinCustomW, width);
            State.CustomH = Math.Max(MinCustomH, height);
            State.Scale = 1;
            FitSize();
            if (save) Program.Save();
        }

        internal void ResetSize(bool save)
        {
            State.CustomW = 0; State.CustomH = 0; State.Scale = 1;
            FitSize();
            if (save) Program.Save();
        }

        /// <summary>
        /// The window is the custom size (or the design size). The content is laid out at that
        /// size divided by the content scale, the smaller of the two size ratios, and scaled back
        /// up, so text grows only as far as both axes allow and the rest becomes extra room.
        /// </summary>
        private void FitSize()
        {
            if (!Scalable || applying) return;
            applying = true;
            try
            {
                // 2.0.6 存的是等比缩放倍数：换算成自定义尺寸后归 1。
                if (State.Scale > 0 && Math.Abs(State.Scale - 1) > 0.001)
                {
                    if (!HasCustomSize) { State.CustomW = DefaultWidth * State.Scale; State.CustomH = DefaultHeight * State.Scale; }
                    State.Scale = 1;
                }
                double w = State.CustomW > 0 ? State.CustomW : DefaultWidth;
                double h = State.CustomH > 0 ? State.CustomH : DefaultHeight;
                scale = WidgetLook.ContentScale(w, h, DefaultWidth, DefaultHeight, MinScale, MaxScale);
                double lw = w / scale, lh = h / scale;
                extraWidth = Math.Max(0, lw - DefaultWidth);
                extraHeight = Math.Max(0, lh - DefaultHeight);
                Frame.Width = lw;
                // Collapsed, only the title row is left and the height follows it.
                Frame.Height = State.Collapsed ? double.NaN : lh;
                Frame.LayoutTransform = Math.Abs(scale - 1) < 0.001 ? Transform.Identity : new ScaleTransform(scale, scale);
                // The window takes the set size itself; only a collapsed one follows its title row.
                SizeToContent = State.Collapsed ? SizeToContent.Height : SizeToContent.Manual;
                base.Width = w;
                if (!State.Collapsed) base.Height = h;
                if (built) OnResponsive(extraWidth, extraHeight);
                ApplyCrispText();
            }
            finally { applying = false; }
        }

        /// <summary>Lets the layout use the extra room; by default the edge padding grows with it.</summary>
        protected virtual void OnResponsive(double extraW, double extraH)
        {
            GrowPadding(extraW, extraH);
        }

        /// <summary>Keeps the content in the middle of a taller widget.</summary>
        protected void CenterBody(double extraH)
        {
            GrowPadding(extraWidth, extraH);
            Body.VerticalAlignment = extraH > 0.5 ? VerticalAlignment.Center : VerticalAlignment.Stretch;
        }

        private void GrowPadding(double extraW, double extraH)
        {
            double pad = WidgetLook.Pad(WidgetLook.EdgeFactor(extraW, extraH, DefaultWidth, DefaultHeight));
            // A margin a subclass chose itself is left alone; only the base padding follows.
            if (Layout.Margin == new Thickness(edgePad)) Layout.Margin = new Thickness(pad);
            edgePad = pad;
        }

        protected void SetCorner(double radius)
        {
            corner = radius;
            Frame.CornerRadius = picture.CornerRadius = dim.CornerRadius = new CornerRadius(radius);
            clip.RadiusX = clip.RadiusY = Math.Max(0, radius - 1);
        }

        // 右下角的拖动手柄：改成自定义尺寸，边缘同样磁吸。
        private void AddGrip()
        {
            var face = new FrameworkElementFactory(typeof(Border));
            face.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)));
            grip = new Thumb
            {
                Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = Cursors.SizeNWSE, Template = new ControlTemplate(typeof(Thumb)) { VisualTree = face },
                Visibility = State.Locked ? Visibility.Collapsed : Visibility.Visible
            };
            Panel.SetZIndex(grip, 10);
            Point start = new Point(); double startW = 0, startH = 0;
            grip.DragStarted += delegate { start = CursorInfo.Dip(this); startW = ActualWidth; startH = ActualHeight; };
            grip.DragDelta += delegate
            {
                if (State.Locked) return;
                Point now = CursorInfo.Dip(this);
                double nw = Math.Max(1, startW + now.X - start.X), nh = Math.Max(1, startH + now.Y - start.Y);
                // Screen units on both sides, so the content scale inside the frame does not matter.
                if (Program.S.Magnet && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                {
                    var snap = MagnetSnap.SnapResize(new Rect(Left, Top, nw, nh), Program.SnapTargets(this), CursorInfo.Areas(this), MagnetSnap.Threshold);
                    if (snap.SnappedX) nw = snap.X - Left;
                    if (snap.SnappedY) nh = snap.Y - Top;
                    GuideOverlay.Show(snap.Guides);
                }
                else GuideOverlay.Hide();
                SetCustomSize(nw, nh, false);
            };
            grip.DragCompleted += delegate { GuideOverlay.Hide(); Program.Save(); };
            Root.Children.Add(grip);
        }

        /// <summary>Folds the widget to its title row (State.Collapsed) or opens it again.</summary>
        protected virtual void SetCollapsed()
        {
            Body.Visibility = State.Collapsed ? Visibility.Collapsed : Visibility.Visible;
            if (Scalable) { FitSize(); return; }
            SizeToContent = State.Collapsed ? SizeToContent.Height : SizeToContent.Manual;
            if (!State.Collapsed) base.Height = Math.Max(1, State.Height);
        }

        protected virtual bool HeaderDoubleClickCollapses { get { return true; } }

        // ---------------------------------------------------------------- place

        private void MoveTo(Point p)
        {
            placing = true;
            try { Left = p.X; Top = p.Y; }
            finally { placing = false; }
            placedAt = p;
        }

        internal void PlaceAt(Point topLeft)
        {
            MoveTo(topLeft);
            Remember(topLeft);
            Program.SaveSoon();
        }

        // The place goes into the state in DIPs and, once the window is on screen, in device
        // pixels with the DPI they belong to; without a window the old pixels are dropped.
        private void Remember(Point p)
        {
            State.X = p.X; State.Y = p.Y;
            var source = PresentationSource.FromVisual(this);
            if (source == null || source.CompositionTarget == null) { State.PxX = State.PxY = int.MinValue; return; }
            Matrix m = source.CompositionTarget.TransformToDevice;
            State.PxX = (int)Math.Round(p.X * m.M11); State.PxY = (int)Math.Round(p.Y * m.M22);
            State.PxDpi = (int)Math.Round(96 * m.M11);
        }

        private void Moved(object sender, EventArgs e)
        {
            if (placing || double.IsNaN(Left) || double.IsNaN(Top)) return;
            if (Math.Abs(Left - placedAt.X) < 0.5 && Math.Abs(Top - placedAt.Y) < 0.5) return;
            // A move the system makes while the screens settle is taken back, never saved.
            if (PositionGuard.IsSystemMove(dragging, Mouse.LeftButton == MouseButtonState.Pressed, settling && DateTime.UtcNow < settleUntil))
                return;
            placedAt = new Point(double.NaN, double.NaN);
            Remember(new Point(Left, Top));
            Program.SaveSoon();
        }

        /// <summary>
        /// A display or DPI change is under way: moves in the next seconds are the system's, and
        /// the widget goes back to its saved place.
        /// </summary>
        internal void NoteSystemChange()
        {
            settling = true;
            settleUntil = DateTime.UtcNow.AddMilliseconds(PositionGuard.SettleMs);
            if (settleTimer == null)
            {
                settleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PositionGuard.ReassertMs) };
                settleTimer.Tick += delegate { Settle(); };
            }
            settleTimer.Stop(); settleTimer.Start();
        }

        private void Settle()
        {
            if (WasClosed) { settleTimer.Stop(); return; }
            Point? back = PositionGuard.Reassert(new Point(State.X, State.Y), new Point(Left, Top), PositionGuard.Screens(this));
            if (back.HasValue) { MoveTo(back.Value); PositionRestores++; }
            // Once the widget is back (or the window has passed) moves are the user's again.
            if (back.HasValue || DateTime.UtcNow >= settleUntil) { settling = false; settleTimer.Stop(); }
        }

        private void Attach(bool rescued)
        {
            // The subclass is built by now (an organizer folds its own item grid), and nothing
            // animates before the window is loaded.
            SetCollapsed();
            IntPtr h = new WindowInteropHelper(this).Handle;
            var source = HwndSource.FromHwnd(h);
            if (source == null) return;
            source.AddHook(WndProc);
            // The saved pixels win over the DIP place when they were saved at this DPI: DIPs lose
            // the exact pixel at fractional scales.
            Native.RECT r;
            if (!rescued && source.CompositionTarget != null && Native.GetWindowRect(h, out r))
            {
                int dpi = (int)Math.Round(96 * source.CompositionTarget.TransformToDevice.M11);
                var screens = System.Windows.Forms.Screen.AllScreens.Select(s => new Rect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height)).ToList();
                Point? fix = PositionGuard.PixelFix(State.PxX, State.PxY, State.PxDpi, dpi, r.L, r.T, screens);
                if (fix.HasValue)
                {
                    placing = true;
                    try { Native.SetWindowPos(h, IntPtr.Zero, (int)fix.Value.X, (int)fix.Value.Y, 0, 0, Native.SWP_NOSIZE | SWP_NOZORDER | Native.SWP_NOACTIVATE); }
                    finally { placing = false; }
                    placedAt = new Point(Left, Top);
                }
            }
            if (PinnedToBottom) PinBottom();
        }

        // 锁定的组件：任何 z 序变化都改成放到最底层。
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_WINDOWPOSCHANGING && lParam != IntPtr.Zero && PinnedToBottom)
            {
                var pos = (WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(WINDOWPOS));
                if ((pos.flags & SWP_NOZORDER) == 0)
                {
                    pos.after = HWND_BOTTOM;
                    Marshal.StructureToPtr(pos, lParam, false);
                }
            }
            return IntPtr.Zero;
        }

        private void PinBottom()
        {
            IntPtr h = new WindowInteropHelper(this).Handle;
            if (h != IntPtr.Zero) Native.SetWindowPos(h, HWND_BOTTOM, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }

        // ---------------------------------------------------------------- drag

        private void PressDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || State.Locked || Shell) return;
            if (WidgetDrag.IsInteractive(e.OriginalSource as DependencyObject, this)) return;
            Point p = CursorInfo.Dip(this);
            dragOffset = new Vector(p.X - Left, p.Y - Top);
            dragging = CaptureMouse();
        }

        private void PointerMove(object sender, MouseEventArgs e)
        {
            if (dragging) { DragTo(CursorInfo.Dip(this), (Keyboard.Modifiers & ModifierKeys.Alt) != 0); return; }
            if (Surface.IsVisible) Surface.Pointer(e.GetPosition(Surface), Surface.ActualWidth, Surface.ActualHeight);
        }

        /// <summary>
        /// Puts the window under the pointer (minus the grab offset). Unless free (Alt held) or
        /// the magnet setting is off, the frame snaps to nearby widgets and screen edges and the
        /// guide lines show.
        /// </summary>
        internal void DragTo(Point screenPointer, bool free)
        {
            if (State.Locked) return;
            var p = new Point(screenPointer.X - dragOffset.X, screenPointer.Y - dragOffset.Y);
            if (!free && Program.S.Magnet)
            {
                var size = new Size(ActualWidth > 0 ? ActualWidth : base.Width, ActualHeight > 0 ? ActualHeight : base.Height);
                var snap = MagnetSnap.Snap(new Rect(p, size), Program.SnapTargets(this), CursorInfo.Areas(this), MagnetSnap.Threshold);
                p = new Point(snap.X, snap.Y);
                GuideOverlay.Show(snap.Guides);
            }
            else GuideOverlay.Hide();
            Left = p.X; Top = p.Y;
        }

        private void EndDrag()
        {
            if (!dragging) return;
            dragging = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
            GuideOverlay.Hide();
            Program.SaveSoon();
        }

        // ---------------------------------------------------------------- lock

        internal bool IsLocked { get { return State.Locked; } }

        internal void SetLocked(bool locked)
        {
            State.Locked = locked;
            UpdateLockItem();
            if (grip != null) grip.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
            if (PinnedToBottom) PinBottom();
            Toast(locked ? "\uE72E" : "\uE785", locked ? "位置已锁定" : "位置已解锁");
            Program.Save();
        }

        internal static string LockActionText(bool locked) { return locked ? "解锁位置" : "锁定位置"; }
        internal static string LockStateText(bool locked) { return locked ? "位置已锁定" : "位置未锁定"; }

        // Two lines: the action, then the current state in a grey or amber that stays readable
        // on the light menu.
        private void UpdateLockItem()
        {
            if (lockItem == null) return;
            bool locked = State.Locked;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = LockActionText(locked) });
            panel.Children.Add(new TextBlock
            {
                Text = "当前：" + LockStateText(locked), FontSize = 11,
                Foreground = new SolidColorBrush(locked ? Color.FromRgb(138, 84, 0) : Color.FromRgb(96, 96, 96))
            });
            lockItem.Header = panel;
            lockItem.Icon = MenuTheme.Glyph(locked ? "\uE72E" : "\uE785");
        }

        // ---------------------------------------------------------------- look

        /// <summary>"liquid" | "frosted"; an explicit choice is remembered with the widget.</summary>
        protected virtual void Material(string material)
        {
            State.Material = material == "frosted" ? "frosted" : "liquid";
            State.MaterialSelected = true;
            Surface.SetMaterial(State.Material);
            Program.Save();
        }

        internal bool IsFrameless { get { return State.Frameless; } }

        internal void SetFrameless(bool frameless)
        {
            State.Frameless = frameless;
            ApplyLook();
            Program.Save();
        }

        internal void SetTextShadow(bool on)
        {
            State.NoTextShadow = !on;
            ApplyLook();
            Program.Save();
        }

        // Frameless: no glass panel and no border; the text gets a soft shadow instead so it
        // stays readable on the wallpaper.
        private void ApplyLook()
        {
            bool bare = State.Frameless;
            Surface.Visibility = bare ? Visibility.Collapsed : Visibility.Visible;
            if (!Shell) Frame.BorderThickness = new Thickness(bare ? 0 : 1);
            TextLayer.Effect = bare && !State.NoTextShadow ? WidgetLook.TextShadow() : null;
        }

        /// <summary>What shows the widget's text: Layout, or what a subclass shows in its place.</summary>
        protected virtual UIElement TextLayer { get { return Layout; } }

        internal void ApplyCrispText()
        {
            CrispText.Apply(Root, scale);
        }

        // ---------------------------------------------------------------- background picture

        internal bool HasBackgroundImage { get { return brush != null; } }
        private string BackgroundPath { get { return string.IsNullOrEmpty(State.BgImage) ? "" : Path.Combine(WidgetLook.Folder, State.BgImage); } }

        /// <summary>Copies the picture into the data folder and shows it; false for anything that does not decode.</summary>
        internal bool SetBackgroundFile(string path)
        {
            return UseBackground(WidgetLook.CopyIn(State.Id, path));
        }

        internal bool DropBackground(IDataObject data)
        {
            if (!WidgetLook.Droppable(data)) return false;
            var files = data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;
            // Dropped files decide alone: the first one that is a usable picture wins.
            if (files != null) return files.Where(AlbumLogic.IsImage).Any(SetBackgroundFile);
            return UseBackground(WidgetLook.CopyIn(State.Id, WidgetLook.BitmapFrom(data)));
        }

        internal bool PasteBackground()
        {
            if (WidgetLook.ClipboardFiles().Where(AlbumLogic.IsImage).Any(SetBackgroundFile)) return true;
            return UseBackground(WidgetLook.CopyIn(State.Id, WidgetLook.ClipboardImage()));
        }

        private bool UseBackground(string stored)
        {
            // CopyIn has already checked that the picture decodes.
            if (stored == null) return false;
            string old = BackgroundPath;
            State.BgImage = Path.GetFileName(stored);
            // The previous copy belongs to this widget alone, so it goes.
            if (old != "" && !string.Equals(old, stored, StringComparison.OrdinalIgnoreCase)) WidgetLook.Remove(old);
            ShowBackground();
            Program.Save();
            return true;
        }

        internal void ClearBackground()
        {
            if (BackgroundPath != "") WidgetLook.Remove(BackgroundPath);
            State.BgImage = "";
            ShowBackground();
            Program.Save();
        }

        internal void SetBackgroundFit(string fit)
        {
            State.BgFit = WidgetLook.NormalizeFit(fit);
            if (brush != null) brush.Stretch = WidgetLook.StretchFor(State.BgFit);
            Program.Save();
        }

        internal void SetBackgroundOpacity(double opacity)
        {
            State.BgOpacity = WidgetLook.ClampOpacity(opacity);
            picture.Opacity = State.BgOpacity;
            Program.Save();
        }

        internal void SetBackgroundDim(double dim)
        {
            State.BgDim = WidgetLook.ClampDim(dim);
            this.dim.Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(State.BgDim * 255), 0, 0, 0));
            Program.Save();
        }

        private void ShowBackground()
        {
            BitmapSource image = BackgroundPath == "" ? null : WidgetLook.Load(BackgroundPath);
            if (image == null)
            {
                brush = null; picture.Background = null;
                backLayer.Visibility = Visibility.Collapsed;
                return;
            }
            brush = new ImageBrush(image) { Stretch = WidgetLook.StretchFor(State.BgFit) };
            picture.Background = brush;
            picture.Opacity = WidgetLook.ClampOpacity(State.BgOpacity);
            dim.Background = new SolidColorBrush(Color.FromArgb((byte)Math.Round(WidgetLook.ClampDim(State.BgDim) * 255), 0, 0, 0));
            backLayer.Visibility = Visibility.Visible;
        }

        private void PickBackground()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "选择背景图片", Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp" };
            if (dialog.ShowDialog(this) == true && !SetBackgroundFile(dialog.FileName)) Toast("\uE783", "无法使用这张图片");
        }

        // ---------------------------------------------------------------- menu

        protected static MenuItem Item(string header, Action click, bool isChecked = false)
        {
            var item = new MenuItem { Header = header, IsChecked = isChecked };
            item.Click += delegate { click(); };
            return item;
        }

        /// <summary>
        /// The shared widget menu: material first (subclasses relabel or insert after it), size,
        /// lock, look, background, new widget, settings and close.
        /// </summary>
        protected virtual ContextMenu Menu()
        {
            var menu = new ContextMenu();
            materialItem = new MenuItem { Header = "材质设置" };
            materialItem.Items.Add(Item("玻璃 · 清透", () => Material("liquid")));
            materialItem.Items.Add(Item("磨砂 · 模糊", () => Material("frosted")));
            materialItem.SubmenuOpened += delegate { RefreshMenu(); };
            menu.Items.Add(materialItem);
            if (Scalable)
            {
                var size = Item("恢复默认大小", () => ResetSize(true));
                size.Tag = "size";
                menu.Items.Add(size);
            }
            lockItem = new MenuItem();
            lockItem.Click += delegate { SetLocked(!State.Locked); };
            UpdateLockItem();
            menu.Items.Add(lockItem);
            if (Scalable || this is OrganizerWindow)
            {
                framelessItem = Item("无边框 / 透明背景", () => SetFrameless(!State.Frameless));
                shadowItem = Item("文字阴影（无边框时）", () => SetTextShadow(State.NoTextShadow));
                menu.Items.Add(framelessItem);
                menu.Items.Add(shadowItem);
            }
            menu.Items.Add(BackgroundMenu());
            // Every kind of the catalog, placed where the menu was opened.
            var create = new MenuItem { Header = "新建组件", Tag = "new" };
            foreach (var kind in WidgetCatalog.Kinds)
            {
                string key = kind.Key;
                create.Items.Add(Item(kind.Value, () => Program.NewWidget(key, PlaceMode.LastRightClick)));
            }
            menu.Items.Add(create);
            menu.Items.Add(Item("打开设置", Program.ShowSettings));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("关闭组件", Disable));
            return menu;
        }

        private MenuItem BackgroundMenu()
        {
            var background = new MenuItem { Header = "自定义背景" };
            background.Items.Add(Item("选择图片…", PickBackground));
            background.Items.Add(Item("粘贴图片", () => { if (!PasteBackground()) Toast("\uE783", "剪贴板里没有可用的图片"); }));
            var fit = new MenuItem { Header = "适配方式" };
            foreach (string f in WidgetLook.Fits) { string v = f; fit.Items.Add(Item(WidgetLook.FitName(v), () => SetBackgroundFit(v))); }
            var opacity = new MenuItem { Header = "不透明度" };
            foreach (double o in new[] { 1, 0.8, 0.6, 0.4, 0.2 }) { double v = o; opacity.Items.Add(Item(Math.Round(v * 100) + "%", () => SetBackgroundOpacity(v))); }
            var darken = new MenuItem { Header = "暗化" };
            foreach (double d in new[] { 0, 0.25, 0.5, 0.7 }) { double v = d; darken.Items.Add(Item(Math.Round(v * 100) + "%", () => SetBackgroundDim(v))); }
            var remove = Item("移除背景", ClearBackground);
            background.Items.Add(fit); background.Items.Add(opacity); background.Items.Add(darken); background.Items.Add(remove);
            // The picture settings only mean something once there is a picture.
            background.SubmenuOpened += delegate
            {
                foreach (var item in new[] { fit, opacity, darken, remove }) item.IsEnabled = HasBackgroundImage;
                foreach (MenuItem item in fit.Items) item.IsChecked = Equals(item.Header, WidgetLook.FitName(State.BgFit));
            };
            return background;
        }

        private void RefreshMenu()
        {
            if (materialItem != null && materialItem.Items.Count >= 2)
            {
                ((MenuItem)materialItem.Items[0]).IsChecked = State.Material != "frosted";
                ((MenuItem)materialItem.Items[1]).IsChecked = State.Material == "frosted";
            }
            if (framelessItem != null) framelessItem.IsChecked = State.Frameless;
            if (shadowItem != null) { shadowItem.IsChecked = !State.NoTextShadow; shadowItem.IsEnabled = State.Frameless; }
            UpdateLockItem();
            MenuTheme.Decorate(ContextMenu);
        }

        /// <summary>
        /// 关闭组件: the widget is switched off the same way the widget manager does it (its data
        /// stays, so it can be shown again), then the window closes.
        /// </summary>
        protected virtual void Disable()
        {
            var entry = WidgetManager.List().FirstOrDefault(e => ReferenceEquals(e.Data, State));
            if (entry != null) WidgetManager.SetVisible(entry, false);
            else { State.Enabled = false; if (this is DockWindow) Program.S.Dock = false; Program.Save(); }
            if (!WasClosed) Close();
        }

        // ---------------------------------------------------------------- feedback

        /// <summary>A short note over the widget (Segoe MDL2 glyph + text) that fades after about 1.5 s.</summary>
        internal void Toast(string glyph, string text)
        {
            if (toast != null) Root.Children.Remove(toast);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(new TextBlock { Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
            var box = new Border
            {
                Child = row, Background = new SolidColorBrush(Color.FromArgb(215, 24, 26, 32)), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 7, 14, 7), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
            };
            Panel.SetZIndex(box, 100);
            toast = box;
            Root.Children.Add(box);
            if (toastTimer == null)
            {
                toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
                toastTimer.Tick += delegate { toastTimer.Stop(); FadeToast(); };
            }
            toastTimer.Stop(); toastTimer.Start();
        }

        private void FadeToast()
        {
            var box = toast;
            if (box == null) return;
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
            fade.Completed += delegate { Root.Children.Remove(box); if (toast == box) toast = null; };
            box.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>Shows where the widget is: brings it up, blinks it and says so.</summary>
        internal void Flash()
        {
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            if (!PinnedToBottom) Activate();
            Root.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(180))
                { AutoReverse = true, RepeatBehavior = new RepeatBehavior(3) });
            Toast("\uE707", "在这里");
        }

        /// <summary>
        /// Runs tick every so often on the UI thread, but not while the widget is hidden or
        /// collapsed; the timer keeps going, so the work resumes by itself.
        /// </summary>
        protected void Tick(int milliseconds, Action tick)
        {
            var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            timer.Tick += delegate { if (IsVisible && !State.Collapsed) tick(); };
            Timer = timer;
            timer.Start();
            Closed += delegate { timer.Stop(); };
        }
    }
}
