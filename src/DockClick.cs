using System;
using System.Collections.Generic;

namespace ClearDesk
{
    /// <summary>What a click on a running Dock entry does. Pure: the windows, the foreground
    /// before the click and the minimized/owner lookups are all passed in.</summary>
    internal static class DockClick
    {
        internal enum Action { Activate, Minimize }

        /// <summary>Minimize when the app was frontmost before the click (an owned dialog in front
        /// counts as the app); otherwise bring the app's preferred window forward.</summary>
        internal static Action Decide(IList<IntPtr> windows, IntPtr preferred, IntPtr lastForeground,
            Func<IntPtr, bool> isMinimized, Func<IntPtr, IntPtr> rootOwner, out IntPtr target)
        {
            if (lastForeground != IntPtr.Zero)
            {
                // The foreground window itself when it is one of the app's, else its root owner,
                // so a dialog or popup of the app resolves to the app's window.
                IntPtr front = windows.Contains(lastForeground) ? lastForeground : rootOwner(lastForeground);
                // A minimized window is never minimized again: the click restores it instead.
                if (windows.Contains(front) && !isMinimized(front))
                {
                    target = front;
                    return Action.Minimize;
                }
            }
            // The last active window of the app, else the foremost one.
            target = windows.Contains(preferred) ? preferred : windows[0];
            return Action.Activate;
        }
    }
}
