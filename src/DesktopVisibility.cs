/*
 * Keeps the dock window visible and topmost while the desktop is in front, and hides it, along
 * with any visible launchpad windows, when another window covers the dock's monitor or is
 * maximized on it. Foreground and minimize WinEvents each queue at most one pending Update on the
 * dock's dispatcher, and a 100 ms timer also polls. Classify rates a window as desktop (true),
 * blocking (false) or neutral (null), and ApplyForeground turns that into a remembered state plus
 * the window that caused hiding.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms;
using static ClearDesk.Native;

namespace ClearDesk {
    internal sealed class DesktopVisibility : IDisposable
    {
        private readonly DockWindow dock;
        /// <summary>
        /// Kept in a field so the delegate handed to the native hooks stays reachable until they
        /// are removed.
        /// </summary>
        private EventProc callback;
        private IntPtr hook;
        private IntPtr minimizeHook;
        private IntPtr blocker;
        private DispatcherTimer fallback;
        /// <summary>
        /// queued is true while one dispatcher call is pending, so a burst of events collapses into
        /// a single Update.
        /// </summary>
        private bool disposed, queued;
        private bool desktopContext = true;
        public DesktopVisibility(DockWindow window) => dock = window;

        public void Start()
        {
            callback = (a, b, c, d, e, f, g) =>
            {
                if (disposed || queued) return;
                queued = true;
                dock.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    new Action(() =>
                    {
                        queued = false;
                        if (!disposed) Update();
                    }));
            };
            hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, callback, 0, 0, WINEVENT_OUTOFCONTEXT);
            minimizeHook = SetWinEventHook(EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND, IntPtr.Zero, callback, 0, 0, WINEVENT_OUTOFCONTEXT);
            // Polling applies the current foreground window even when no hooked event fires.
            fallback = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(100) };
            fallback.Tick += (a, b) => Update();
            fallback.Start();
            Update();
        }

        /// <summary>
        /// Allows 2 pixels of slack per edge: with monitor Left 0 and Right 1920, a window spanning
        /// -2 to 1918 covers it, one ending at 1917 does not.
        /// </summary>
        internal static bool CoversMonitor(RECT r, RECT monitor) =>
            r.L <= monitor.L + 2 && r.T <= monitor.T + 2 && r.R >= monitor.R - 2 && r.B >= monitor.B - 2;

        internal static bool ShouldHide(RECT rect, RECT monitor, bool maximized, bool sameMonitor) =>
            CoversMonitor(rect, monitor) || (maximized && sameMonitor);

        internal bool? Classify(IntPtr foreground)
        {
            if (foreground == IntPtr.Zero) return null;
            string cls = Class(foreground);
            if (cls == "Progman" || cls == "WorkerW" || cls == "SHELLDLL_DefView" || cls == "SysListView32") return true;
            // Taskbars and the standard menu class are neutral, so opening them leaves the current
            // state alone.
            if (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd" || cls == "#32768") return null;
            HwndSource source = HwndSource.FromHwnd(foreground);
            Visual root = source == null ? null : source.RootVisual;
            // This process's own GlassWindow counts as desktop, so focusing it keeps the dock up.
            if (root is GlassWindow) return true;
            if (root is Popup || (root != null && root.GetType().Name == "PopupRoot")) return null;
            if (!IsWindowVisible(foreground) || IsIconic(foreground)) return true;
            RECT rect;
            // Uses the DWM frame bounds (0 means success), falls back to GetWindowRect, and treats
            // the window as desktop if both fail.
            if (DwmGetWindowAttribute(foreground, DWMWA_EXTENDED_FRAME_BOUNDS, out rect, Marshal.SizeOf(typeof(RECT))) != 0 &&
                !GetWindowRect(foreground, out rect)) return true;
            Screen screen = Screen.FromHandle(new WindowInteropHelper(dock).Handle);
            Rectangle b = screen.Bounds;
            // Bounds are the dock's monitor, so a maximized window elsewhere does not hide the
            // dock, but one stretched across this monitor does.
            bool sameMonitor = Screen.FromHandle(foreground).DeviceName == screen.DeviceName;
            return !ShouldHide(rect, new RECT { L = b.Left, T = b.Top, R = b.Right, B = b.Bottom },
                IsZoomed(foreground), sameMonitor);
        }

        public void Update()
        {
            ApplyForeground(GetForegroundWindow());
        }

        internal void ApplyForeground(IntPtr foreground)
        {
            if (disposed || dock.WasClosed) return;
            bool? next = Classify(foreground);
            if (next.HasValue)
            {
                desktopContext = next.Value;
                blocker = desktopContext ? IntPtr.Zero : foreground;
            }
            else if (!desktopContext)
            {
                // A neutral result keeps the dock hidden while the remembered blocker still exists
                // and still blocks; a menu opened over a maximized editor leaves the dock hidden.
                if (blocker == IntPtr.Zero || !IsWindow(blocker) || Classify(blocker) != false)
                {
                    desktopContext = true;
                    blocker = IntPtr.Zero;
                }
            }
            if (desktopContext)
            {
                if (!dock.IsVisible) dock.Show();
                if (dock.WindowState == WindowState.Minimized) dock.WindowState = WindowState.Normal;
                if (!dock.Topmost) dock.Topmost = true;
            }
            else
            {
                if (dock.Topmost) dock.Topmost = false;
                if (dock.IsVisible) dock.Hide();
                foreach (LaunchpadWindow pad in Program.App.Windows.OfType<LaunchpadWindow>().ToArray())
                    if (pad.IsVisible) pad.Dismiss();
            }
            dock.SyncBackdrop();
        }

        public void Dispose()
        {
            if (disposed) return;
            // Set first, so already queued callbacks and timer ticks return without touching the
            // dock.
            disposed = true;
            if (fallback != null) fallback.Stop();
            if (hook != IntPtr.Zero) { UnhookWinEvent(hook); hook = IntPtr.Zero; }
            if (minimizeHook != IntPtr.Zero) { UnhookWinEvent(minimizeHook); minimizeHook = IntPtr.Zero; }
            callback = null;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT rect, int size);
        [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr h);
    }
}
