/*
 * Gives the dock a blurred background through a separate click-through, non-activating popup kept
 * directly below the dock in z-order. The popup holds a composition visual painted by a
 * host-backdrop brush and clipped to a rounded rectangle. The constructor ensures a thread
 * dispatcher queue, creates the window, and enables composition through a DWM attribute or an
 * accent policy. It then builds the compositor objects; any failure logs and disposes, leaving
 * Enabled false. Sync sizes, places, shows or hides the window, Reorder keeps it under its owner,
 * and Fade animates opacity.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using DesktopWindowTarget = Windows.UI.Composition.Desktop.DesktopWindowTarget;
using WinrtDispatcherQueue = Windows.System.DispatcherQueue;

namespace ClearDesk;

/// <summary>Host-backdrop blur behind the dock.</summary>
internal sealed class DockBackdrop : IDisposable
{
    /// <summary>
    /// Passed by value to CreateDispatcherQueueController; Size must hold the struct's byte size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct QueueOptions
    {
        public int Size;
        public int ThreadType; // DQTYPE_THREAD_CURRENT
        public int Apartment; // DQTAT_COM_STA
    }
    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(QueueOptions options, out nint controller);
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")] private static extern bool SetWindowCompositionAttribute(nint hwnd, ref CompositionData data);
    [DllImport("user32.dll", EntryPoint = "GetWindow")] private static extern nint GetWindow(nint hwnd, uint command);

    [ComImport, Guid("29E691FA-4567-4DCA-B319-D0F207EB6807"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDesktopInterop
    {
        void CreateDesktopWindowTarget(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool topmost, [MarshalAs(UnmanagedType.IUnknown)] out object target);
        void EnsureOnThread(uint threadId);
    }
    private struct Accent { public int State, Flags; public uint Color; public int Animation; }
    private struct CompositionData { public int Attribute; public nint Data; public int Size; }

    /// <summary>
    /// Thread-static so later instances on the same thread find a queue already stored and skip
    /// creating another.
    /// </summary>
    [ThreadStatic] private static object dispatcherQueue;
    private HwndSource source;
    private Compositor compositor;
    private DesktopWindowTarget target;
    private SpriteVisual visual;
    private CompositionBackdropBrush brush;
    private CompositionRoundedRectangleGeometry geometry;
    private CompositionGeometricClip clip;
    private Native.RECT last;
    private float lastRadius;
    private bool shown;
    private bool disposed;

    public bool Enabled { get; private set; }
    public nint Handle => source?.Handle ?? IntPtr.Zero;
    public float Radius;
    public DockBackdrop()
    {
        try
        {
            // Windows.UI.Composition needs a dispatcher queue on the calling thread, so one is
            // created only when the thread has none and none was stored earlier.
            if (WinrtDispatcherQueue.GetForCurrentThread() == null && dispatcherQueue == null)
            {
                Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(new QueueOptions
                {
                    Size = Marshal.SizeOf(typeof(QueueOptions)), ThreadType = 2, Apartment = 2,
                }, out nint queue));
                // The runtime wrapper holds its own reference, so the raw pointer from the
                // controller call is released in finally, even if wrapping throws.
                try { dispatcherQueue = Marshal.GetObjectForIUnknown(queue); }
                finally { Marshal.Release(queue); }
            }
            // A 1x1 disabled popup parked far off-screen until Sync moves it. Its extended styles
            // keep it from activating or showing in the taskbar, and its content is left to
            // composition.
            source = new HwndSource(new HwndSourceParameters("ClearDesk · Dock 磨砂背景")
            {
                Width = 1, Height = 1, PositionX = -32000, PositionY = -32000,
                WindowStyle = unchecked((int)Native.WS_POPUP) | Native.WS_DISABLED,
                ExtendedWindowStyle = Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW
                | Native.WS_EX_NOREDIRECTIONBITMAP | Native.WS_EX_TOPMOST | Native.WS_EX_TRANSPARENT,
            });
            source.AddHook(Message);
            int dark = 1;
            // If this DWM call fails, the accent policy below is tried instead.
            bool composed = DwmSetWindowAttribute(Handle, 17, ref dark, 4) == 0;
            if (!composed)
            {
                Accent accent = new Accent { State = 5 }; // ACCENT_ENABLE_HOSTBACKDROP
                CompositionData data = new CompositionData
                {
                    Attribute = 19, // WCA_ACCENT_POLICY
                    Size = Marshal.SizeOf(typeof(Accent)),
                };
                // The accent struct is copied to unmanaged memory only for the call and freed
                // afterwards, whether or not the call succeeds.
                data.Data = Marshal.AllocHGlobal(data.Size);
                try { Marshal.StructureToPtr(accent, data.Data, false); composed = SetWindowCompositionAttribute(Handle, ref data); }
                finally { Marshal.FreeHGlobal(data.Data); }
            }
            // Without either attribute no composition objects are built and Enabled stays false,
            // so Sync only hides the window and Fade does nothing.
            if (!composed) return;
            compositor = new Compositor();
            ((IDesktopInterop)(object)compositor).CreateDesktopWindowTarget(Handle, false, out object rawTarget);
            target = (DesktopWindowTarget)rawTarget;
            // The visual is painted by the backdrop brush and clipped by a rounded-rectangle
            // geometry whose size and corner radius Sync updates.
            brush = compositor.CreateHostBackdropBrush();
            visual = compositor.CreateSpriteVisual();
            geometry = compositor.CreateRoundedRectangleGeometry();
            clip = compositor.CreateGeometricClip(geometry);
            visual.Brush = brush;
            visual.Clip = clip;
            target.Root = visual;
            Enabled = true;
        }
        catch (Exception ex) { Program.Log(ex); Dispose(); }
    }

    private nint Message(nint hwnd, int message, nint w, nint l, ref bool handled)
    {
        // Hit tests report transparent so clicks fall through to what lies below, and mouse
        // activation is refused so a click never takes focus.
        if (message == Native.WM_NCHITTEST) { handled = true; return (nint)Native.HTTRANSPARENT; }
        if (message == Native.WM_MOUSEACTIVATE) { handled = true; return (nint)Native.MA_NOACTIVATE; }
        return 0;
    }

    public void Sync(nint dock, System.Windows.Rect bounds, double scale, bool visible)
    {
        if (disposed) return;
        // The window is hidden only if it was shown; shown is cleared so the next valid call
        // repositions and shows it again.
        if (!visible || !Enabled || bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1)
        {
            if (shown) Native.ShowWindow(Handle, Native.SW_HIDE);
            shown = false;
            return;
        }
        // Bounds are rounded to whole pixels with each size at least 1, and the radius is scaled:
        // Radius 12 at scale 1.5 gives 18.
        int x = (int)Math.Round(bounds.X), y = (int)Math.Round(bounds.Y);
        int w = Math.Max(1, (int)Math.Round(bounds.Width)), h = Math.Max(1, (int)Math.Round(bounds.Height));
        float radius = (float)(Radius * scale);
        // Compared with the last applied values, a size or radius change triggers an update of the
        // visual and clip.
        bool resized = last.R - last.L != w || last.B - last.T != h || radius != lastRadius;
        if (resized)
        {
            visual.Size = geometry.Size = new System.Numerics.Vector2(w, h);
            geometry.CornerRadius = new System.Numerics.Vector2(radius);
        }
        // Passing the dock as insert-after places the backdrop directly below it; the call is
        // skipped when nothing moved and the order is still right.
        if (!shown || resized || last.L != x || last.T != y || GetWindow(dock, Native.GW_HWNDNEXT) != Handle)
            Native.SetWindowPos(Handle, dock, x, y, w, h,
                Native.SWP_NOACTIVATE | Native.SWP_SHOWWINDOW);
        last = new Native.RECT { L = x, T = y, R = x + w, B = y + h };
        lastRadius = radius;
        shown = true;
    }

    public void Reorder(nint owner)
    {
        // Nothing is done while hidden or without an owner; otherwise the backdrop is moved back
        // under the owner when another window came between them.
        if (disposed || !shown || owner == 0) return;
        if (GetWindow(owner, Native.GW_HWNDNEXT) != Handle)
            Native.SetWindowPos(Handle, owner, 0, 0, 0, 0,
                Native.SWP_NOACTIVATE | Native.SWP_NOMOVE | Native.SWP_NOSIZE);
    }
    /// <summary>
    /// A hidden backdrop counts as correctly placed.
    /// </summary>
    public bool IsDirectlyBelow(nint owner) => !shown || GetWindow(owner, Native.GW_HWNDNEXT) == Handle;

    /// <summary>True while the backdrop window is shown behind the dock.</summary>
    public bool Shown => shown;

    /// <summary>Last opacity requested through <see cref="Fade"/>.</summary>
    public float TargetOpacity { get; private set; } = 1;

    public void Fade(float value, int milliseconds)
    {
        if (disposed || !Enabled) return;
        TargetOpacity = value;
        // A zero or negative duration stops any running opacity animation and sets the value at
        // once.
        if (milliseconds <= 0) { visual.StopAnimation("Opacity"); visual.Opacity = value; return; }
        var animation = compositor.CreateScalarKeyFrameAnimation();
        // A single key frame animates from the current opacity to the target along a cubic Bézier
        // curve; starting it replaces any animation already running on Opacity.
        animation.InsertKeyFrame(1, value, compositor.CreateCubicBezierEasingFunction(
            new System.Numerics.Vector2(0.215f, 0.61f), new System.Numerics.Vector2(0.355f, 1)));
        animation.Duration = TimeSpan.FromMilliseconds(milliseconds);
        visual.StartAnimation("Opacity", animation);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Enabled = false;
        // The target's root is detached before the target is disposed. Each object is null-checked
        // because a failed constructor may leave some unset.
        if (target != null) { target.Root = null; target.Dispose(); }
        visual?.Dispose();
        clip?.Dispose();
        geometry?.Dispose();
        brush?.Dispose();
        compositor?.Dispose();
        // The hook is removed before the HwndSource is disposed, and clearing source makes Handle
        // report zero afterwards.
        if (source != null)
        {
            source.RemoveHook(Message);
            source.Dispose();
            source = null;
        }
    }
}
