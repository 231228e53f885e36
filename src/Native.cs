using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClearDesk
{
    /// <summary>
    /// The Win32 calls, constants and structures the program shares, plus a few helpers built on
    /// them: window class names, the desktop's icon list and what lies under a desktop point, the
    /// taskbars, and shell icons for files.
    /// </summary>
    internal static class Native
    {
        // ----- ShowWindow / SetWindowPos -----------------------------------
        public const int SW_HIDE = 0, SW_SHOW = 5, SW_MINIMIZE = 6, SW_RESTORE = 9;
        public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;

        // ----- window styles -------------------------------------------------
        public const int GWL_EXSTYLE = -20;
        /// <summary>Kept unsigned: the top bit does not fit an int, so callers cast it unchecked.</summary>
        public const uint WS_POPUP = 0x80000000;
        public const int WS_DISABLED = 0x8000000;
        public const int WS_EX_TOPMOST = 0x8, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80;
        public const int WS_EX_NOREDIRECTIONBITMAP = 0x200000, WS_EX_NOACTIVATE = 0x8000000;

        // ----- win events and hooks ------------------------------------------
        public const uint EVENT_SYSTEM_FOREGROUND = 0x3, EVENT_SYSTEM_MINIMIZESTART = 0x16, EVENT_SYSTEM_MINIMIZEEND = 0x17;
        public const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
        public const uint WINEVENT_OUTOFCONTEXT = 0x0, WINEVENT_SKIPOWNPROCESS = 0x2;
        public const int OBJID_WINDOW = 0;
        public const int WH_MOUSE_LL = 14;

        // ----- messages ------------------------------------------------------
        public const uint WM_QUIT = 0x12, WM_SYSCOMMAND = 0x112;
        public const int WM_MOUSEACTIVATE = 0x21, WM_NCHITTEST = 0x84, WM_LBUTTONDOWN = 0x201;
        public const int HTTRANSPARENT = -1, MA_NOACTIVATE = 3;

        // ----- misc ----------------------------------------------------------
        public const uint GW_HWNDNEXT = 2;
        public const uint PW_RENDERFULLCONTENT = 2;
        public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14;

        public delegate IntPtr MouseProc(int code, IntPtr wParam, IntPtr lParam);
        public delegate void EventProc(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);
        public delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        /// <summary>Left, top, right, bottom, as the native RECT.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int L, T, R, B; }

        /// <summary>MSLLHOOKSTRUCT, what a low-level mouse hook receives in lParam.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSE { public POINT pt; public uint mouseData, flags, time; public IntPtr extra; }

        /// <summary>LASTINPUTINFO; size must be set before the call.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUT { public uint size, time; }

        /// <summary>MEMORYSTATUSEX; length must be set before the call.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORY
        {
            public uint length, load;
            public ulong totalPhys, availPhys, totalPage, availPage, totalVirtual, availVirtual, availExtended;
        }

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true)]
        public static extern bool PostMessage(nint h, uint msg, nint w, nint l);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr h);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] public static extern bool ScreenToClient(IntPtr h, ref POINT p);
        [DllImport("user32.dll")]
        public static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr mod, EventProc proc, uint pid, uint thread, uint flags);
        [DllImport("user32.dll")] public static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int id, MouseProc proc, IntPtr mod, uint thread);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] public static extern uint GetDoubleClickTime();
        [DllImport("user32.dll")] public static extern bool GetLastInputInfo(ref LASTINPUT info);
        [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string name);
        /// <summary>The three FILETIMEs, each read as one 64-bit count of 100 ns.</summary>
        [DllImport("kernel32.dll")] public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
        [DllImport("kernel32.dll")] public static extern bool GlobalMemoryStatusEx(ref MEMORY m);

        // GetWindowLongPtr/SetWindowLongPtr exist only in 64-bit user32; a 32-bit process uses
        // the plain forms, which are pointer-sized there.
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern IntPtr GetLong64(IntPtr h, int index);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetLong32(IntPtr h, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern IntPtr SetLong64(IntPtr h, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetLong32(IntPtr h, int index, int value);

        /// <summary>GetWindowLongPtr: a window's style, extended style (GWL_EXSTYLE) or other long.</summary>
        public static IntPtr GetLong(IntPtr h, int index) =>
            IntPtr.Size == 8 ? GetLong64(h, index) : new IntPtr(GetLong32(h, index));

        /// <summary>SetWindowLongPtr; returns the previous value.</summary>
        public static IntPtr SetLong(IntPtr h, int index, IntPtr value) =>
            IntPtr.Size == 8 ? SetLong64(h, index, value) : new IntPtr(SetLong32(h, index, unchecked((int)value.ToInt64())));

        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr h, StringBuilder name, int size);
        [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, IntPtr size, uint type, uint protect);
        [DllImport("kernel32.dll")] static extern bool VirtualFreeEx(IntPtr process, IntPtr address, IntPtr size, uint type);
        [DllImport("kernel32.dll")]
        static extern bool WriteProcessMemory(IntPtr process, IntPtr address, ref HITTEST buffer, IntPtr size, out IntPtr written);
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(string path, uint attributes, ref FILEINFO info, uint size, uint flags);
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfoW", CharSet = CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(IntPtr pidl, uint attributes, ref FILEINFO info, uint size, uint flags);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHParseDisplayName(string name, IntPtr context, out IntPtr pidl, uint query, out uint attributes);
        [DllImport("shell32.dll")]
        static extern int SHGetImageList(int list, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IImageList images);

        /// <summary>The window's class name ("Progman", "WorkerW", "Shell_TrayWnd", "#32768", ...); empty when it has none.</summary>
        public static string Class(IntPtr h)
        {
            var name = new StringBuilder(256);
            int length = GetClassName(h, name, name.Capacity);
            return length > 0 ? name.ToString(0, length) : "";
        }

        /// <summary>
        /// The desktop's icon list view. Explorer keeps SHELLDLL_DefView under Progman, or under
        /// one of the WorkerW windows once a wallpaper slideshow or Win+Tab has moved it; zero when
        /// Explorer has no desktop (it is not running, or is restarting).
        /// </summary>
        public static IntPtr Icons()
        {
            IntPtr view = FindWindowEx(FindWindow("Progman", null), IntPtr.Zero, "SHELLDLL_DefView", null);
            for (IntPtr worker = IntPtr.Zero; view == IntPtr.Zero;)
            {
                worker = FindWindowEx(IntPtr.Zero, worker, "WorkerW", null);
                if (worker == IntPtr.Zero) return IntPtr.Zero;
                view = FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null);
            }
            return FindWindowEx(view, IntPtr.Zero, "SysListView32", null);
        }

        /// <summary>The primary taskbar followed by the taskbar of every other monitor.</summary>
        public static List<IntPtr> Taskbars()
        {
            var bars = new List<IntPtr>();
            IntPtr main = FindWindow("Shell_TrayWnd", null);
            if (main != IntPtr.Zero) bars.Add(main);
            for (IntPtr h = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_SecondaryTrayWnd", null); h != IntPtr.Zero;
                 h = FindWindowEx(IntPtr.Zero, h, "Shell_SecondaryTrayWnd", null))
                bars.Add(h);
            return bars;
        }

        /// <summary>True when the window under the screen point p belongs to the desktop (Progman or WorkerW and their children).</summary>
        public static bool DesktopAt(POINT p)
        {
            IntPtr h = WindowFromPoint(p);
            if (h == IntPtr.Zero) return false;
            string root = Class(GetAncestor(h, 2)); // GA_ROOT
            return root == "Progman" || root == "WorkerW";
        }

        /// <summary>
        /// True when the screen point p is on the desktop and no icon lies under it. With the icons
        /// hidden the whole desktop counts as empty; when the icon list cannot be asked, the point
        /// does not count as empty, so nothing acts on a click that may have hit an icon.
        /// </summary>
        public static bool EmptyAt(POINT p)
        {
            if (!DesktopAt(p)) return false;
            IntPtr list = Icons();
            if (list == IntPtr.Zero || !IsWindowVisible(list)) return true;
            int? item = ItemAt(list, p);
            return item.HasValue && item.Value < 0;
        }

        /// <summary>LVHITTESTINFO.</summary>
        [StructLayout(LayoutKind.Sequential)]
        struct HITTEST { public POINT pt; public uint flags; public int item, subItem, group; }

        /// <summary>
        /// LVM_HITTEST on Explorer's list view: the message carries a pointer, so the structure is
        /// written into Explorer's own memory and the index (-1 for none) comes back as the result.
        /// Null when Explorer's memory cannot be reached or the list view does not answer in 500 ms.
        /// </summary>
        static int? ItemAt(IntPtr list, POINT screen)
        {
            POINT p = screen;
            if (!ScreenToClient(list, ref p)) return null;
            GetWindowThreadProcessId(list, out uint pid);
            IntPtr process = OpenProcess(0x8 | 0x10 | 0x20, false, pid); // VM_OPERATION | VM_READ | VM_WRITE
            if (process == IntPtr.Zero) return null;
            IntPtr remote = IntPtr.Zero;
            try
            {
                var info = new HITTEST { pt = p, item = -1 };
                var size = new IntPtr(Marshal.SizeOf(typeof(HITTEST)));
                remote = VirtualAllocEx(process, IntPtr.Zero, size, 0x1000 | 0x2000, 0x04); // MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE
                if (remote == IntPtr.Zero || !WriteProcessMemory(process, remote, ref info, size, out IntPtr written)) return null;
                // LVM_HITTEST (LVM_FIRST + 18); SMTO_ABORTIFHUNG so a hung Explorer cannot stall the caller.
                if (SendMessageTimeout(list, 0x1012, IntPtr.Zero, remote, 0x2, 500, out IntPtr result) == IntPtr.Zero) return null;
                return unchecked((int)result.ToInt64());
            }
            finally
            {
                if (remote != IntPtr.Zero) VirtualFreeEx(process, remote, IntPtr.Zero, 0x8000); // MEM_RELEASE
                CloseHandle(process);
            }
        }

        // ----- shell icons ---------------------------------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FILEINFO
        {
            public IntPtr icon;
            public int index;
            public uint attributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string displayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string typeName;
        }

        /// <summary>IImageList of the shell's system image lists; only GetIcon is called, the slots before it keep the vtable order.</summary>
        [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IImageList
        {
            [PreserveSig] int Add(IntPtr image, IntPtr mask, ref int index);
            [PreserveSig] int ReplaceIcon(int i, IntPtr icon, ref int index);
            [PreserveSig] int SetOverlayImage(int image, int overlay);
            [PreserveSig] int Replace(int i, IntPtr image, IntPtr mask);
            [PreserveSig] int AddMasked(IntPtr image, int mask, ref int index);
            [PreserveSig] int Draw(IntPtr parameters);
            [PreserveSig] int Remove(int i);
            [PreserveSig] int GetIcon(int i, int flags, ref IntPtr icon);
        }

        const uint SHGFI_SYSICONINDEX = 0x4000, SHGFI_PIDL = 0x8, SHGFI_USEFILEATTRIBUTES = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;
        const int SHIL_EXTRALARGE = 2, SHIL_JUMBO = 4;

        /// <summary>
        /// The path's index in the system image list, or -1 when the shell has none (e.g. the file
        /// does not exist). A "shell:" path (a system item such as the Recycle Bin, which shows
        /// whether it is full, or an app in shell:AppsFolder) is a shell item, not a file, and is
        /// looked up by its parsing name.
        /// </summary>
        static int IconIndex(string path, uint attributes, uint flags)
        {
            var info = new FILEINFO();
            uint size = (uint)Marshal.SizeOf(typeof(FILEINFO));
            if (path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
            {
                if (SHParseDisplayName(SystemItems.ParsingName(path), IntPtr.Zero, out IntPtr pidl, 0, out uint found) != 0) return -1;
                try { return SHGetFileInfo(pidl, 0, ref info, size, SHGFI_SYSICONINDEX | SHGFI_PIDL) == IntPtr.Zero ? -1 : info.index; }
                finally { Marshal.FreeCoTaskMem(pidl); }
            }
            IntPtr list = SHGetFileInfo(path, attributes, ref info, size, SHGFI_SYSICONINDEX | flags);
            return list == IntPtr.Zero ? -1 : info.index;
        }

        /// <summary>Icon i of one of the system image lists as a frozen bitmap, or null.</summary>
        static BitmapSource FromImageList(int size, int i)
        {
            Guid iid = typeof(IImageList).GUID;
            if (SHGetImageList(size, ref iid, out IImageList images) != 0 || images == null) return null;
            IntPtr icon = IntPtr.Zero;
            if (images.GetIcon(i, 0x1, ref icon) != 0 || icon == IntPtr.Zero) return null; // ILD_TRANSPARENT
            try
            {
                BitmapSource bitmap = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bitmap.Freeze();
                return bitmap;
            }
            finally { DestroyIcon(icon); }
        }

        /// <summary>
        /// True when a 256 px image only has ink in its top-left 48 px: the file carries no large
        /// image and the jumbo list drew its small one into the corner.
        /// </summary>
        static bool OnlyCorner(BitmapSource image)
        {
            var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            int w = bgra.PixelWidth, h = bgra.PixelHeight;
            if (w <= 48 && h <= 48) return false;
            var pixels = new byte[w * h * 4];
            bgra.CopyPixels(pixels, w * 4, 0);
            for (int y = 0; y < h; y++)
                for (int x = y < 48 ? 48 : 0; x < w; x++)
                    if (pixels[(y * w + x) * 4 + 3] != 0) return false;
            return true;
        }

        /// <summary>
        /// The shell's icon for a file, folder, shortcut, program or system item: the 256 px image where the
        /// file has one, the 48 px one otherwise; null when the shell has no icon for the path.
        /// Frozen, so it can be made on any thread.
        /// </summary>
        public static ImageSource Icon(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int index = IconIndex(path, 0, 0);
            if (index < 0) return null;
            BitmapSource large = FromImageList(SHIL_JUMBO, index);
            if (large != null && !OnlyCorner(large)) return large;
            return FromImageList(SHIL_EXTRALARGE, index) ?? large;
        }

        /// <summary>
        /// True when the shell shows only the generic icon of the path's file type for it (an exe
        /// without an icon of its own); false for a path the shell does not know.
        /// </summary>
        public static bool HasGenericIcon(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            int own = IconIndex(path, 0, 0);
            if (own < 0) return false;
            string kind = Path.GetExtension(path);
            int generic = IconIndex(string.IsNullOrEmpty(kind) ? ".exe" : kind, FILE_ATTRIBUTE_NORMAL, SHGFI_USEFILEATTRIBUTES);
            return own == generic;
        }
    }
}
