using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace ClearDesk;

/// <summary>Window primitives used by dock restore/minimize.</summary>
internal interface IWindowOps
{
    bool IsWindow(nint h);
    bool IsVisible(nint h);
    bool IsIconic(nint h);
    /// <summary>Queue a System Command (SC_*) rather than send it.</summary>
    bool SysCommand(nint h, int command);
    bool Show(nint h, int cmd);
    bool OpenIcon(nint h);
    /// <summary>Attach-input + BringWindowToTop + SetForegroundWindow.</summary>
    bool Foreground(nint h);
}

/// <summary>Restore and minimize strategy for the windows behind dock pins.</summary>
internal static class DockRestorer
{
    internal const int SC_MINIMIZE = 0xF020;
    internal const int SC_RESTORE = 0xF120;

    /// <summary>Bring a minimized/hidden window back: show it if hidden, queue SC_RESTORE
    /// if minimized and fall back to SW_RESTORE + OpenIcon, then bring it to the foreground.</summary>
    internal static Result Restore(nint w, IWindowOps ops, Action<int> sleep, List<string> log)
    {
        void note(string s) { if (log != null) log.Add(s); }
        if (!ops.IsWindow(w)) { note("window is gone"); return Result.Gone; }
        // Showing can destroy the window, so it is checked again after a short settle.
        if (!ops.IsVisible(w)) { ops.Show(w, Native.SW_SHOW); note("hidden → SW_SHOW"); sleep(120); if (!ops.IsWindow(w)) return Result.Gone; }
        if (ops.IsIconic(w))
        {
            ops.SysCommand(w, SC_RESTORE); note("minimized → SC_RESTORE");
            // Waits up to 500 ms for the posted restore to take effect.
            for (int i = 0; i < 5 && ops.IsIconic(w); i++) sleep(100);
            // When the posted restore isn't handled in time, it is forced directly, then waits up
            // to 300 ms more.
            if (ops.IsIconic(w)) { ops.Show(w, Native.SW_RESTORE); ops.OpenIcon(w); note("still minimized → SW_RESTORE + OpenIcon"); for (int i = 0; i < 3 && ops.IsIconic(w); i++) sleep(100); }
        }
        ops.Foreground(w); note("foreground");
        // The result is checked after the foreground attempt, so Failed means the window is still
        // hidden or minimized.
        bool ok = ops.IsWindow(w) && ops.IsVisible(w) && !ops.IsIconic(w);
        note(ok ? "restored" : "could not restore");
        return ok ? Result.Restored : Result.Failed;
    }

    internal static bool Minimize(nint w, IWindowOps ops)
    {
        if (!ops.IsWindow(w)) return false;
        // Queue the minimize; if posting fails, ShowWindow is the fallback.
        return ops.SysCommand(w, SC_MINIMIZE) || ops.Show(w, Native.SW_MINIMIZE);
    }

    internal enum Result { Restored, Failed, Gone }

    /// <summary>Pure admission test for the main-window fallback in ProcessResolution.
    /// Rejects visible and owned windows, untitled ones, windows without a caption,
    /// tool and no-activate windows, and windows smaller than 120x80.</summary>
    internal static bool IsMainWindowCandidate(long style, long exStyle, nint owner, bool visible, int titleLength, int width, int height)
    {
        // A window with an owner is a dialog or tool of another window, not the main window.
        if (visible || owner != 0 || titleLength == 0) return false;
        // Both caption bits must be set. A border-only window doesn't count.
        const long WS_CAPTION = 0x00C00000L;
        if ((style & WS_CAPTION) != WS_CAPTION) return false;
        if ((exStyle & Native.WS_EX_TOOLWINDOW) != 0 || (exStyle & Native.WS_EX_NOACTIVATE) != 0) return false;
        return width >= 120 && height >= 80;
    }

    /// <summary>True when one of the ancestor images is the pin's own executable,
    /// unless that executable is a neutral host.
    /// Kept pure (no Process, no pins) so the boundary is covered directly.</summary>
    internal static bool AncestorMatch(string pinExe, System.Collections.Generic.IEnumerable<string> ancestorExes)
    {
        if (string.IsNullOrEmpty(pinExe) || ancestorExes == null) return false;
        // Only the file name is compared with the neutral host list. The full path is compared
        // with the ancestors, ignoring case.
        string leaf = System.IO.Path.GetFileName(pinExe).ToLowerInvariant();
        // A pin on a neutral host never matches, because almost every process has such an
        // ancestor.
        if (NeutralParents.Contains(leaf)) return false;
        return ancestorExes.Any(a => string.Equals(a, pinExe, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Hosts that never count as a pin's real application:
    /// ClearDesk itself, shells and consoles, and Windows service hosts.</summary>
    private static readonly string[] NeutralParents =
    {
        "explorer.exe", "cmd.exe", "powershell.exe", "pwsh.exe", "conhost.exe",
        "svchost.exe", "services.exe", "wininit.exe", "winlogon.exe",
        "wt.exe", "windowsterminal.exe", "cleardesk.exe", "sihost.exe",
        "taskhostw.exe", "runtimebroker.exe", "applicationframehost.exe",
    };
}

internal sealed class WinOps : IWindowOps
{
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(nint h);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll", EntryPoint = "OpenIcon")] private static extern bool OpenIcon(nint h);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint from, uint to, bool attach);
    // Follow the modal dialog the window is showing, if any.
    [DllImport("user32.dll")] private static extern nint GetLastActivePopup(nint h);
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int pid);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    internal static readonly WinOps Instance = new WinOps();

    public bool IsWindow(nint h) => Native.IsWindow(h);
    public bool IsVisible(nint h) => Native.IsWindowVisible(h);
    public bool IsIconic(nint h) => Native.IsIconic(h);
    /// <summary>System Command via a posted message, so it is handled by the target's
    /// own message loop instead of inline.</summary>
    public bool SysCommand(nint h, int command) => Native.PostMessage(h, Native.WM_SYSCOMMAND, (nint)command, 0);
    public bool Show(nint h, int cmd) => Native.ShowWindow(h, cmd);
    bool IWindowOps.OpenIcon(nint h) => OpenIcon(h);

    public bool Foreground(nint h)
    {
        // Prefer a visible popup owned by the window over the window itself.
        nint popup = GetLastActivePopup(h);
        // A hidden popup isn't used, so the window itself is raised.
        if (popup != 0 && popup != h && Native.IsWindowVisible(popup)) h = popup;
        uint self = GetCurrentThreadId();
        uint fgPid;
        uint fgThread = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out fgPid);
        uint targetThread = Native.GetWindowThreadProcessId(h, out uint targetPid);
        bool attachedFg = false, attachedTarget = false;
        try
        {
            // Attach to the foreground and target threads, then raise the target.
            if (fgThread != 0 && fgThread != self) attachedFg = AttachThreadInput(self, fgThread, true);
            // The target thread is attached only when it differs from the foreground thread, so
            // the same thread is never attached twice.
            if (targetThread != 0 && targetThread != self && targetThread != fgThread)
                attachedTarget = AttachThreadInput(self, targetThread, true);
            BringWindowToTop(h);
            return SetForegroundWindow(h);
        }
        finally
        {
            // Every attach that succeeded is undone, even when raising throws.
            if (attachedFg) AttachThreadInput(self, fgThread, false);
            if (attachedTarget) AttachThreadInput(self, targetThread, false);
        }
    }
}
