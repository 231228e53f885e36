using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ClearDesk;

internal static class ProcessTree
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ENTRY
    {
        public uint size, usage, pid;
        public nint heap;
        public uint module, threads, parent;
        public int pri;
        public uint flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string exe;
    }
    [DllImport("kernel32.dll")] private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32First(nint s, ref ENTRY e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32Next(nint s, ref ENTRY e);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint h, int flags, System.Text.StringBuilder path, ref int length);
    [DllImport("kernel32.dll")] private static extern bool GetProcessTimes(nint h, out long create, out long exit, out long kernel, out long user);

    private static Dictionary<uint, uint> Parents()
    {
        var map = new Dictionary<uint, uint>();
        nint snap = CreateToolhelp32Snapshot(0x2, 0);
        // A failed snapshot returns an empty map, so walks stop at the first step.
        if (snap == 0 || snap == (nint)(-1)) return map;
        try
        {
            ENTRY e = new() { size = (uint)Marshal.SizeOf(typeof(ENTRY)) };
            // Where a PID appears twice, the later entry wins.
            if (Process32First(snap, ref e)) do map[e.pid] = e.parent; while (Process32Next(snap, ref e));
        }
        finally { CloseHandle(snap); }
        return map;
    }

    private static long CreateTime(uint pid)
    {
        nint handle = OpenProcess(0x1000, false, pid);
        // Returns 0 when the process can't be opened or read. Callers treat 0 as an unknown time.
        if (handle == 0) return 0;
        try { return GetProcessTimes(handle, out long create, out _, out _, out _) ? create : 0; }
        finally { CloseHandle(handle); }
    }

    /// <summary>Normalized image path of a process, or null when it is gone.</summary>
    internal static string ExeOf(uint pid)
    {
        nint handle = OpenProcess(0x1000, false, pid);
        if (handle == 0) return null;
        try
        {
            // The call reads cap as the buffer size and sets it to the length written.
            var sb = new System.Text.StringBuilder(1024); int cap = sb.Capacity;
            return QueryFullProcessImageName(handle, 0, sb, ref cap) ? AppIdentity.Normalize(sb.ToString()) : null;
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>Ancestor image paths, nearest first. Walking stops at a missing parent,
    /// a self-parent, a parent whose start time cannot be read, or once a parent was
    /// started after its child (recycled PID guard).</summary>
    internal static List<string> AncestorExes(uint pid, int depth)
    {
        var list = new List<string>();
        try
        {
            var parents = Parents();
            uint cur = pid;
            // A child start time of 0 turns off the start-time order check for the first link
            // only.
            long childCreated = CreateTime(pid);
            for (int i = 0; i < depth; i++)
            {
                // Stops when the parent is missing, is 0, or is the process itself, which prevents
                // an endless loop.
                if (!parents.TryGetValue(cur, out uint parent) || parent == 0 || parent == cur) break;
                long parentCreated = CreateTime(parent);
                // Recycled PID guard: if we cannot read the parent's birth time we cannot
                // prove this link is real, and a false edge is far worse than a missing one.
                if (parentCreated == 0 || childCreated != 0 && parentCreated > childCreated) break;
                string exe = ExeOf(parent);
                // A parent whose path can't be read is skipped, but the walk still goes on through
                // it.
                if (exe != null) list.Add(exe);
                cur = parent; childCreated = parentCreated;
            }
        }
        catch { }
        return list;
    }
}
