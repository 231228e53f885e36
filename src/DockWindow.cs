/*
 * Builds and runs a bottom-of-screen dock: a glass plate on a canvas holding a launchpad button
 * and then one button per entry from the running-app tracker and the saved pin list, each with a
 * running-state dot beneath it. Rebuild recreates every button from scratch. It first records the
 * old positions and, when the item set changed while the dock is visible, hands them to
 * BeginTransition. BeginTransition animates matched items from their old slots, fades new and
 * removed ones, and arms a timer that calls FinishTransition to clear the animations and settle
 * the final window size. Pointer hover drives a per-frame Render loop that magnifies icons near
 * the cursor, dragging a pinned icon reorders the pin list, and files dropped on the window become
 * pins. The transitioning, rebuilding and dragging flags keep rebuilds, hover and drags from
 * running over a transition in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ClearDesk
{
    /// <summary>
    /// Dock window built on GlassWindow. It sizes and centres itself from the work area and the
    /// entry count, and sits above the work-area bottom by the configured offset.
    /// </summary>
    public class DockWindow : GlassWindow
    {
        // Orchestrates a viewport-token transition between item sets.
        const int TransitionMilliseconds = 240;
        /// <summary>
        /// Win32 message sent after the window's position, size or Z order has changed;
        /// WindowMessage watches for it to reorder the live backdrop.
        /// </summary>
        const int WM_WINDOWPOSCHANGED = 0x0047;
        /// <summary>
        /// Button and dot visuals of removed items. They stay on the canvas only while a transition
        /// fades them out; FinishTransition clears their animations, removes them and empties the
        /// list.
        /// </summary>
        readonly List<UIElement> retiring = new List<UIElement>();
        DispatcherTimer transitionTimer;
        bool transitioning;
        /// <summary>
        /// Set when Rebuild is called during a transition. FinishTransition consumes it and replays
        /// the rebuild only when its refresh argument is true.
        /// </summary>
        bool rebuildPending;
        /// <summary>
        /// Natural window size computed by Rebuild. During an animated rebuild the window is kept
        /// at the larger of the old and new sizes and shrinks to these values only in
        /// FinishTransition.
        /// </summary>
        double targetWidth;
        double targetHeight;
        Border plate, separator, marker;
        GlassPane dockGlass;
        DockBackdrop liveBackdrop;
        DesktopVisibility desktop;
        /// <summary>
        /// Rest icon size from the last Rebuild; magnification in Render scales from it and
        /// ResetMagnification returns to it.
        /// </summary>
        double baseSize;
        /// <summary>
        /// Snapshot of one item's geometry in screen terms (window Left/Top added to canvas
        /// coordinates), so positions stay valid when the window is resized and recentred between
        /// capture and transition.
        /// </summary>
        sealed class ItemPosition
        {
            public string Key;
            public Button Button;
            public Border Dot;
            public double X, Y, Size, DotX, DotY;
            public bool Running;
        }
        /// <summary>
        /// Key that matches items across rebuilds: null is the launchpad, pins are keyed by path
        /// and running apps by identity key. The prefixes keep a pinned item and an unpinned
        /// running item from ever sharing a key.
        /// </summary>
        static string ItemKey(DockEntry entry)
        {
            if (entry == null) return "launchpad";
            return entry.Pinned ? "pin:" + entry.PinPath : "running:" + entry.Identity.Key;
        }
        /// <summary>
        /// Buttons and dots are parallel lists, so index i gives the matching pair; index 0 is the
        /// launchpad, whose Tag is null.
        /// </summary>
        List<ItemPosition> CaptureItems()
        {
            var result = new List<ItemPosition>();
            for (int i = 0; i < buttons.Count; i++)
            {
                var entry = buttons[i].Tag as DockEntry;
                result.Add(new ItemPosition
                {
                    Key = ItemKey(entry),
                    Button = buttons[i],
                    Dot = dots[i],
                    X = Left + Canvas.GetLeft(buttons[i]),
                    Y = Top + Canvas.GetTop(buttons[i]),
                    Size = buttons[i].Width,
                    DotX = Left + Canvas.GetLeft(dots[i]),
                    DotY = Top + Canvas.GetTop(dots[i]),
                    Running = entry != null && entry.IsRunning,
                });
            }
            return result;
        }
        bool ItemsChanged(List<ItemPosition> previous)
        {
            var currentKeys = new[] { "launchpad" }.Concat(entries.Select(ItemKey));
            var currentRunning = new[] { false }.Concat(entries.Select(e => e.IsRunning));
            // Prepending the launchpad key and a false running flag lines the current list up with
            // the captured one. Keys compare case-insensitively, and Rebuild only calls this with
            // a non-empty list, so previous[0] always exists below.
            if (previous.Select(p => p.Key).SequenceEqual(currentKeys, StringComparer.OrdinalIgnoreCase)
                && previous.Select(p => p.Running).SequenceEqual(currentRunning))
                // Same items in the same state: only an icon size change counts.
                return Math.Abs(previous[0].Size - baseSize) > 0.1;
            return true;
        }
        /// <summary>
        /// Returns without animating when from is NaN (Canvas.GetLeft/GetTop on an element never
        /// positioned) or when the value would not change. HoldEnd keeps the end value until
        /// ClearAnimations removes the timeline.
        /// </summary>
        void Animate(UIElement element, DependencyProperty property, double from, double to, int milliseconds = 240)
        {
            if (double.IsNaN(from) || Math.Abs(from - to) < 0.001) return;
            element.BeginAnimation(property, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd,
            });
        }
        /// <summary>
        /// Replaces the element's RenderTransform with a new ScaleTransform already set to the end
        /// scale, then animates both axes with one shared animation. The origin sits a little below
        /// the icon's centre, so scaling pivots there.
        /// </summary>
        static void AnimateScale(UIElement element, double from, double to, int milliseconds)
        {
            var scale = new ScaleTransform(to, to);
            element.RenderTransformOrigin = new Point(.5, .65);
            element.RenderTransform = scale;
            var scaleAnimation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }
        /// <summary>
        /// Called by Rebuild after the new buttons are laid out at their final places. Each
        /// animation runs from a captured old value to the current laid-out value, so the fresh
        /// layout is the target and nothing is computed twice.
        /// </summary>
        void BeginTransition(List<ItemPosition> previous, double previousPlateWidth, double previousPlateHeight, bool hadSeparator, double separatorX)
        {
            transitioning = true;
            // Pointer magnification is cancelled for the duration of the transition.
            cursor = double.NaN;
            // Clearing the glass highlight here matches what ResetMagnification does during a
            // transition.
            dockGlass.ResetPointer();

            // Working copy: matched items are removed from it, and whatever is left after the loop
            // no longer exists in the new set.
            var remaining = new List<ItemPosition>(previous);
            for (int i = 0; i < buttons.Count; i++)
            {
                var button = buttons[i];
                var entry = button.Tag as DockEntry;
                // Takes the first unmatched previous item with the same key. Because a match is
                // removed, duplicate keys pair up in order instead of all animating from one slot.
                var match = remaining.FirstOrDefault(p => string.Equals(p.Key, ItemKey(entry), StringComparison.OrdinalIgnoreCase));
                bool newRunning = entry != null && entry.IsRunning;
                if (match != null)
                {
                    remaining.Remove(match);
                    // Subtracting the new Left turns a screen position back into a canvas
                    // coordinate of the resized window; e.g. old X 500 with new Left 300 starts
                    // the button at canvas 200.
                    Animate(button, Canvas.LeftProperty, match.X - Left, Canvas.GetLeft(button));
                    Animate(button, Canvas.TopProperty, match.Y - Top, Canvas.GetTop(button));
                    Animate(button, WidthProperty, match.Size, button.Width);
                    Animate(button, HeightProperty, match.Size, button.Height);
                    Animate(dots[i], Canvas.LeftProperty, match.DotX - Left, Canvas.GetLeft(dots[i]));
                    Animate(dots[i], Canvas.TopProperty, match.DotY - Top, Canvas.GetTop(dots[i]));
                    // The dot is animated only if it was or is shown. 1→0 fades out a stopped app
                    // (made Visible first so the fade can be seen), 0→1 fades in a started one,
                    // and 1→1 is skipped by Animate.
                    if (match.Running || newRunning)
                    {
                        dots[i].Visibility = Visibility.Visible;
                        Animate(dots[i], OpacityProperty, match.Running ? 1 : 0, newRunning ? 1 : 0, 160);
                    }
                }
                else
                {
                    // Items with no match fade in while growing from 72% scale.
                    Animate(button, OpacityProperty, 0, 1, 180);
                    AnimateScale(button, .72, 1, TransitionMilliseconds);
                    Animate(dots[i], OpacityProperty, 0, 1, 180);
                }
            }

            // Removed items keep their old slots and fade in place.  They are inert: no
            // context menu, ToolTip, drag source, or activation may take precedence over
            // the incoming item during the short overlap.
            foreach (var leaving in remaining)
            {
                leaving.Button.IsHitTestVisible = false;
                leaving.Button.ContextMenu = null;
                leaving.Button.ToolTip = null;
                // Rebuild already removed these visuals from the canvas. They are re-added at
                // their previous spots in the new canvas coordinates, and since the buttons and
                // dots lists no longer hold them, LayoutIcons leaves them where they are.
                Canvas.SetLeft(leaving.Button, leaving.X - Left);
                Canvas.SetTop(leaving.Button, leaving.Y - Top);
                Canvas.SetLeft(leaving.Dot, leaving.DotX - Left);
                Canvas.SetTop(leaving.Dot, leaving.DotY - Top);
                canvas.Children.Add(leaving.Button);
                canvas.Children.Add(leaving.Dot);
                retiring.Add(leaving.Button);
                retiring.Add(leaving.Dot);
                Animate(leaving.Button, OpacityProperty, 1, 0, 170);
                AnimateScale(leaving.Button, 1, .55, 200);
                // Sinks 8 px while fading and shrinking.
                Animate(leaving.Button, Canvas.TopProperty, leaving.Y - Top, leaving.Y - Top + 8, 200);
                Animate(leaving.Dot, OpacityProperty, 1, 0, 120);
            }

            // LayoutIcons has already sized the plate for the new set, so its current size is the
            // animation target.
            double targetPlateWidth = plate.Width, targetPlateHeight = plate.Height;
            Animate(plate, WidthProperty, previousPlateWidth, targetPlateWidth);
            Animate(plate, HeightProperty, previousPlateHeight, targetPlateHeight);
            // Keeps the plate horizontally centred in the window while its width animates.
            Animate(plate, Canvas.LeftProperty, (Width - previousPlateWidth) / 2, (Width - targetPlateWidth) / 2);
            // The clip's rectangle animates in step with the plate, so the 25 px rounded corners
            // follow the moving edge. LayoutIcons replaces this clip on its next call.
            var clip = new RectangleGeometry(new Rect(0, 0, targetPlateWidth, targetPlateHeight), 25, 25);
            plate.Clip = clip;
            clip.BeginAnimation(RectangleGeometry.RectProperty, new RectAnimation(
                new Rect(0, 0, previousPlateWidth, previousPlateHeight),
                new Rect(0, 0, targetPlateWidth, targetPlateHeight),
                TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

            // Three separator cases: still present, it slides from its old X; newly present, it
            // fades in; removed, it is put back at its old X and fades out.
            if (separatorBefore >= 0)
            {
                if (hadSeparator) Animate(separator, Canvas.LeftProperty, separatorX - Left, Canvas.GetLeft(separator));
                else Animate(separator, OpacityProperty, 0, 1, 180);
            }
            else if (hadSeparator)
            {
                Canvas.SetLeft(separator, separatorX - Left);
                // FinishTransition takes it off the canvas again because separatorBefore is
                // negative.
                canvas.Children.Add(separator);
                Animate(separator, OpacityProperty, 1, 0, 160);
            }

            // Fires once, 20 ms after the 240 ms animations end, at Render priority;
            // FinishTransition stops and drops it.
            transitionTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(TransitionMilliseconds + 20)
            };
            transitionTimer.Tick += delegate { FinishTransition(true); };
            transitionTimer.Start();
        }

        /// <summary>
        /// Passing null to BeginAnimation removes the property's timeline, so the local value set
        /// by LayoutIcons applies again. The transform reset drops any scale or bounce left behind.
        /// </summary>
        static void ClearAnimations(UIElement element)
        {
            foreach (var property in new[] { Canvas.LeftProperty, Canvas.TopProperty, WidthProperty, HeightProperty, OpacityProperty })
                element.BeginAnimation(property, null);
            element.RenderTransform = Transform.Identity;
        }

        /// <summary>
        /// The transitioning flag makes repeat calls return at once, so the timer tick, a click,
        /// hiding and Closed can all call it. Passing false (from Closed) suppresses the deferred
        /// rebuild.
        /// </summary>
        void FinishTransition(bool refresh)
        {
            if (!transitioning) return;
            transitionTimer.Stop();
            transitionTimer = null;
            transitioning = false;
            // Read and cleared first, so the Rebuild at the end starts with no pending flag and,
            // with transitioning already false, is not deferred again.
            bool rebuildNeeded = rebuildPending;
            rebuildPending = false;
            // Clear the retained timelines so the authored values apply again, and drop
            // the retiring visuals. A closed dock only tears down its visuals.
            foreach (var element in retiring)
            {
                ClearAnimations(element);
                canvas.Children.Remove(element);
            }
            retiring.Clear();
            foreach (var b in buttons) ClearAnimations(b);
            for (int i = 0; i < dots.Count; i++)
            {
                ClearAnimations(dots[i]);
                // Dot 0 belongs to the launchpad, so dot i maps to entries[i - 1]. Running dots
                // are shown and the rest collapsed, which undoes the Visible set earlier for
                // fade-outs.
                dots[i].Visibility = i > 0 && entries[i - 1].IsRunning ? Visibility.Visible : Visibility.Collapsed;
            }
            ClearAnimations(plate);
            ClearAnimations(separator);
            // Removes the separator that was re-added only to fade out.
            if (separatorBefore < 0) canvas.Children.Remove(separator);
            if (WasClosed) return;
            // Shrinks the window from the transition size to the natural size and recentres it.
            // ApplyOffset then recomputes the shown top, and LayoutIcons repositions everything
            // for the smaller canvas.
            Width = targetWidth; Height = targetHeight;
            var work = SystemParameters.WorkArea;
            Left = work.Left + (work.Width - Width) / 2;
            Top = work.Bottom - Height - Program.S.DockOffset;
            ApplyOffset();
            LayoutIcons();
            // Only a rebuild held back during the transition is replayed.
            if (refresh && rebuildNeeded) Rebuild();
        }

        internal bool TestTransitioning { get { return transitioning; } }
        /// <summary>
        /// Retiring counts and opacity look only at buttons, so the dots in the same list are
        /// ignored; with no retiring button the opacity reads 0.
        /// </summary>
        internal int TestRetiringCount { get { return retiring.OfType<Button>().Count(); } }
        internal double TestRetiringOpacity { get { return retiring.OfType<Button>().Select(b => b.Opacity).DefaultIfEmpty(0).First(); } }
        internal double TestPlateWidth { get { return plate.Width; } }

        /// <summary>
        /// The one drawing surface. Child 0 is always the plate, which Rebuild keeps while clearing
        /// the rest.
        /// </summary>
        readonly Canvas canvas = new Canvas();
        /// <summary>
        /// Parallel lists indexed by item position: index 0 is the launchpad, and index i &gt; 0 is
        /// entries[i - 1].
        /// </summary>
        readonly List<Button> buttons = new List<Button>();
        /// <summary>
        /// Current icon sizes, magnified during hover and reset to baseSize at rest.
        /// </summary>
        readonly List<double> sizes = new List<double>();
        readonly List<Border> dots = new List<Border>();
        readonly RunningApps running = new RunningApps();
        List<DockEntry> entries = new List<DockEntry>();
        public int AnimatedFrames { get { return frames; } }
        /// <summary>
        /// Pointer X in canvas coordinates, or NaN when no magnification is wanted; Render treats
        /// NaN as far from every icon.
        /// </summary>
        double cursor = double.NaN;
        bool rendering, dragging, rebuilding;
        TimeSpan lastFrame;
        int frames;
        /// <summary>
        /// separatorBefore is the button index the separator precedes, or -1 when nothing is
        /// unpinned. dropIndex is the pin slot found while dragging, and pinnedCount is the number
        /// of pinned entries.
        /// </summary>
        int separatorBefore = -1, dropIndex, pinnedCount;
        Button dragSource;
        Point dragDown;
        /// <summary>
        /// Debounce timer for tracker changes, created on first use by ScheduleRebuild.
        /// </summary>
        DispatcherTimer rebuildTimer;
        /// <summary>
        /// Signature of the entry list the current buttons were built from, compared by
        /// RebuildIfChanged.
        /// </summary>
        string builtSignature;
        internal int RebuildCount, SkippedRebuilds;
        DockAutoHide autoHide;
        /// <summary>
        /// Win32 window-title read used by WindowTitle for the open-windows submenu.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr h, StringBuilder text, int count);
        internal DockAutoHide AutoHide { get { return autoHide; } }
        /// <summary>
        /// Creates the auto-hide helper on first call when Loaded has not done so, and returns the
        /// same instance afterwards.
        /// </summary>
        internal DockAutoHide TestAutoHide()
        {
            if (autoHide == null) autoHide = new DockAutoHide(this);
            return autoHide;
        }

        /// <summary>
        /// Replaces the glass window's normal content with the canvas and plate, wires pointer,
        /// file-drop, icon-drag, lifecycle and backdrop events, then runs a first Rebuild. Services
        /// that need the window handle start in Loaded.
        /// </summary>
        public DockWindow() : base(Program.Widget("dock", 0, 0, 620, 140), "Dock")
        {
            // Borderless surface: no frame chrome, no resize grip, icons edge to edge.
            Frame.BorderThickness = new Thickness(0);
            // The root holds only the canvas, with its clip and background removed.
            Root.Children.Clear();
            Root.Clip = null;
            Root.Children.Add(canvas);
            Root.Background = null;
            Layout.Visibility = Visibility.Collapsed;
            plate = new Border
            {
                CornerRadius = new CornerRadius(25),
                BorderThickness = new Thickness(1),
                BorderBrush = GlassSurface.Highlight(),
            };
            // The glass pane is both the plate's content and the window's Surface; Render moves
            // its pointer highlight.
            dockGlass = new GlassPane(State.Material);
            Surface = dockGlass;
            plate.Child = dockGlass;
            canvas.Children.Add(plate);
            // Created once and reused across rebuilds; it is on the canvas only while
            // separatorBefore is non-negative.
            separator = new Border
                {
                    Width = 1,
                    Background = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
                    IsHitTestVisible = false,
                };
            // Insertion marker shown by DragMoveIcon while a pin is being dragged and hidden by
            // CancelDrag.
            marker = new Border
                {
                    Width = 3, Height = 42, Background = Brushes.White,
                    CornerRadius = new CornerRadius(2),
                    IsHitTestVisible = false, Visibility = Visibility.Collapsed,
                };
            AllowDrop = true;
            // Offers a link effect only for file drops, so any other data is refused.
            DragOver += (s, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Link : DragDropEffects.None; e.Handled = true; };
            Drop += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // A dropped path is pinned only if it exists as a file or folder, is not
                    // already pinned, and the pin list has fewer than 32 entries. Save and Rebuild
                    // run once after the whole batch, even when nothing was added.
                    foreach (string p in (string[])e.Data.GetData(DataFormats.FileDrop))
                        if ((File.Exists(p) || Directory.Exists(p)) && !Program.S.Pins.Contains(p) && Program.S.Pins.Count < 32)
                            Program.S.Pins.Add(p);
                    Program.Save(); Rebuild();
                }
            };
            MouseMove += (s, e) =>
            {
                // Render-only instances and running transitions ignore pointer hover.
                if (Program.Rendering || transitioning) return;
                // Canvas-relative, the same coordinates Render uses for icon centres.
                cursor = e.GetPosition(canvas).X;
                StartFrames();
            };
            MouseLeave += (s, e) =>
            {
                if (Program.Rendering) return;
                // The frame loop keeps running after the pointer leaves, so icons ease back to
                // base size instead of snapping.
                cursor = double.NaN;
                StartFrames();
            };
            // Adds a launchpad item at the top of the inherited context menu.
            ContextMenu.Items.Insert(0, Item("打开桌面启动台", Program.Launchpad));
            // Tracker changes go through the debounced ScheduleRebuild instead of rebuilding on
            // every event.
            running.Changed += delegate { ScheduleRebuild(); };
            // On close everything is stopped and disposed. FinishTransition(false) removes
            // transition visuals without a deferred rebuild, and its WasClosed check skips
            // resizing.
            Closed += delegate { if (rebuildTimer != null) rebuildTimer.Stop(); StopFrames(); FinishTransition(false); running.Dispose(); if (desktop != null) desktop.Dispose(); if (autoHide != null) autoHide.Dispose(); if (liveBackdrop != null) { liveBackdrop.Dispose(); liveBackdrop = null; } };
            Loaded += delegate
            {
                // The window handle exists only once loaded, so the message hook and the first
                // backdrop update happen here.
                var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                if (source != null) source.AddHook(WindowMessage);
                UpdateBackdrop();
                // Render-only instances never start app tracking, desktop visibility
                // or auto-hide.
                if (!Program.Rendering)
                {
                    running.Start();
	                    desktop = new DesktopVisibility(this);
	                    desktop.Start();
	                    autoHide = new DockAutoHide(this);
	                    autoHide.Start();
                }
            };
            // Hiding ends magnification and any drag. During a transition ResetMagnification also
            // finishes it when the dock is no longer visible.
            IsVisibleChanged += delegate { ResetMagnification(); CancelDrag(); SyncBackdrop(); };
            Deactivated += delegate { ResetMagnification(); };
            SizeChanged += delegate { Root.Clip = null; };
            // Backdrop bounds follow every layout pass of the plate and every window move.
            plate.LayoutUpdated += delegate { SyncBackdrop(); };
            LocationChanged += delegate { SyncBackdrop(); };
            PreviewMouseMove += DragMoveIcon;
            PreviewMouseLeftButtonUp += DropIcon;
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { CancelDrag(); e.Handled = true; } };
            // Losing capture must also return the source item; otherwise a missed mouse-up
            // leaves it translucent until the next rebuild.
            LostMouseCapture += (s, e) => { if (dragging && e.OriginalSource == this) CancelDrag(); };
            // IsLoaded is still false here, so this first build never animates.
            Rebuild();
        }

        // Identity of the built item set: pin paths or running-app keys plus running state.
        internal static string Signature(IEnumerable<DockEntry> list)
        {
            // Each entry contributes P:path, or R: plus its identity key (empty when there is
            // none), followed by + or - for running state, joined with |; e.g. one running pin and
            // one idle app give "P:x+|R:y-". Unlike ItemKey, this is compared ordinally.
            return string.Join("|", list.Select(e => (e.PinPath != null ? "P:" + e.PinPath : "R:" + (e.Identity == null ? "" : e.Identity.Key)) + (e.IsRunning ? "+" : "-")));
        }

        /// <summary>
        /// Restarting the timer on every call debounces bursts, so the check runs 250 ms after the
        /// last change at Background priority. Nothing is scheduled once closed.
        /// </summary>
        void ScheduleRebuild()
        {
            if (WasClosed) return;
            if (rebuildTimer == null)
            {
                rebuildTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(250) };
                rebuildTimer.Tick += delegate { rebuildTimer.Stop(); RebuildIfChanged(); };
            }
            rebuildTimer.Stop();
            rebuildTimer.Start();
        }

        /// <summary>
        /// Holds off while dragging or while an icon's menu is open, since Rebuild would discard
        /// those buttons; the menu's Closed handler rebuilds afterwards. An unchanged signature
        /// only bumps SkippedRebuilds. Returns whether Rebuild ran.
        /// </summary>
        internal bool RebuildIfChanged()
        {
            if (WasClosed || dragging || buttons.Any(b => b.ContextMenu != null && b.ContextMenu.IsOpen)) return false;
            if (Signature(running.Entries(Program.S.Pins)) == builtSignature) { SkippedRebuilds++; return false; }
            Rebuild();
            return true;
        }

        // Top of the dock while it is shown.
        internal double ShownTop { get; private set; }

        // Recomputes the shown position; a hidden dock keeps its current top and
        // leaves it to the auto-hide logic.
        internal void ApplyOffset()
        {
            if (WasClosed) return;
            var work = SystemParameters.WorkArea;
            // E.g. a work-area bottom of 1040, height 150 and offset 10 give ShownTop 880.
            ShownTop = work.Bottom - Height - Program.S.DockOffset;
            if (autoHide == null || !autoHide.Hidden)
            {
                // Removes any animation on Top, so the local value assigned next is not overridden
                // by it.
                BeginAnimation(TopProperty, null);
                Top = ShownTop;
            }
            // Auto-hide re-evaluates after every offset change, whether or not the dock is hidden.
            if (autoHide != null) autoHide.Evaluate();
        }

        internal void RefreshAutoHide()
        {
            if (autoHide != null) autoHide.Evaluate();
        }

        /// <summary>
        /// After the base class applies the material, the live backdrop is created or disposed to
        /// match it.
        /// </summary>
        protected override void Material(string material)
        {
            base.Material(material);
            UpdateBackdrop();
        }

        /// <summary>
        /// Relies on the base menu's first item being the material submenu, with its first two
        /// choices at indices 0 and 1.
        /// </summary>
        protected override ContextMenu Menu()
        {
            var menu = base.Menu();
            // Relabel the material choices for the dock's live backdrop.
            var material = (MenuItem)menu.Items[0];
            ((MenuItem)material.Items[0]).Header = "玻璃 · 实时清透";
            ((MenuItem)material.Items[1]).Header = "磨砂 · 实时模糊";
            return menu;
        }

        /// <summary>
        /// Only the "frosted" material gets a live backdrop, and switching to any other disposes
        /// it. Before Loaded this does nothing; the Loaded handler calls it again.
        /// </summary>
        void UpdateBackdrop()
        {
            if (!IsLoaded || WasClosed) return;
            if (State.Material == "frosted" && liveBackdrop == null)
                liveBackdrop = new DockBackdrop();
            if (State.Material != "frosted" && liveBackdrop != null)
            {
                liveBackdrop.Dispose(); liveBackdrop = null;
            }
            SyncBackdrop();
        }

        // Keeps the live backdrop aligned with the plate's screen bounds.
        internal void SyncBackdrop()
        {
            if (liveBackdrop == null || WasClosed) return;
            IntPtr h = new WindowInteropHelper(this).Handle;
            // A hidden or not yet measured plate is passed as Rect.Empty with the enabled flag
            // false.
            if (!IsVisible || plate.ActualWidth < 1 || plate.ActualHeight < 1)
            {
                liveBackdrop.Sync(h, Rect.Empty, 1, false);
                return;
            }
            var p = plate.PointToScreen(new Point(0, 0));
            var e = plate.PointToScreen(new Point(plate.ActualWidth, plate.ActualHeight));
            // PointToScreen gives device pixels, so the width ratio is the display scale; e.g. a
            // 300-unit plate spanning 450 pixels passes 1.5.
            liveBackdrop.Sync(h, new Rect(p, e), (e.X - p.X) / plate.ActualWidth, true);
        }

        internal IntPtr TestBackdropHandle { get { return liveBackdrop == null ? IntPtr.Zero : liveBackdrop.Handle; } }
        internal bool TestLiveFrost { get { return liveBackdrop != null && liveBackdrop.Enabled; } }

        /// <summary>
        /// Always returns zero and never sets handled, so every message continues to normal
        /// processing.
        /// </summary>
        IntPtr WindowMessage(IntPtr h, int m, IntPtr w, IntPtr l, ref bool handled)
        {
            // After a position change, keep the backdrop window ordered relative to the dock.
            if (m == WM_WINDOWPOSCHANGED && liveBackdrop != null) liveBackdrop.Reorder(h);
            return IntPtr.Zero;
        }

        public void Rebuild()
        {
            // The rebuilding flag drops re-entrant calls made from inside a rebuild, for example
            // through layout events.
            if (rebuilding || WasClosed) return;
            // A running transition owns the current children; the rebuild is deferred
            // until the transition finishes.
            if (transitioning) { rebuildPending = true; return; }
            rebuilding = true;
            try
            {
            StopFrames();
            // Old buttons keep their current positions until the plate has been
            // rebuilt; record those old bounds before Clear() throws them away.
            var previousItems = CaptureItems();
            // Old window, plate and separator geometry, captured before this rebuild changes any
            // of it.
            double previousWidth = Width, previousHeight = Height;
            double previousPlateWidth = plate.Width, previousPlateHeight = plate.Height;
            double previousSeparatorX = Left + Canvas.GetLeft(separator);
            bool previousSeparator = separatorBefore >= 0;
            // Removes every child except index 0, the plate; the separator and marker are added
            // back below only as needed.
            for (int i = canvas.Children.Count - 1; i >= 1; i--) canvas.Children.RemoveAt(i);
            buttons.Clear(); sizes.Clear(); dots.Clear();
            entries = running.Entries(Program.S.Pins);
            builtSignature = Signature(entries);
            RebuildCount++;
            pinnedCount = entries.Count(e => e.Pinned);
            // The +1 accounts for the launchpad at button 0; e.g. 3 pins give 4, so the separator
            // sits between the last pin and the first running app.
            separatorBefore = entries.Any(e => !e.Pinned) ? pinnedCount + 1 : -1;
            var work = SystemParameters.WorkArea;
            int count = entries.Count + 1;
            // devider is the 18 px the separator adds to the row.
            double devider = separatorBefore >= 0 ? 18 : 0;
            // The configured size, shrunk so count icons with 9 px gaps fit the work width minus
            // 180 px, but never below 16. E.g. width 1920, count 11 with separator: (1920 - 180 -
            // 18) / 11 - 9 ≈ 147.5, so a configured 56 stands.
            baseSize = Math.Min(Program.S.DockSize, Math.Max(16, (work.Width - 180 - devider) / count - 9));
            // In that example 40 + 11 × 65 + 130 + 18 = 903, capped at the work width minus 20.
            targetWidth = Math.Min(work.Width - 20, 40 + count * (baseSize + 9) + 130 + devider);
            // With icons of 56 that is 56 × 1.8 + 46 = 146.8.
            targetHeight = baseSize * 1.8 + 46;
            // Animates only while shown, with previous items to start from, and when keys, running
            // states or icon size changed.
            bool animate = IsLoaded && IsVisible && previousItems.Count > 0 && ItemsChanged(previousItems);
            // While animating, the window takes the larger of the old and new sizes so both
            // outgoing and incoming items fit; FinishTransition shrinks it.
            Width = animate ? Math.Max(previousWidth, targetWidth) : targetWidth;
            Height = animate ? Math.Max(previousHeight, targetHeight) : targetHeight;
            State.Height = targetHeight; // remember the natural size, not the widest seen
            Left = work.Left + (work.Width - Width) / 2;
            ShownTop = work.Bottom - Height - Program.S.DockOffset;
            // A hidden dock keeps its Top and leaves placement to auto-hide.
            if (autoHide == null || !autoHide.Hidden) Top = ShownTop;
            // The launchpad is always button 0, ahead of every entry.
            AddIcon(null);
            foreach (var e in entries) AddIcon(e);
            if (separatorBefore >= 0) canvas.Children.Add(separator);
            // The marker is added last, so it draws above the icons.
            canvas.Children.Add(marker);
            LayoutIcons();
            // Transition targets are the positions LayoutIcons just set.
            if (animate) BeginTransition(previousItems, previousPlateWidth, previousPlateHeight, previousSeparator, previousSeparatorX);
            }
            finally
            {
                rebuilding = false;
            }
        }

        /// <summary>
        /// Creates one button and dot for entry (null is the launchpad) and appends them to the
        /// parallel lists and the canvas; LayoutIcons positions them.
        /// </summary>
        void AddIcon(DockEntry entry)
        {
            var button = new Button
            {
                Template = FluidUI.IconTemplate(),
                Width = baseSize, Height = baseSize,
                ToolTip = entry == null ? "启动台" : entry.Title,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,               // transparent mouse-capture surface
                Padding = new Thickness(0), Margin = new Thickness(0),
                Tag = entry,
            };
            ToolTipService.SetInitialShowDelay(button, 550);
            ToolTipService.SetPlacement(button, PlacementMode.Top);
            if (entry == null)                                  // the launchpad: a little 3x3 grid
            {
                // A fixed 42×42 grid scaled by the Viewbox, which LayoutIcons sizes to 73% of the
                // icon.
                var grid = new UniformGrid { Rows = 3, Columns = 3, Width = 42, Height = 42 };
                for (int i = 0; i < 9; i++)
                    grid.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(3), Background = Brushes.White, Margin = new Thickness(2.5),
                    });
                button.Content = new Viewbox { Child = grid };
            }
            else
            {
                var img = new System.Windows.Controls.Image { Stretch = Stretch.Uniform };
                button.Content = img;
                if (entry.Pinned)
                {
                    string pin = entry.PinPath, tip = entry.Title;
                    // Icons are bound through IconCache keyed by pin path, with a loader that
                    // reads the icon from that path.
                    IconCache.BindWith(img, pin, () => Native.Icon(pin), tip);
                }
                else
                {
                    // Running app: icon resolved from its icon request.
                    var req = entry.IconRequest();
                    string tip = entry.Title;
                    IconCache.BindWith(img, req.CacheKey, () => { string src; return AppIcons.Resolve(req, out src); }, tip);
                }
                // Only real entries get a context menu; the launchpad button has none.
                button.ContextMenu = EntryMenu(entry);
                // Rebuild is posted after the menu closes, because RebuildIfChanged skips while a
                // menu is open and a change may have been held back.
                button.ContextMenu.Closed += delegate
                {
                    Dispatcher.BeginInvoke(new Action(Rebuild));
                };
            }
            button.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // Only pinned items arm a drag. The press point is stored, and DragMoveIcon starts
                // the drag after 6 px of motion.
                if (entry != null && entry.Pinned) { dragSource = button; dragDown = e.GetPosition(canvas); dragging = false; }
            };
            button.Click += delegate
            {
                // A click that ends a drag is ignored, so reordering does not also launch the app.
                if (dragging) return;
                // Ends any running transition first, putting icons in their final places and
                // replaying a deferred rebuild.
                FinishTransition(true);
                ResetMagnification();
                if (entry == null) Program.Launchpad();
                else running.ActivateOrLaunch(entry);
                // No bounce when the action left the dock hidden.
                if (!IsVisible) return;
                // Bounce once over 340ms, then settle back.
                var bounce = new TranslateTransform();
                button.RenderTransform = bounce;
                var anim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(340) };
                // Rises 12 px over 110 ms, then returns to 0 by 340 ms with one bounce.
                anim.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(-12, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(110)),
                    new QuadraticEase { EasingMode = EasingMode.EaseOut }));
                anim.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(340)),
                    new BounceEase { Bounces = 1, Bounciness = 2 }));
                bounce.BeginAnimation(TranslateTransform.YProperty, anim);
            };
            var dot = new Border
            {
                Width = 4, Height = 4, CornerRadius = new CornerRadius(2), Background = Brushes.White,
                IsHitTestVisible = false,
                Visibility = entry != null && entry.IsRunning ? Visibility.Visible : Visibility.Collapsed,
            };
            // All three lists grow together, so index i names the same item in each.
            buttons.Add(button); sizes.Add(baseSize); dots.Add(dot);
            canvas.Children.Add(button); canvas.Children.Add(dot);
        }

        internal ContextMenu TestEntryMenu(DockEntry entry) { return EntryMenu(entry); }

        /// <summary>
        /// Builds a new menu for each entry on every rebuild. Order: admin run when supported, pin
        /// toggle, pin to launchpad, open location, window list, move left/right for pins, send
        /// submenu, then close.
        /// </summary>
        ContextMenu EntryMenu(DockEntry entry)
        {
            var menu = new ContextMenu();
            // Resolve the launchpad target once per menu.
            string padPath = entry.PinPath;
            // For unpinned entries the launchpad target comes from the tracker; an exception
            // leaves it null and that item is omitted.
            if (padPath == null && running != null)
                try { padPath = running.PinTarget(entry); } catch { }
            string sendPath = entry.PinPath ?? (entry.Identity == null ? null : entry.Identity.Exe);

            string adminPath = entry.PinPath ?? (entry.Identity == null ? null : entry.Identity.Exe);
            if (AdminRun.Supported(adminPath))
            {
                var admin = Item("以管理员身份运行", delegate { AdminRun.Run(adminPath); });
                admin.Tag = "admin";
                menu.Items.Add(admin);
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(Item(entry.Pinned ? "取消固定" : "固定到 Dock", delegate
            {
                // Unpinning removes the path. Pinning stores the tracker's target for the app
                // unless it is empty or already pinned; both save and rebuild.
                if (entry.Pinned) Program.S.Pins.Remove(entry.PinPath);
                else
                {
                    string target = running.PinTarget(entry);
                    if (!string.IsNullOrEmpty(target) && !Program.S.Pins.Contains(target)) Program.S.Pins.Add(target);
                }
                Program.Save(); Rebuild();
            }));
            if (!string.IsNullOrEmpty(padPath) && !LaunchpadStore.IsPinned(padPath))
            {
                menu.Items.Add(Item("固定到启动台", delegate { LaunchpadStore.Pin(new[] { padPath }); }));
            }
            menu.Items.Add(Item("打开所在位置", delegate
            {
                // Empty and shell: paths return without launching anything; otherwise Explorer
                // opens with the path selected, and a failure is logged.
                string path = entry.PinPath ?? entry.Identity.Exe;
                if (string.IsNullOrEmpty(path) || path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)) return;
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
                catch (Exception ex) { Program.Log(ex); }
            }));
            var close = Item("关闭应用", delegate
            {
                // A result of 0 shows a message instead of closing anything.
                if (running.CloseApplication(entry) == 0)
                    MessageBox.Show("未找到可关闭的窗口，或应用未接受关闭请求。", "ClearDesk");
            });
            close.ToolTip = "正常关闭该应用的所有窗口；未保存内容由应用自行提示。";
            // Starts from the entry's state at build time; the Opened handler refreshes the
            // tracker and recomputes it from the apps currently matched.
            close.IsEnabled = entry.IsRunning;
            menu.Opened += delegate
            {
                // Refresh running state so the close item reflects the app's current windows.
                running.Refresh();
                close.IsEnabled = running.Apps.Any(a => AppIdentity.Matches(a.Identity, entry.Identity));
            };
            // The window list appears only with two or more windows; each item activates its own
            // copy of the handle.
            if (entry.Running != null && entry.Running.Windows.Count > 1)
            {
                var windows = new MenuItem { Header = "已打开的窗口" };
                foreach (var hwnd in entry.Running.Windows)
                {
                    IntPtr window = hwnd;
                    windows.Items.Add(Item(WindowTitle(window), delegate { RunningApps.Activate(window); }));
                }
                menu.Items.Add(windows);
            }
            if (entry.Pinned)
            {
                menu.Items.Add(Item("向左移动", delegate
                {
                    // The index is looked up at click time. MovePin clamps the target, so moving
                    // the first pin left or the last pin right does nothing.
                    int i = Program.S.Pins.IndexOf(entry.PinPath);
                    MovePin(i, i - 1);
                }));
                menu.Items.Add(Item("向右移动", delegate
                {
                    int i = Program.S.Pins.IndexOf(entry.PinPath);
                    MovePin(i, i + 1);
                }));
            }
            if (!string.IsNullOrEmpty(sendPath) && !sendPath.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
            {
                // The send submenu fills its items when it opens.
                menu.Items.Add(SendMenu(sendPath));
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(close);
            return menu;
        }

        // Submenu listing the organizer boxes, filled each time it opens.
        internal static System.Windows.Controls.MenuItem SendMenu(string path)
        {
            var send = new System.Windows.Controls.MenuItem { Header = "发送至桌面收纳", Tag = "send" };
            // SubmenuOpened bubbles from nested items, so only opening this menu itself refills
            // the list.
            send.SubmenuOpened += delegate(object s, System.Windows.RoutedEventArgs e)
            {
                if (e.OriginalSource != send) return;
                send.Items.Clear();
                foreach (var box in Program.S.Boxes)
                {
                    var target = box;
                    var item = new System.Windows.Controls.MenuItem { Header = box.Title + (box.Enabled ? "" : "（已关闭）") };
                    // Each item captures its own box.
                    item.Click += delegate { Send(path, target); };
                    send.Items.Add(item);
                }
                send.Items.Add(new System.Windows.Controls.Separator());
                var fresh = new System.Windows.Controls.MenuItem { Header = "新建收纳格并添加" };
                // A null box asks the organizer to add the path to a new box.
                fresh.Click += delegate { Send(path, null); };
                send.Items.Add(fresh);
            };
            // Placeholder child that gives the item a submenu to open before it is filled; the
            // first opening clears it.
            send.Items.Add(new System.Windows.Controls.MenuItem { Header = "…" });
            return send;
        }

        /// <summary>
        /// A failure is shown in a message box instead of propagating.
        /// </summary>
        static void Send(string path, BoxData box)
        {
            try { Program.SendToOrganizer(path, box); }
            catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "未能添加到收纳"); }
        }

        /// <summary>
        /// Reads at most 511 characters into a 512-character buffer; an empty title falls back to a
        /// fixed label.
        /// </summary>
        static string WindowTitle(IntPtr h)
        {
            var text = new StringBuilder(512);
            GetWindowText(h, text, text.Capacity);
            return text.Length > 0 ? text.ToString() : "切换窗口";
        }

        /// <summary>
        /// Row width at current sizes: all icons, 9 px between each pair, plus 18 px for the
        /// separator. E.g. three 56 px icons without separator: 168 + 18 = 186.
        /// </summary>
        double Total()
        {
            double total = sizes.Sum() + Math.Max(0, sizes.Count - 1) * 9;
            if (separatorBefore >= 0) total += 18;
            return total;
        }

        /// <summary>
        /// Centres the row and bottom-aligns each icon 18 px above the window bottom, so magnified
        /// icons grow upward; dots sit 11 px from the bottom under each icon's centre. The plate
        /// spans the row plus 16 px on each side.
        /// </summary>
        void LayoutIcons()
        {
            double total = Total();
            double x = (Width - total) / 2;
            for (int i = 0; i < buttons.Count; i++)
            {
                if (i == separatorBefore)                      // vertical rule, not a drop target
                {
                    // The separator is drawn 4 px into its 18 px gap, which is added before the
                    // button at separatorBefore.
                    Canvas.SetLeft(separator, x + 4);
                    separator.Height = baseSize * 0.65;
                    Canvas.SetTop(separator, Height - baseSize - 12);
                    x += 18;
                }
                var button = buttons[i];
                button.Width = button.Height = sizes[i];
                Canvas.SetLeft(button, x);
                Canvas.SetTop(button, Height - 18 - sizes[i]);
                Canvas.SetLeft(dots[i], x + sizes[i] / 2 - 2);
                Canvas.SetTop(dots[i], Height - 11);
                var view = button.Content as Viewbox;
                if (view != null) view.Width = view.Height = sizes[i] * 0.73;
                x += sizes[i] + 9;
            }
            plate.Width = total + 32; plate.Height = baseSize + 28;
            Canvas.SetLeft(plate, (Width - plate.Width) / 2);
            Canvas.SetTop(plate, Height - plate.Height - 5);
            // Replaces the clip on every layout, including one animated by BeginTransition.
            plate.Clip = new RectangleGeometry(new Rect(0, 0, plate.Width, plate.Height), 25, 25);
        }
        /// <summary>
        /// Subscribes Render once; never while transitioning, closed or hidden. A zero lastFrame
        /// makes the first frame assume 1/60 s.
        /// </summary>
        void StartFrames() { if (!rendering && !transitioning && !WasClosed && IsVisible) { rendering = true; lastFrame = TimeSpan.Zero; CompositionTarget.Rendering += Render; } }
        // Cancels magnification: icon sizes, button transforms and the glass pointer
        // highlight return to rest. During a transition only the pointer is reset.
        internal void ResetMagnification()
        {
            // During a transition only the pointer is cleared; if the dock is no longer visible,
            // the transition is finished at once.
            if (transitioning) { cursor = double.NaN; dockGlass.ResetPointer(); if (!IsVisible) FinishTransition(true); return; }
            StopFrames(); cursor = double.NaN;
            // Resetting transforms also drops any click bounce still in progress.
            for (int i = 0; i < sizes.Count; i++) { sizes[i] = baseSize; buttons[i].RenderTransform = Transform.Identity; }
            dockGlass.ResetPointer();
            if (buttons.Count > 0) LayoutIcons();
        }
        internal double TestMaxScale { get { return sizes.Count == 0 ? 1 : sizes.Max() / baseSize; } }
        void StopFrames() { if (rendering) { CompositionTarget.Rendering -= Render; rendering = false; } }
        /// <summary>
        /// Per-frame magnification: each icon's target is baseSize grown by up to 55% by a raised
        /// cosine of its distance from the cursor, and sizes ease toward their targets.
        /// </summary>
        void Render(object sender, EventArgs e)
        {
            var now = ((RenderingEventArgs)e).RenderingTime;
            if (now == lastFrame) return;
            // Skip repeated frames; the time step is clamped to 50 ms.
            double dt = lastFrame == TimeSpan.Zero ? 1.0 / 60.0 : Math.Min(.05, (now - lastFrame).TotalSeconds);
            lastFrame = now;
            // At 60 fps dt ≈ 0.0167 gives step ≈ 0.26, so each frame closes about a quarter of the
            // remaining gap.
            double step = 1 - Math.Exp(-18 * dt);  // exponential approach to the raw target
            bool moving = false;
            // Centres come from rest sizes, not current ones, so targets do not depend on the
            // sizes being animated.
            double contentWidth = buttons.Count * (baseSize + 9) - 9 + (separatorBefore >= 0 ? 18 : 0);
            double start = (Width - contentWidth) / 2;
            for (int i = 0; i < sizes.Count; i++)
            {
                double center = start + i * (baseSize + 9) + baseSize / 2 + (separatorBefore >= 0 && i >= separatorBefore ? 18 : 0);
                double distance = double.IsNaN(cursor) ? 10000 : Math.Abs(cursor - center);
                // Raised cosine: 1 at the cursor, 0.5 at 77.5 px, 0 at 155 px and beyond; at
                // distance 0 a 56 px icon targets 56 × 1.55 = 86.8.
                double raw = distance < 155 ? (1 + Math.Cos(Math.PI * distance / 155)) / 2 : 0;
                double target = baseSize * (1 + 0.55 * raw);
                double change = target - sizes[i];
                // Within 0.07 px the size snaps to its target, and the loop unsubscribes after the
                // first frame in which no icon moved.
                if (Math.Abs(change) > 0.07) { sizes[i] += change * step; moving = true; }
                else sizes[i] = target;
            }
            // Move the glass highlight with the pointer, in plate coordinates.
            if (!double.IsNaN(cursor)) dockGlass.Pointer(new Point(cursor - (Width - plate.Width) / 2, 0), plate.Width, plate.Height);
            else dockGlass.Leave();
            LayoutIcons();
            frames++; if (!moving) StopFrames();
        }

        /// <summary>
        /// The plate's top in screen terms, using the same formula LayoutIcons uses: window Top
        /// plus Height minus (baseSize + 28) minus 5.
        /// </summary>
        public double PlateTop { get { return Top + Height - (baseSize + 28) - 5; } }

        // Move a pin in the pin list (pinned entries precede the separator, so
        // their indices 0..pinnedCount-1 equal their Pins indices) and rebuild.
        internal void MovePin(int from, int to)
        {
            if (from < 0 || from >= Program.S.Pins.Count) return;
            // Clamps the target into the list, so an out-of-range move becomes a no-op or a move
            // to the end.
            to = Math.Max(0, Math.Min(Program.S.Pins.Count - 1, to));
            if (from == to) return;
            string p = Program.S.Pins[from];
            Program.S.Pins.RemoveAt(from);
            Program.S.Pins.Insert(to, p);
            Program.Save(); Rebuild();
        }

        void DragMoveIcon(object sender, MouseEventArgs e)
        {
            // No drag starts or continues while a transition is running.
            if (transitioning) return;
            if (dragSource == null || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(canvas);
            // Motion under 6 px canvas units does not start a drag. Capturing the mouse keeps
            // moves and the release coming to the window.
            if (!dragging && (p - dragDown).Length < 6) return;
            if (!dragging)
            {
                dragging = true;
                Mouse.Capture(this);
                dragSource.Opacity = 0.45;
            }
            e.Handled = true;
            dropIndex = 0;
            // Counts pinned buttons (indices 1..pinnedCount) whose centres lie left of the
            // pointer, giving a slot 0..pinnedCount; e.g. a pointer between the second and third
            // of four pins gives 2.
            for (int i = 1; i <= pinnedCount; i++)
                if (p.X > Canvas.GetLeft(buttons[i]) + buttons[i].Width / 2) dropIndex++;
            // Past the last pin the marker sits 4 px after it; otherwise 5 px before the button at
            // the slot, which is dropIndex + 1 because of the launchpad.
            double x = dropIndex >= pinnedCount ? Canvas.GetLeft(buttons[pinnedCount]) + buttons[pinnedCount].Width + 4
                                                : Canvas.GetLeft(buttons[dropIndex + 1]) - 5;
            Canvas.SetLeft(marker, x);
            Canvas.SetTop(marker, Height - 64);
            marker.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A press without a drag only disarms. Otherwise the slot from DragMoveIcon becomes a
        /// target pin index.
        /// </summary>
        void DropIcon(object sender, MouseButtonEventArgs e)
        {
            if (dragSource == null) return;
            if (!dragging) { dragSource = null; return; }
            int from = Program.S.Pins.IndexOf(((DockEntry)dragSource.Tag).PinPath);
            int to = dropIndex;
            // Removing the source shifts later slots down one: pin 0 dropped at slot 3 goes to
            // index 2, landing between the old third and fourth pins.
            if (to > from) to--;
            var end = e.GetPosition(canvas);
            // A release outside the window only cancels.
            bool inside = end.X >= 0 && end.X <= ActualWidth && end.Y >= 0 && end.Y <= ActualHeight;
            e.Handled = true;
            // Restores the source's opacity and releases capture before MovePin rebuilds the
            // buttons.
            CancelDrag();
            if (inside) MovePin(from, to);
        }

        /// <summary>
        /// Safe to call at any time: it restores opacity, clears the drag state, hides the marker
        /// and releases capture only if held.
        /// </summary>
        void CancelDrag()
        {
            if (dragSource != null) dragSource.Opacity = 1;
            dragSource = null; dragging = false;
            if (marker != null) marker.Visibility = Visibility.Collapsed;
            if (IsMouseCaptured) ReleaseMouseCapture();
        }

        /// <summary>
        /// Places the simulated cursor at a fraction of the window width and starts the frame loop.
        /// </summary>
        public void TestHover(double fraction)
        { cursor = Width * fraction; StartFrames(); }      // tests only: simulate a hover

        // Test hooks.
        internal RunningApps TestRunning { get { return running; } }
        internal int TestTemporaryCount { get { return entries.Count(e => !e.Pinned); } }
        internal bool TestHasSeparator { get { return separatorBefore >= 0; } }
    }
}
