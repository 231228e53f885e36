/*
 * Samples summed 3D-engine GPU utilisation through a Performance Data Helper query and returns a
 * percentage from 0 to 100, or -1 when no value is available. The query and counter are opened on
 * the first Sample. The first successful collection only primes the rate counter. Later calls
 * format every instance into an unmanaged buffer kept across calls. Sample and Dispose lock the
 * same instance, and once failed is set every call returns -1.
 */
using System;
using System.Runtime.InteropServices;

namespace ClearDesk
{
    /* 用系统自带的 GPU 计数器读显卡占用：
       读取 GPU Engine 性能计数器的全部 3D 引擎实例再聚合。 */
    internal sealed class GpuUsage : System.IDisposable
    {
        private IntPtr query, counter;
        private IntPtr buffer;
        private uint capacity;
        /// <summary>
        /// failed is set by an open failure or by Dispose and is never cleared.
        /// </summary>
        private bool primed, failed;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhOpenQuery(string source, IntPtr user, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);
        [DllImport("pdh.dll")]
        private static extern int PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint size, out uint count, IntPtr buffer);
        [DllImport("pdh.dll")]
        private static extern int PdhCloseQuery(IntPtr query);

        /// <summary>
        /// NOCAP100 leaves per-instance values above 100 uncapped; the cap is applied once, to the
        /// sum.
        /// </summary>
        private const uint PDH_FMT_DOUBLE = 0x00000200, PDH_FMT_NOCAP100 = 0x00008000;
        private const int PDH_MORE_DATA = unchecked((int)0x800007D2);

        public double Sample()
        {
            lock (this) return SampleCore();
        }

        private double SampleCore()
        {
            if (failed) return -1;
            try
            {
                if (query == IntPtr.Zero)
                {
                    if (PdhOpenQuery(null, IntPtr.Zero, out query) != 0 ||
                        // 只看 3D 引擎
                        PdhAddEnglishCounter(query, @"\GPU Engine(*engtype_3D)\Utilization Percentage", IntPtr.Zero, out counter) != 0)
                    {
                        failed = true; Release(); return -1;
                    }
                }
                // A collect failure returns -1 without setting failed, so the next call tries
                // again.
                if (PdhCollectQueryData(query) != 0) return -1;
                if (!primed) { primed = true; return -1; } // 差分计数器要两个样本

                // On the first formatted read capacity is 0 and buffer is zero, so the call
                // reports PDH_MORE_DATA and writes the needed byte count into size.
                uint size = capacity, count;
                int r = PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buffer);
                if (r == PDH_MORE_DATA)
                {
                    if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                    // The 1024 spare bytes leave room for instances that appear between calls; for
                    // example, a required 4800 gives a 5824-byte buffer.
                    capacity = size + 1024;
                    buffer = Marshal.AllocHGlobal((int)capacity);
                    size = capacity;
                    r = PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buffer);
                }
                if (r != 0) return -1;

                // 所有 3D 引擎实例的占用相加，封顶 100。
                // 每项 = 名称指针 + CStatus + double 值；状态非 0 的实例跳过。
                double sum = 0;
                // PDH_FMT_COUNTERVALUE_ITEM: name pointer, then CStatus at offset 8, then the
                // double at offset 16. The value struct is 8-aligned, so the item is 24 bytes
                // with both 64-bit and 32-bit pointers.
                int stride = 24;
                for (int i = 0; i < count; i++)
                {
                    IntPtr p = buffer + i * stride;
                    if (Marshal.ReadInt32(p, 8) != 0) continue; // CStatus 在偏移 8；值在偏移 16
                    sum += BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, 16));
                }
                // For example, two instances at 60 and 55 sum to 115 and return 100.
                return Math.Max(0, Math.Min(100, sum));
            }
            catch { return -1; }
        }

        public void Dispose()
        {
            lock (this)
            {
                // 释放后必须封死，否则取占用率的回调会迟一拍重建查询
                failed = true;
                Release();
            }
        }

        /// <summary>
        /// Closing the query also releases its counter. Both the open-failure path and Dispose go
        /// through here.
        /// </summary>
        private void Release()
        {
            if (query != IntPtr.Zero) { PdhCloseQuery(query); query = IntPtr.Zero; }
            if (buffer != IntPtr.Zero) { Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero; capacity = 0; }
        }
    }
}
