/*
 * Trims process memory from the WPF dispatcher at idle priority. Start installs a trim that
 * repeats every three minutes plus a one-off trim 12 seconds later. Soon replaces any pending
 * one-off, so a burst of calls collapses into a single trim after the last delay.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace ClearDesk
{
    internal static class MemoryTrim
    {
        private static DispatcherTimer timer;
        private static DispatcherTimer pending;

        [DllImport("kernel32.dll")] private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr min, IntPtr max);
        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();

        public static void Start()
        {
            // Repeated Start calls are ignored.
            if (timer != null) return;
            timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = TimeSpan.FromMinutes(3) };
            timer.Tick += (s, e) => Trim();
            timer.Start();
            Soon(TimeSpan.FromSeconds(12));
        }

        public static void Soon(TimeSpan delay)
        {
            // Does nothing while Program.App is null.
            if (Program.App == null) return;
            if (pending != null) pending.Stop();
            pending = new DispatcherTimer(DispatcherPriority.ApplicationIdle) { Interval = delay };
            pending.Tick += (s, e) => { pending.Stop(); pending = null; Trim(); };
            pending.Start();
        }

        public static void Trim()
        {
            try
            {
                // CompactOnce makes the next blocking full collection also compact the large
                // object heap, then the setting reverts.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                GC.WaitForPendingFinalizers();
                // The second collection reclaims objects that stayed alive until their finalizers
                // ran.
                GC.Collect(2, GCCollectionMode.Forced, true, true);
                // 把页从工作集裁掉，下次访问再按需换入
                SetProcessWorkingSetSize(GetCurrentProcess(), new IntPtr(-1), new IntPtr(-1));
            }
            catch { }
        }
    }
}
