/*
 * Slides the dock below the screen while auto-hide is on and a visible, titled window of another
 * process overlaps its shown rectangle. It brings the dock back when the overlap ends or the
 * cursor reaches the screen's bottom edge beneath it. Two WinEvent hooks restart a 150 ms debounce
 * timer that calls Evaluate, which picks hide or show through ShouldHide and ShouldDelayShow;
 * Apply then animates Top. A show from the hidden state can wait ShowDelayMs and recheck the
 * overlap. A 120 ms pointer timer peeks the hidden dock and ends the peek after 450 ms away.
 * Evaluate uses the timers created in Start.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ClearDesk;

/// <summary>Hides the dock while another window overlaps it and peeks it on pointer dwell.</summary>
internal sealed class DockAutoHide : IDisposable
{
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(nint h, int attr, out Native.RECT rect, int size);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLength")]
    private static extern int GetWindowTextLength(nint h);

    private readonly DockWindow dock;
    /// <summary>
    /// CandidateOverlaps compares against this id because window enumeration, unlike the hooks, has
    /// no flag that skips this process's own windows.
    /// </summary>
    private readonly uint own = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
    /// <summary>
    /// Kept in a field so the delegate handed to the native hooks stays reachable while they are
    /// installed; a collected delegate would leave the hooks calling freed code.
    /// </summary>
    private Native.EventProc proc;
    private IntPtr locationHook, stateHook;
    private DispatcherTimer debounce, pointer;
    private bool disposed;
    /// <summary>
    /// Time the cursor was first seen outside the peeked dock; MaxValue is the reset state meaning
    /// it has not left yet.
    /// </summary>
    private DateTime leftAt = DateTime.MaxValue;
    internal bool Hidden { get; private set; }
    internal bool Overlapped { get; private set; }
    internal bool PeekedByPointer { get; private set; }

    // Showing again is delayed: a dock on the active monitor would flicker
    // as quick Alt+Tab focus changes cross its rect.
    internal const int ShowDelayMs = 280;
    private DispatcherTimer showDelay;
    /// <summary>
    /// Counts shows completed by the delay timer rather than directly by Evaluate.
    /// </summary>
    internal int DelayedShows;

    public DockAutoHide(DockWindow window) => dock = window;

    public void Start()
    {
        // Bursts of window events collapse into one Evaluate: the hook callback only starts this
        // timer when it is idle, and each tick stops it before evaluating.
        debounce = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
        debounce.Tick += (_, _) => { debounce.Stop(); Evaluate(); };
        pointer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(120) };
        pointer.Tick += (_, _) => Pointer();
        proc = (_, evt, h, obj, child, _, _) =>
        {
            // Only events about whole windows count; events for child elements or non-window
            // objects are dropped.
            if (disposed || obj != Native.OBJID_WINDOW || child != 0) return;
            // EVENT_OBJECT_LOCATIONCHANGE fires on every move of anything on screen;
            // it is ignored while auto-hide is off.
            if (evt == Native.EVENT_OBJECT_LOCATIONCHANGE && !Program.S.DockAutoHide) return;
            if (!debounce.IsEnabled) debounce.Start();
        };
        // Both hooks share proc and deliver events out of context, skipping this process; the
        // state hook spans the events from foreground changes through minimize-end.
        stateHook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_MINIMIZEEND,
            IntPtr.Zero, proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS);
        locationHook = Native.SetWinEventHook(0x8001, Native.EVENT_OBJECT_LOCATIONCHANGE,
            IntPtr.Zero, proc, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS);
        // Initial check so the dock starts in the right state before any event arrives.
        Evaluate();
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not overlap: L 0, R 100
    /// against L 100, R 200 gives 100 &lt; 100, which is false.
    /// </summary>
    internal static bool Intersects(Native.RECT a, Native.RECT b) =>
        a.L < b.R && b.L < a.R && a.T < b.B && b.T < a.B;

    /// <summary>
    /// Enabled and overlapped but peeked gives false, so a peek keeps the dock up even while a
    /// window covers it.
    /// </summary>
    internal static bool ShouldHide(bool enabled, bool overlapped, bool pointerEngaged) =>
        enabled && overlapped && !pointerEngaged;

    /// <summary>
    /// Uses ShownTop rather than Top, so the test area stays the same while the dock is slid away.
    /// Values are scaled to physical pixels: at 150%, Left 100 and width 400 give L 150 and R 750.
    /// </summary>
    internal Native.RECT ShownRect()
    {
        var dpi = VisualTreeHelper.GetDpi(dock);
        double top = dock.ShownTop;
        return new Native.RECT
        {
            L = (int)Math.Round(dock.Left * dpi.DpiScaleX),
            T = (int)Math.Round(top * dpi.DpiScaleY),
            R = (int)Math.Round((dock.Left + dock.ActualWidth) * dpi.DpiScaleX),
            B = (int)Math.Round((top + dock.ActualHeight) * dpi.DpiScaleY),
        };
    }

    internal bool CandidateOverlaps(IntPtr h, Native.RECT area)
    {
        if (!Native.IsWindowVisible(h) || Native.IsIconic(h)) return false;
        long ex = Native.GetLong(h, Native.GWL_EXSTYLE).ToInt64();
        if ((ex & Native.WS_EX_TOOLWINDOW) != 0 || (ex & Native.WS_EX_NOACTIVATE) != 0) return false;
        // The cloaked value is only trusted when the DWM call succeeds; a failed call lets the
        // window through to the later checks.
        if (DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return false;
        string cls = Native.Class(h);
        if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd") return false;
        if (cls == "#32768") return false; // popup menu
        Native.GetWindowThreadProcessId(h, out uint pid);
        if (pid == own || GetWindowTextLength(h) == 0) return false;
        // Extended frame bounds leave out the invisible resize borders. GetWindowRect is used only
        // when that call fails, and the window is skipped if both fail.
        if (DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out Native.RECT r, Marshal.SizeOf(typeof(Native.RECT))) != 0
            && !Native.GetWindowRect(h, out r)) return false;
        return Intersects(r, area);
    }

    internal bool FindOverlap()
    {
        // A dock that is neither visible nor hidden by this class never counts as overlapped.
        if (!dock.IsVisible && !Hidden) return false;
        var area = ShownRect();
        bool found = false;
        // The callback returns false at the first overlapping window, which stops the enumeration
        // early.
        Native.EnumWindows((h, _) =>
        {
            if (!CandidateOverlaps(h, area)) return true;
            found = true; return false;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// A pointer peek must appear at once, so only overlap-driven shows of a hidden dock with
    /// auto-hide on are delayed.
    /// </summary>
    internal static bool ShouldDelayShow(bool wantHide, bool hidden, bool enabled, bool peekedByPointer) =>
        enabled && hidden && !wantHide && !peekedByPointer;

    internal void Evaluate()
    {
        if (disposed || dock.WasClosed) return;
        bool enabled = Program.S.DockAutoHide;
        // With auto-hide off no windows are enumerated; Overlapped is false and any peek is
        // cleared, so ShouldHide returns false and the dock shows.
        Overlapped = enabled && FindOverlap();
        // A peek ends once nothing overlaps, so a later overlap hides the dock again instead of
        // leaving it peeked.
        if (!enabled || !Overlapped) PeekedByPointer = false;
        bool wanted = ShouldHide(enabled, Overlapped, PeekedByPointer);
        // While Program.Rendering is set the delay is skipped and the dock shows directly.
        if (ShouldDelayShow(wanted, Hidden, enabled, PeekedByPointer) && !Program.Rendering)
        {
            // The timer checks the overlap again before the dock is shown.
            if (showDelay == null)
            {
                showDelay = new DispatcherTimer(DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(ShowDelayMs) };
                showDelay.Tick += (_, _) =>
                {
                    showDelay.Stop();
                    if (disposed || dock.WasClosed) return;
                    // Overlap is measured again at tick time. A window that moved back over the
                    // dock within the delay keeps it hidden, and the show is dropped.
                    Overlapped = Program.S.DockAutoHide && FindOverlap();
                    if (Overlapped) return;
                    DelayedShows++;
                    Apply(false);
                };
            }
            if (!showDelay.IsEnabled) showDelay.Start();
            if (!pointer.IsEnabled) pointer.Start(); // pointer peek still allowed
            return;
        }
        // A direct decision cancels any pending delayed show, so an older tick cannot show a dock
        // that should now hide.
        if (showDelay != null) showDelay.Stop();
        Apply(wanted);
        // Polling runs only while auto-hide is on and the dock is hidden or peeked.
        if (enabled && (Hidden || PeekedByPointer)) { if (!pointer.IsEnabled) pointer.Start(); }
        else pointer.Stop();
    }

    private void Pointer()
    {
        if (disposed || dock.WasClosed) return;
        var p = System.Windows.Forms.Cursor.Position;
        var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(dock).Handle).Bounds;
        var area = ShownRect();
        if (Hidden)
        {
            // The hidden dock peeks when the cursor is on the screen's bottom two rows and between
            // the dock's left and right edges; on a screen whose Bottom is 1080, Y must be 1078 or
            // more.
            if (p.Y >= screen.Bottom - 2 && p.X >= area.L && p.X <= area.R)
            {
                PeekedByPointer = true; leftAt = DateTime.MaxValue; Apply(false);
            }
            return;
        }
        // The peeked dock keeps a 12-pixel margin at its sides and top, with no limit below; an
        // open context menu also holds the peek.
        if ((p.X >= area.L - 12 && p.X <= area.R + 12 && p.Y >= area.T - 12)
            || (dock.ContextMenu?.IsOpen ?? false)) { leftAt = DateTime.MaxValue; return; }
        // The first poll outside the margin only records the time. The peek ends once more than
        // 450 ms have passed, about four 120 ms polls later.
        if (leftAt == DateTime.MaxValue) { leftAt = DateTime.UtcNow; return; }
        if ((DateTime.UtcNow - leftAt).TotalMilliseconds > 450)
        {
            PeekedByPointer = false; leftAt = DateTime.MaxValue; Evaluate();
        }
    }

    private void Apply(bool hide)
    {
        // Returns early when the state already matches, so repeated Evaluate calls do not restart
        // the animation.
        if (hide == Hidden) return;
        Hidden = hide;
        double target = hide ? SystemParameters.PrimaryScreenHeight + 4 : dock.ShownTop;
        var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(hide ? 240 : 200))
        { EasingFunction = new CubicEase { EasingMode = hide ? EasingMode.EaseIn : EasingMode.EaseOut } };
        // On finishing, the held animation value is removed and Top is set to ShownTop, so later
        // Top changes take effect. This is skipped if a hide began meanwhile.
        if (!hide) anim.Completed += (_, _) =>
        {
            if (!Hidden) { dock.BeginAnimation(Window.TopProperty, null); dock.Top = dock.ShownTop; }
        };
        // When rendering or not visible, Top jumps straight to the target; for a hide, a
        // zero-length animation then holds Top there, as an animated hide would.
        if (Program.Rendering || !dock.IsVisible)
        {
            dock.BeginAnimation(Window.TopProperty, null);
            dock.Top = target;
            if (hide) dock.BeginAnimation(Window.TopProperty, new DoubleAnimation(target, TimeSpan.Zero));
            return;
        }
        dock.BeginAnimation(Window.TopProperty, anim);
    }

    /// <summary>
    /// Drives Apply from given overlap and peek values without enumerating windows or touching the
    /// timers.
    /// </summary>
    internal void TestApply(bool overlapped, bool pointerEngaged)
    {
        Overlapped = overlapped; PeekedByPointer = pointerEngaged;
        Apply(ShouldHide(Program.S.DockAutoHide, overlapped, pointerEngaged));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Timers stop and the hooks are removed so no further Evaluate runs; the disposed flag
        // also turns away callbacks already queued.
        debounce?.Stop(); pointer?.Stop(); showDelay?.Stop();
        if (stateHook != IntPtr.Zero) Native.UnhookWinEvent(stateHook);
        if (locationHook != IntPtr.Zero) Native.UnhookWinEvent(locationHook);
        stateHook = locationHook = IntPtr.Zero;
        // A dock left hidden is put back at ShownTop with its animation cleared, unless the window
        // has already closed.
        if (Hidden && !dock.WasClosed)
        {
            dock.BeginAnimation(Window.TopProperty, null);
            dock.Top = dock.ShownTop;
        }
        Hidden = false;
    }
}
