using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ClearDesk
{
    /// <summary>
    /// Lets a music player's own window be clicked while the user does not see it: a minimized or
    /// hidden window is brought back unseen (fully transparent, not activated), clicked with
    /// posted mouse messages, and put back as it was. Used to seek in players that expose no seek
    /// control (NetEase, QQ Music).
    /// </summary>
    internal static class WindowPeek
    {
        /// <summary>How long a click is given to take effect before the window is put back.</summary>
        internal static int SettleMs = 250;

        /// <summary>What the last restore did and the clicks made in it, for the diagnostics.</summary>
        internal static string Last = "";

        [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
        [DllImport("user32.dll")] static extern bool GetLayeredWindowAttributes(IntPtr h, out uint key, out byte alpha, out uint flags);
        [DllImport("user32.dll")] static extern IntPtr ChildWindowFromPointEx(IntPtr parent, Native.POINT p, uint flags);
        [DllImport("user32.dll")] static extern bool GetWindowPlacement(IntPtr h, ref PLACEMENT p);
        [DllImport("user32.dll")] static extern bool SetWindowPlacement(IntPtr h, ref PLACEMENT p);

        /// <summary>WINDOWPLACEMENT.</summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PLACEMENT { public uint length, flags, showCmd; public Native.POINT min, max; public Native.RECT normal; }

        const int WS_EX_LAYERED = 0x80000;
        const uint LWA_ALPHA = 0x2;
        const int SW_SHOWMINNOACTIVE = 7, SW_SHOWNOACTIVATE = 4;
        const uint WM_MOUSEMOVE = 0x200, WM_LBUTTONUP = 0x202;

        /// <summary>
        /// Runs action with the window restored. A window that is already shown runs it as it is.
        /// A minimized or hidden one is made fully transparent, restored without activation, and
        /// minimized or hidden again afterwards, with its transparency put back, whatever action
        /// did; action's answer is returned (false when the window is gone or will not restore).
        /// Minimizing goes back through the saved placement, so a window that was maximized before
        /// it was minimized still restores maximized for the user later.
        /// </summary>
        internal static bool WithRestored(IntPtr window, Func<bool> action)
        {
            if (window == IntPtr.Zero || !Native.IsWindow(window)) { Last = "no window"; return false; }
            bool iconic = Native.IsIconic(window), visible = Native.IsWindowVisible(window);
            if (!iconic && visible) { Last = "shown"; return action(); }

            long style = Native.GetLong(window, Native.GWL_EXSTYLE).ToInt64();
            bool layered = (style & WS_EX_LAYERED) != 0;
            uint key = 0, flags = 0; byte alpha = 255;
            // A window drawn with UpdateLayeredWindow has no attributes to read or set; it is
            // restored as it is rather than broken.
            bool faded = layered ? GetLayeredWindowAttributes(window, out key, out alpha, out flags) : true;
            if (faded)
            {
                if (!layered) Native.SetLong(window, Native.GWL_EXSTYLE, new IntPtr(style | WS_EX_LAYERED));
                faded = SetLayeredWindowAttributes(window, 0, 0, LWA_ALPHA);
            }
            var placement = new PLACEMENT { length = (uint)Marshal.SizeOf(typeof(PLACEMENT)) };
            bool placed = GetWindowPlacement(window, ref placement);
            var clock = Stopwatch.StartNew();
            try
            {
                Native.ShowWindow(window, SW_SHOWNOACTIVATE);
                bool up = Wait(() => !Native.IsIconic(window) && Native.IsWindowVisible(window), ok => ok, 1000);
                Last = "restored " + (up ? "in " + clock.ElapsedMilliseconds + "ms" : "timed out") + (faded ? " unseen" : " visibly");
                return up && action();
            }
            finally
            {
                if (iconic)
                {
                    placement.showCmd = SW_SHOWMINNOACTIVE;
                    if (!placed || !SetWindowPlacement(window, ref placement)) Native.ShowWindow(window, SW_SHOWMINNOACTIVE);
                    // The transparency comes back only once it is minimized, so the way down is not seen either.
                    Wait(() => Native.IsIconic(window), down => down, 500);
                }
                if (!visible) Native.ShowWindow(window, Native.SW_HIDE);
                if (layered) { if (faded) SetLayeredWindowAttributes(window, key, alpha, flags); }
                else Native.SetLong(window, Native.GWL_EXSTYLE, new IntPtr(Native.GetLong(window, Native.GWL_EXSTYLE).ToInt64() & ~(long)WS_EX_LAYERED));
            }
        }

        /// <summary>
        /// Asks probe every 50 ms until done accepts the answer or timeoutMs has passed, and returns
        /// the last answer (the default when probe never answered without throwing).
        /// </summary>
        internal static T Wait<T>(Func<T> probe, Func<T, bool> done, int timeoutMs)
        {
            var clock = Stopwatch.StartNew();
            T answer = default(T);
            while (true)
            {
                try
                {
                    answer = probe();
                    if (done(answer)) return answer;
                }
                // The window may still be rebuilding after restore; the next round asks again.
                catch (Exception ex) { Last += "; probe: " + ex.Message; }
                if (clock.ElapsedMilliseconds >= timeoutMs) return answer;
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Clicks the screen point x, y in the window without moving the pointer or activating
        /// anything: the deepest child of the window under the point (the player's render surface)
        /// gets a posted move, button down and button up at the point in its own client
        /// coordinates. An empty window means the window under the point. False when the window is
        /// gone or the messages could not be posted.
        /// </summary>
        internal static bool PostClick(IntPtr window, int x, int y)
        {
            var screen = new Native.POINT { X = x, Y = y };
            if (window == IntPtr.Zero) window = Native.WindowFromPoint(screen);
            if (window == IntPtr.Zero || !Native.IsWindow(window)) { Last += "; click: no window"; return false; }
            IntPtr target = window;
            for (int depth = 0; depth < 16; depth++)
            {
                var inside = screen;
                if (!Native.ScreenToClient(target, ref inside)) break;
                // CWP_SKIPINVISIBLE | CWP_SKIPDISABLED | CWP_SKIPTRANSPARENT
                IntPtr child = ChildWindowFromPointEx(target, inside, 0x1 | 0x2 | 0x4);
                if (child == IntPtr.Zero || child == target) break;
                target = child;
            }
            var point = screen;
            if (!Native.ScreenToClient(target, ref point)) { Last += "; click: no client point"; return false; }
            IntPtr at = new IntPtr(((point.Y & 0xFFFF) << 16) | (point.X & 0xFFFF));
            bool sent = Native.PostMessage(target, WM_MOUSEMOVE, IntPtr.Zero, at)
                && Native.PostMessage(target, Native.WM_LBUTTONDOWN, new IntPtr(1), at)      // MK_LBUTTON
                && Native.PostMessage(target, WM_LBUTTONUP, IntPtr.Zero, at);
            Last += "; click " + x + "," + y + " → " + Native.Class(target) + " 0x" + target.ToInt64().ToString("X")
                + " at " + point.X + "," + point.Y + (sent ? "" : " not posted");
            return sent;
        }
    }
}
