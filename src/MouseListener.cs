/*
 * Watches global left-button presses on a dedicated STA thread through a low-level mouse hook.
 * When two presses land close together in time and space, it calls the supplied action on the
 * application's dispatcher. The constructor blocks until the hook thread reports whether the hook
 * was installed, and throws if it was not. The thread's message loop keeps the hook alive until
 * Dispose posts a quit message, after which the loop's finally block removes the hook.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ClearDesk {
    internal sealed class MouseListener : IDisposable {
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool PostThreadMessage(uint thread, uint message, IntPtr w, IntPtr l);

        readonly Thread thread;
        readonly ManualResetEvent ready = new ManualResetEvent(false);
        readonly Action toggle;
        ApplicationContext context;
        /// <summary>
        /// Held in a field so the delegate passed to native code stays reachable for as long as the
        /// hook exists.
        /// </summary>
        Native.MouseProc callback;
        IntPtr hook = IntPtr.Zero;
        uint previous = 0, threadId = 0;
        Native.POINT point;
        /// <summary>
        /// Set to 1 while a background check is queued, so repeated double clicks start at most one
        /// check at a time.
        /// </summary>
        int pending = 0;
        volatile bool stopped = false;

        internal bool IsAlive { get { return thread != null && thread.IsAlive; } }

        public MouseListener(Action action) {
            toggle = action;
            thread = new Thread(Run) { IsBackground = true, Name = "ClearDesk mouse input" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!ready.WaitOne(2000) || hook == IntPtr.Zero) { Dispose(); throw new InvalidOperationException("桌面鼠标监听启动失败。"); }
        }

        void Run() {
            threadId = GetCurrentThreadId();
            context = new ApplicationContext();
            callback = OnMouse;
            hook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, callback, Native.GetModuleHandle(null), 0);
            ready.Set();
            if (hook == IntPtr.Zero) return;
            try { Application.Run(context); } finally { Native.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; context.Dispose(); }
        }

        IntPtr OnMouse(int code, IntPtr w, IntPtr l) {
            if (!stopped && code >= 0 && w.ToInt64() == Native.WM_LBUTTONDOWN) {
                var info = (Native.MOUSE)Marshal.PtrToStructure(l, typeof(Native.MOUSE));
                // Unsigned subtraction stays correct across tick-count wraparound. For example,
                // presses at 100 and 350 ms with a 500 ms double-click time and 3 px apart count
                // as a pair.
                bool twice = previous != 0 && (info.time - previous) <= Native.GetDoubleClickTime()
                    && Math.Abs(point.X - info.pt.X) <= 4 && Math.Abs(point.Y - info.pt.Y) <= 4;
                if (twice) {
                    // Clearing the stored press makes a third quick click start a new pair.
                    previous = 0;
                    var p = info.pt;
                    if (Interlocked.CompareExchange(ref pending, 1, 0) == 0) ThreadPool.QueueUserWorkItem(_ => {
                        try {
                            if (stopped || !Native.EmptyAt(p)) return;
                            Program.App.Dispatcher.BeginInvoke(new Action(delegate { if (!stopped) toggle(); }));
                        } finally { Interlocked.Exchange(ref pending, 0); }
                    });
                } else { previous = info.time; point = info.pt; }
            }
            return Native.CallNextHookEx(hook, code, w, l);
        }

        public void Dispose() {
            stopped = true;
            if (threadId != 0) PostThreadMessage(threadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            if (thread != null && thread != Thread.CurrentThread) thread.Join(500);
        }
    }
}
