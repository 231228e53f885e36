using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Automation;

namespace ClearDesk
{
    /// <summary>
    /// Auto-hide for a taskbar docked at the top of the screen, which Windows does not offer
    /// there: the taskbar is hidden and the work area given to the windows; resting the pointer
    /// on the top edge over the taskbar's icons, or opening Start or the tray, shows it again.
    /// Restore puts the taskbar and the work area back; it needs nothing but Win32, so the crash
    /// guard and the update helper call it too.
    /// </summary>
    internal static class TopTaskbar
    {
        [StructLayout(LayoutKind.Sequential)]
        struct APPBARDATA { public int size; public IntPtr window; public uint message; public uint edge; public Native.RECT rc; public IntPtr param; }
        [StructLayout(LayoutKind.Sequential)]
        struct MONITORINFO { public int size; public Native.RECT monitor; public Native.RECT work; public uint flags; }
        [DllImport("shell32.dll")] static extern UIntPtr SHAppBarMessage(uint message, ref APPBARDATA data);
        [DllImport("user32.dll")] static extern bool SystemParametersInfo(uint action, uint param, ref Native.RECT rect, uint winIni);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out Native.POINT p);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
        [DllImport("user32.dll")] static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
        const uint ABM_GETSTATE = 4, ABM_GETTASKBARPOS = 5, ABE_TOP = 1, ABS_AUTOHIDE = 1;
        const uint SPI_SETWORKAREA = 0x2F, SPIF_SENDCHANGE = 2, MONITOR_DEFAULTTONEAREST = 2;
        const int SW_SHOWNA = 8;
        /// <summary>Icon spans closer than this (pixels) form one hot zone.</summary>
        const int Gap = 48;

        static readonly object gate = new object();
        static Timer timer;
        /// <summary>True once this process has hidden the taskbar or taken its work area.</summary>
        static bool managed;
        static int edgeTicks, awayTicks, busy;
        static int spansAt = Environment.TickCount - 10000, workAt = Environment.TickCount - 10000;
        static readonly object spanGate = new object();
        static readonly Dictionary<IntPtr, List<int[]>> zones = new Dictionary<IntPtr, List<int[]>>();

        /// <summary>Follows the setting: starts watching the pointer when it is on, and restores
        /// the taskbar when it is turned off.</summary>
        internal static void Sync()
        {
            if (Program.S.TopTaskbarAutoHide)
            {
                if (timer != null) return;
                // Recorded before anything is hidden, so the guard restores the taskbar if this
                // process dies.
                Program.Services.MarkTopTaskbar(true);
                lock (gate) { edgeTicks = awayTicks = 0; timer = new Timer(Tick, null, 0, 100); }
            }
            else if (timer != null)
            {
                Stop();
                Program.Services.MarkTopTaskbar(false);
            }
        }

        /// <summary>Stops watching and gives back what was taken (quit, setting off).</summary>
        internal static void Stop()
        {
            lock (gate)
            {
                if (timer != null) { timer.Dispose(); timer = null; }
                if (managed) { managed = false; Restore(); }
            }
        }

        /// <summary>Shows a top taskbar that is hidden and gives its strip back to the work
        /// area. Does nothing to a taskbar at another edge or one Windows hides itself.</summary>
        internal static void Restore()
        {
            IntPtr bar = Native.FindWindow("Shell_TrayWnd", null);
            APPBARDATA pos;
            if (bar == IntPtr.Zero || !AtTop(bar, out pos)) return;
            if (!Native.IsWindowVisible(bar)) Native.ShowWindow(bar, SW_SHOWNA);
            MONITORINFO mi;
            if (MonitorOf(bar, out mi) && mi.work.T < pos.rc.B)
            {
                Native.RECT work = mi.work;
                work.T = Math.Min(pos.rc.B, mi.monitor.B);
                SystemParametersInfo(SPI_SETWORKAREA, 0, ref work, SPIF_SENDCHANGE);
            }
        }

        /// <summary>Whether the top edge at x reveals the taskbar: only above its icons. When
        /// the icons of that taskbar are unknown, the whole edge counts.</summary>
        internal static bool Hot(IntPtr taskbar, int x)
        {
            List<int[]> spans;
            lock (spanGate) zones.TryGetValue(taskbar, out spans);
            if (spans == null) return true;
            foreach (int[] s in spans) if (x >= s[0] && x <= s[1]) return true;
            return false;
        }

