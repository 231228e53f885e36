using System;
using System.Diagnostics;

namespace ClearDesk
{
    /// <summary>Remembers the last foreground window of another process, so a Dock click can
    /// tell which app was frontmost before the Dock itself took the click.</summary>
    internal static class ForegroundTracker
    {
        const uint GA_ROOTOWNER = 3;

        static readonly uint ownPid = (uint)Process.GetCurrentProcess().Id;
        /// <summary>Held in a field so the GC cannot collect it while the hook is installed.</summary>
        static Native.EventProc callback;
        static IntPtr hook;
        static IntPtr last;

        /// <summary>Installs the foreground hook once, on the calling (UI) thread, whose message
        /// loop delivers the events. Later calls do nothing.</summary>
        internal static void Start()
        {
            if (hook != IntPtr.Zero) return;
            Note(Native.GetForegroundWindow());
            callback = (h, evt, window, obj, child, thread, time) => Note(window);
            // Events of this process are skipped, so the Dock and the widgets never count as the
            // previous foreground.
            hook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND, IntPtr.Zero,
                callback, 0, 0, Native.WINEVENT_OUTOFCONTEXT | Native.WINEVENT_SKIPOWNPROCESS);
        }

        static void Note(IntPtr window)
        {
            if (window == IntPtr.Zero) return;
            uint pid; Native.GetWindowThreadProcessId(window, out pid);
            if (pid != ownPid) last = window;
        }

        /// <summary>The foreground window of another process before the Dock was clicked. Without
        /// a working hook the current foreground is read instead.</summary>
        internal static IntPtr Last
        {
            get { if (hook == IntPtr.Zero) Note(Native.GetForegroundWindow()); return last; }
        }

        /// <summary>The top of the owner chain: a dialog or popup resolves to the app window that
        /// owns it. Zero for a window that no longer exists.</summary>
        internal static IntPtr RootOwner(IntPtr window)
        {
            return Native.GetAncestor(window, GA_ROOTOWNER);
        }
    }
}
