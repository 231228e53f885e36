using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ClearDesk {
    /// <summary>
    /// Records where the right mouse button was last released, so a widget created from the
    /// desktop context menu (or a widget's own menu) is placed there: Program.RequestedPosition
    /// reads it back through WidgetPlacement.TryRecent. Runs a low-level mouse hook on its own
    /// STA thread with a message loop for the life of the process.
    /// </summary>
    internal sealed class RightClickTracker {
        const int WM_RBUTTONUP = 0x205;
        readonly Thread thread;
        readonly ManualResetEvent ready = new ManualResetEvent(false);
        /// <summary>Held in a field so the GC cannot collect it while native code still calls it.</summary>
        Native.MouseProc callback;
        IntPtr hook = IntPtr.Zero;

        public RightClickTracker() {
            thread = new Thread(Run) { IsBackground = true, Name = "ClearDesk right clicks" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits up to 2 s for the hook thread; a hook that could not be installed throws, and
            // the caller logs it.
            if (!ready.WaitOne(2000) || hook == IntPtr.Zero) throw new InvalidOperationException("桌面右键位置监听启动失败。");
        }

        void Run() {
            callback = OnMouse;
            hook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, callback, Native.GetModuleHandle(null), 0);
            ready.Set();
            if (hook == IntPtr.Zero) return;
            // WH_MOUSE_LL needs a pumping message loop on the installing thread.
            try { Application.Run(); } finally { Native.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
        }

        IntPtr OnMouse(int code, IntPtr w, IntPtr l) {
            if (code >= 0 && w.ToInt64() == WM_RBUTTONUP) {
                // The context menu opens where the button is released. Only the point and the
                // time are stored here; whether it was on the desktop is decided when a widget
                // asks for it.
                var info = (Native.MOUSE)Marshal.PtrToStructure(l, typeof(Native.MOUSE));
                WidgetPlacement.Record(info.pt.X, info.pt.Y, WidgetPlacement.NowMs());
            }
            // The click always goes on to the next hook: nothing is swallowed.
            return Native.CallNextHookEx(hook, code, w, l);
        }
    }
}