        /// <summary>Merges [start, end] spans lying at most gap apart into one zone each, sorted
        /// by start. Null when nothing is left, which callers read as "the whole edge".</summary>
        internal static List<int[]> MergeSpans(List<int[]> spans, int gap)
        {
            var merged = new List<int[]>();
            foreach (int[] s in spans.OrderBy(s => s[0]))
            {
                int[] last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && s[0] - last[1] <= gap) last[1] = Math.Max(last[1], s[1]);
                else merged.Add(new[] { s[0], s[1] });
            }
            return merged.Count == 0 ? null : merged;
        }

        static void Tick(object unused)
        {
            // Ticks that come while the last one is still running are dropped.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            try { lock (gate) { if (timer != null) Step(); } }
            catch { }
            finally { Interlocked.Exchange(ref busy, 0); }
        }

        static void Step()
        {
            IntPtr bar = Native.FindWindow("Shell_TrayWnd", null);
            // No taskbar while Explorer restarts; the new one starts shown with its own work area.
            if (bar == IntPtr.Zero) { managed = false; return; }
            APPBARDATA pos; MONITORINFO mi; Native.POINT p;
            if (!AtTop(bar, out pos) || !MonitorOf(bar, out mi))
            {
                // Moved to another edge, or Windows' own auto-hide: hand it back.
                if (managed) { managed = false; Restore(); }
                return;
            }
            if (!GetCursorPos(out p)) return;
            bool visible = Native.IsWindowVisible(bar);
            if (visible && unchecked(Environment.TickCount - spansAt) > 3000) { spansAt = Environment.TickCount; ReadSpans(bar); }
            bool atEdge = p.Y <= mi.monitor.T + 1 && p.X >= mi.monitor.L && p.X < mi.monitor.R;
            bool over = visible && p.X >= pos.rc.L && p.X < pos.rc.R && p.Y >= pos.rc.T && p.Y < pos.rc.B;
            // The pointer has to rest on a hot part of the edge for two ticks (about 200 ms), so
            // passing over it on the way to a window's tabs does not pop the taskbar up.
            edgeTicks = atEdge && Hot(bar, p.X) ? edgeTicks + 1 : 0;
            bool wanted = over || edgeTicks >= 2 || ShellOpen(bar);
            if (wanted)
            {
                awayTicks = 0;
                if (!visible && managed) Native.ShowWindow(bar, SW_SHOWNA);
            }
            // Hidden after about 600 ms away from it.
            else if (visible && ++awayTicks >= 6) { awayTicks = 0; managed = true; Native.ShowWindow(bar, Native.SW_HIDE); }
            // The windows get the taskbar's strip. Explorer may take it back, so it is set again,
            // at most every 2 seconds.
            if (managed && mi.work.T > mi.monitor.T && unchecked(Environment.TickCount - workAt) > 2000)
            {
                workAt = Environment.TickCount;
                Native.RECT work = mi.work;
                work.T = mi.monitor.T;
                SystemParametersInfo(SPI_SETWORKAREA, 0, ref work, SPIF_SENDCHANGE);
            }
        }

        static bool AtTop(IntPtr bar, out APPBARDATA pos)
        {
            pos = new APPBARDATA { size = Marshal.SizeOf(typeof(APPBARDATA)), window = bar };
            if (SHAppBarMessage(ABM_GETTASKBARPOS, ref pos) == UIntPtr.Zero || pos.edge != ABE_TOP) return false;
            var state = new APPBARDATA { size = Marshal.SizeOf(typeof(APPBARDATA)), window = bar };
            return ((uint)SHAppBarMessage(ABM_GETSTATE, ref state) & ABS_AUTOHIDE) == 0;
        }

        static bool MonitorOf(IntPtr bar, out MONITORINFO mi)
        {
            mi = new MONITORINFO { size = Marshal.SizeOf(typeof(MONITORINFO)) };
            IntPtr monitor = MonitorFromWindow(bar, MONITOR_DEFAULTTONEAREST);
            return monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref mi);
        }

        /// <summary>Start, search, the tray overflow or the taskbar itself is in front.</summary>
        static bool ShellOpen(IntPtr bar)
        {
            IntPtr fg = Native.GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;
            if (fg == bar || Native.GetAncestor(fg, 3) == bar) return true;
            string cls = Native.Class(fg);
            return cls == "Windows.UI.Core.CoreWindow" || cls == "NotifyIconOverflowWindow"
                || cls == "TopLevelWindowForOverflowXamlIsland" || cls == "Xaml_WindowedPopupClass";
        }

        /// <summary>Reads where the taskbar's buttons are (UI Automation, while it is shown).
        /// A failed read leaves no zones, and the whole edge stays hot.</summary>
        static void ReadSpans(IntPtr bar)
        {
            var found = new List<int[]>();
            try
            {
                AutomationElementCollection buttons = AutomationElement.FromHandle(bar).FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button));
                foreach (AutomationElement b in buttons)
                {
                    System.Windows.Rect r = b.Current.BoundingRectangle;
                    if (!r.IsEmpty && r.Width > 0 && r.Height > 0) found.Add(new[] { (int)Math.Floor(r.Left), (int)Math.Ceiling(r.Right) });
                }
            }
            catch { found.Clear(); }
            List<int[]> merged = MergeSpans(found, Gap);
            lock (spanGate) zones[bar] = merged;
        }
    }
}
