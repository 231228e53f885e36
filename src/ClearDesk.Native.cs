/*
 * Declares RestoreState, a mutable holder for an icon window handle, icon visibility and change
 * flags, a taskbar process id and path, and a flag for a hidden top taskbar.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Windows.UI.Notifications;
namespace ClearDesk
{
    public class RestoreState
    {
        public long IconHandle;
        public bool IconsVisible;
        public bool IconsChanged;
        public int TaskbarProcessId;
        public string TaskbarPath;
        public bool TopTaskbarHidden;
    }
}
