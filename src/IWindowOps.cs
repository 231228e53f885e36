/*
 * Wraps window-handle calls: existence, visibility and minimised checks, system commands, showing,
 * restoring and bringing to foreground.
 */
using System;

namespace ClearDesk;

internal interface IWindowOps {
    bool IsWindow(IntPtr h);
    bool IsVisible(IntPtr h);
    bool IsIconic(IntPtr h);
    bool SysCommand(IntPtr h, int command);
    bool Show(IntPtr h, int cmd);
    bool OpenIcon(IntPtr h);
    bool Foreground(IntPtr h);
}
