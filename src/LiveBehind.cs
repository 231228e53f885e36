/*
 * Keeps a separate blurred backdrop window the size of the pane, placed where the pane is on
 * screen and layered just under the owner window. The owner's move, resize, visibility and close
 * events, the pane's resize and a 1.5-second timer all lead to Sync, which passes the pane's
 * screen rectangle and scale to DockBackdrop. Position messages to the owner reorder the backdrop
 * at once, and closing the owner disposes everything.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using RWPoint = System.Windows.Point;
using RWSize = System.Windows.Size;

namespace ClearDesk
{
    // 实时衬底：一块与窗格等大、紧贴所有者正下方的模糊窗口（DockBackdrop），
    // 桌面、图标和其它窗口都从它透出。
    //
    // 所有者移动、缩放、显隐时同步位置与可见性；所有者的 Z 序变化时立即重排衬底；
    // 另有定时器作兜底同步。
    internal sealed class LiveBehind : IDisposable
    {
        // 每 1.5 秒兜底同步一次位置与可见性。
        private readonly DispatcherTimer order;
        private readonly FrameworkElement pane;
        private readonly Window owner;
        private DockBackdrop backdrop;
        private bool disposed;
        /// <summary>
        /// Counts instances created and not yet disposed: raised in the constructor, lowered once
        /// in Dispose.
        /// </summary>
        public static int ActiveCount;

        // 仅供自动化验证：关闭所有者消息触发的重排。生产环境保持 false。
        internal static bool TestDisableReorder;

        public bool Enabled { get { return backdrop != null && backdrop.Enabled; } }
        internal bool IsDirectlyBelowOwner
        {
            get
            {
                // With no backdrop or no owner there is nothing to compare, so the check reports
                // true.
                if (backdrop == null || owner == null) return true;
                return backdrop.IsDirectlyBelow(new WindowInteropHelper(owner).Handle);
            }
        }
        internal IntPtr Handle { get { return backdrop == null ? IntPtr.Zero : backdrop.Handle; } }

        // 所有者收到 WM_WINDOWPOSCHANGED 时立即按所有者重排衬底的 Z 序。
        private IntPtr OwnerMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
        {
            // Other messages are ignored. Returning zero without setting handled lets the owner
            // process the message as usual.
            if (msg == 0x0047 && backdrop != null && !disposed && !TestDisableReorder) backdrop.Reorder(hwnd);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Non-null once the hook is attached; Hook checks it so the handler is never added twice.
        /// </summary>
        private HwndSource hooked;

        // 所有者窗口尚未创建窗口句柄时没有钩子可挂，需等 SourceInitialized 再补挂。
        private void Hook()
        {
            if (owner == null || hooked != null) return;
            IntPtr handle = new WindowInteropHelper(owner).Handle;
            if (handle == IntPtr.Zero) return;
            hooked = HwndSource.FromHwnd(handle);
            if (hooked != null) hooked.AddHook(new HwndSourceHook(OwnerMessage));
        }

        public LiveBehind(FrameworkElement element)
        {
            pane = element;
            // Null when the element is not in a window; then no owner events are wired and Sync
            // returns at once.
            owner = Window.GetWindow(element);
            backdrop = new DockBackdrop { Radius = 22f };
            ActiveCount++;
            if (owner != null)
            {
                owner.LocationChanged += Changed;
                owner.SizeChanged += Changed;
                owner.IsVisibleChanged += Visible;
                owner.Closed += Closed;
            }
            element.SizeChanged += Changed;
            Hook();
            // The handle does not exist yet, so the hook is retried once the owner's source is
            // initialized.
            if (owner != null && hooked == null) owner.SourceInitialized += (a, b) => Hook();
            order = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1.5) };
            order.Tick += (a, b) => Sync();
            order.Start();
            Sync();
        }

        private void Changed(object sender, EventArgs e) { Sync(); }

        // 仅供验证：衬底窗口已显示时为 1，否则为 0。
        internal int TestShownCount { get { return backdrop != null && backdrop.Shown ? 1 : 0; } }
        private void Visible(object sender, DependencyPropertyChangedEventArgs e) { Sync(); }
        private void Closed(object sender, EventArgs e) { Dispose(); }

        // 所有者与窗格可见、尺寸有效时跟随窗格的屏幕位置；否则撤下。
        // 衬底自身的可见与 Z 序由 DockBackdrop 集中管理，这里只管它应放在哪里、盖住多大一块。
        public void Sync()
        {
            if (disposed || backdrop == null || owner == null) return;
            IntPtr ownerHwnd = new WindowInteropHelper(owner).Handle;
            if (ownerHwnd == IntPtr.Zero || !owner.IsVisible
                || !pane.IsVisible || pane.ActualWidth < 1 || pane.ActualHeight < 1
                || PresentationSource.FromVisual(pane) == null)
            {
                // A failed condition hides the backdrop with an empty rectangle rather than
                // disposing it, so a later Sync can show it again.
                backdrop.Sync(ownerHwnd, Rect.Empty, 1.0, false);
                return;
            }
            // Both corners are taken one unit inside the pane. The scale is screen distance over
            // DIP distance: for a 302-wide pane at 150%, the corners are 300 DIPs and 450 pixels
            // apart, giving 1.5.
            RWPoint topLeft = pane.PointToScreen(new RWPoint(1, 1));
            RWPoint bottomRight = pane.PointToScreen(new RWPoint(pane.ActualWidth - 1, pane.ActualHeight - 1));
            Hook();
            backdrop.Sync(ownerHwnd, new Rect(topLeft, bottomRight),
                (bottomRight.X - topLeft.X) / Math.Max(1, pane.ActualWidth - 2), true);
        }

        public void Dispose()
        {
            // Only the first call unhooks and counts down, so disposing via the owner's Closed
            // event and again later is harmless.
            if (disposed) return;
            disposed = true;
            ActiveCount--;
            order.Stop();
            if (owner != null)
            {
                owner.LocationChanged -= Changed;
                owner.SizeChanged -= Changed;
                owner.IsVisibleChanged -= Visible;
                owner.Closed -= Closed;
            }
            pane.SizeChanged -= Changed;
            // A new delegate for the same instance method compares equal to the one added, so
            // RemoveHook finds it.
            if (hooked != null) { hooked.RemoveHook(new HwndSourceHook(OwnerMessage)); hooked = null; }
            if (backdrop != null) { backdrop.Dispose(); backdrop = null; }
        }
    }
}
