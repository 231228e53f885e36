// Stand-in for TranslucentTB, the outside taskbar helper program that ClearDesk starts from its taskbar/
// folder and checks against the sha256 manifest the build embeds. It does no taskbar work: it only
// shows the hidden tray window ("TrayWindow", "TranslucentTB") through which ClearDesk finds and stops
// it, and runs until that window is closed, so that ClearDesk's start, integrity check, stop and repair
// paths have a real process and real files to work on.
using System;
using System.Runtime.InteropServices;

internal static class Program
{
    private delegate IntPtr WndProc(IntPtr h, uint m, IntPtr w, IntPtr l);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS { public uint style; public WndProc proc; public int cls, wnd; public IntPtr inst, icon, cursor, brush; public string menu, name; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr h; public uint m; public IntPtr w, l; public uint t; public int x, y; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassW(ref WNDCLASS c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateWindowExW(uint ex, string cls, string title, uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
    [DllImport("user32.dll")] private static extern IntPtr DefWindowProcW(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern int GetMessageW(out MSG m, IntPtr h, uint min, uint max);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessageW(ref MSG m);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string name);

    private const uint WM_CLOSE = 0x10;

    // Kept in a field so the delegate outlives the window.
    private static readonly WndProc Proc = (h, m, w, l) =>
    {
        if (m == WM_CLOSE) { PostQuitMessage(0); return IntPtr.Zero; }
        return DefWindowProcW(h, m, w, l);
    };

    private static void Main()
    {
        var c = new WNDCLASS { proc = Proc, inst = GetModuleHandleW(null), name = "TrayWindow" };
        RegisterClassW(ref c);
        CreateWindowExW(0, "TrayWindow", "TranslucentTB", 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, c.inst, IntPtr.Zero);
        MSG msg;
        while (GetMessageW(out msg, IntPtr.Zero, 0, 0) > 0) DispatchMessageW(ref msg);
    }
}
