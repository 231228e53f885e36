using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClearDesk
{
    /// <summary>The shell's idea of which application a window or a pinned path is: the
    /// AppUserModelID (what the taskbar groups by) and the executable behind a shortcut.</summary>
    internal static class ShellIdentity
    {
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            [PreserveSig] int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, uint flags);
            [PreserveSig] int GetIDList(out IntPtr pidl);
        }
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }

        [DllImport("shell32.dll")] static extern int SHGetPropertyStoreForWindow(IntPtr h, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);
        [DllImport("shell32.dll")] static extern int SHGetNameFromIDList(IntPtr pidl, uint sigdn, out IntPtr name);
        [DllImport("ole32.dll")] static extern int PropVariantClear(ref PROPVARIANT value);

        static readonly PROPERTYKEY AppUserModelId = new PROPERTYKEY { fmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), pid = 5 };
        const ushort VT_LPWSTR = 31;
        const uint SIGDN_DESKTOPABSOLUTEPARSING = 0x80028000;
        internal const string AppsFolder = @"shell:AppsFolder\";

        /// <summary>The AppUserModelID a window carries (SHGetPropertyStoreForWindow); null
        /// when it has none, which is the case for most desktop programs.</summary>
        internal static string WindowAppId(IntPtr window)
        {
            IPropertyStore store = null;
            try
            {
                Guid iid = typeof(IPropertyStore).GUID;
                if (SHGetPropertyStoreForWindow(window, ref iid, out store) != 0 || store == null) return null;
                return ReadString(store, AppUserModelId);
            }
            catch { return null; }
            finally { if (store != null) Marshal.ReleaseComObject(store); }
        }

        internal static string ReadString(IPropertyStore store, PROPERTYKEY key)
        {
            var value = new PROPVARIANT();
            try { store.GetValue(ref key, out value); return value.vt == VT_LPWSTR && value.pointer != IntPtr.Zero ? NonEmpty(Marshal.PtrToStringUni(value.pointer)) : null; }
            catch (COMException) { return null; }
            finally { PropVariantClear(ref value); }
        }

        static string NonEmpty(string s) { return string.IsNullOrWhiteSpace(s) ? null : s.Trim(); }

        /// <summary>What a pinned path stands for. A shortcut gives its target executable and its
        /// own AppUserModelID; shell:AppsFolder\… gives the app id; anything else is its own
        /// executable. Never null: a path that cannot be read keeps the path as its identity.</summary>
        internal static AppIdentity Resolve(string path)
        {
            var id = new AppIdentity { LaunchPath = path, Name = SafeName(path) };
            try
            {
                if (path != null && path.StartsWith(AppsFolder, StringComparison.OrdinalIgnoreCase))
                {
                    id.AppId = NonEmpty(path.Substring(AppsFolder.Length));
                    id.Name = ShellApps.DisplayName(id.AppId) ?? id.Name;
                }
                else if (string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    string target, aumid;
                    ReadLink(path, out target, out aumid);
                    if (target != null) id.Exe = AppIdentity.Normalize(target);
                    id.AppId = aumid;
                }
                else id.Exe = AppIdentity.Normalize(path);
            }
            catch { }
            if (id.Exe == null && id.AppId == null && !string.IsNullOrEmpty(path)) id.Exe = AppIdentity.Normalize(path);
            // The same key the running apps group by, so a pin and its windows share it.
            id.Key = string.IsNullOrEmpty(id.AppId) ? id.Exe : "app:" + id.AppId.ToLowerInvariant();
            return id;
        }

        static string SafeName(string path)
        {
            try { return Path.GetFileNameWithoutExtension(path); } catch { return path; }
        }

        /// <summary>A shortcut's target path and AppUserModelID. A shortcut to a packaged app has
        /// no file target: its app id is then the last part of the target's parsing name.</summary>
        static void ReadLink(string lnk, out string target, out string aumid)
        {
            target = null; aumid = null;
            object link = new ShellLink();
            try
            {
                ((IPersistFile)link).Load(lnk, 0);
                var file = new StringBuilder(32768);
                if (((IShellLinkW)link).GetPath(file, file.Capacity, IntPtr.Zero, 0) == 0) target = NonEmpty(file.ToString());
                var store = link as IPropertyStore;
                if (store != null) aumid = ReadString(store, AppUserModelId);
                if (target == null && aumid == null)
                {
                    IntPtr pidl;
                    if (((IShellLinkW)link).GetIDList(out pidl) == 0 && pidl != IntPtr.Zero)
                    {
                        try
                        {
                            IntPtr name;
                            if (SHGetNameFromIDList(pidl, SIGDN_DESKTOPABSOLUTEPARSING, out name) == 0 && name != IntPtr.Zero)
                            {
                                string parsing = Marshal.PtrToStringUni(name);
                                Marshal.FreeCoTaskMem(name);
                                string leaf = parsing == null ? null : parsing.Substring(parsing.LastIndexOf('\\') + 1);
                                if (leaf != null && leaf.Contains("!")) aumid = leaf;
                            }
                        }
                        finally { Marshal.FreeCoTaskMem(pidl); }
                    }
                }
            }
            finally { Marshal.ReleaseComObject(link); }
        }
    }

    /// <summary>Apps as the shell's Apps folder (shell:AppsFolder) lists them: packaged apps
    /// and every app with a Start menu entry, by AppUserModelID.</summary>
    internal static class ShellApps
    {
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            [PreserveSig] int BindToHandler(IntPtr bc, ref Guid handler, ref Guid iid, out IntPtr result);
            [PreserveSig] int GetParent(out IShellItem parent);
            [PreserveSig] int GetDisplayName(uint sigdn, out IntPtr name);
        }
        [ComImport, Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory
        {
            [PreserveSig] int GetImage(SIZE size, uint flags, out IntPtr bitmap);
        }
        [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }
        [StructLayout(LayoutKind.Sequential)]
        struct BITMAP { public int type, width, height, widthBytes; public ushort planes, bitsPixel; public IntPtr bits; }
        [StructLayout(LayoutKind.Sequential)]
        struct BITMAPINFOHEADER
        {
            public int size, width, height; public ushort planes, bitCount;
            public uint compression, sizeImage; public int xPels, yPels; public uint clrUsed, clrImportant;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr bc, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object item);
        [DllImport("gdi32.dll")] static extern int GetObject(IntPtr h, int size, out BITMAP bitmap);
        [DllImport("gdi32.dll")] static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER info, uint usage);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);

        const uint SIGDN_NORMALDISPLAY = 0, SIIGBF_BIGGERSIZEOK = 1, SIIGBF_ICONONLY = 4;

        /// <summary>Names found are kept 10 minutes, misses 30 seconds; the Dock asks on every
        /// sweep for each hosted app.</summary>
        static readonly Dictionary<string, KeyValuePair<DateTime, string>> names =
            new Dictionary<string, KeyValuePair<DateTime, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The name the Start menu shows for an app id; null when the shell does not
        /// know it.</summary>
        internal static string DisplayName(string aumid)
        {
            if (string.IsNullOrWhiteSpace(aumid)) return null;
            KeyValuePair<DateTime, string> cached;
            lock (names) if (names.TryGetValue(aumid, out cached) && cached.Key > DateTime.UtcNow) return cached.Value;
            string name = null;
            object item = null;
            try
            {
                Guid iid = typeof(IShellItem).GUID;
                if (SHCreateItemFromParsingName(ShellIdentity.AppsFolder + aumid, IntPtr.Zero, ref iid, out item) == 0 && item != null)
                {
                    IntPtr text;
                    if (((IShellItem)item).GetDisplayName(SIGDN_NORMALDISPLAY, out text) == 0 && text != IntPtr.Zero)
                    {
                        name = Marshal.PtrToStringUni(text);
                        Marshal.FreeCoTaskMem(text);
                    }
                }
            }
            catch { name = null; }
            finally { if (item != null) Marshal.ReleaseComObject(item); }
            if (string.IsNullOrWhiteSpace(name)) name = null;
            lock (names)
            {
                if (names.Count >= 256) names.Clear();
                names[aumid] = new KeyValuePair<DateTime, string>(DateTime.UtcNow.AddSeconds(name != null ? 600 : 30), name);
            }
            return name;
        }

        /// <summary>The app's icon (256 px) from the Apps folder.</summary>
        internal static ImageSource Icon(string aumid)
        {
            return string.IsNullOrWhiteSpace(aumid) ? null : ItemImage(ShellIdentity.AppsFolder + aumid, 256);
        }

        static ImageSource ItemImage(string parsingName, int size)
        {
            object item = null;
            IntPtr bitmap = IntPtr.Zero;
            try
            {
                Guid iid = typeof(IShellItemImageFactory).GUID;
                if (SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out item) != 0 || item == null) return null;
                if (((IShellItemImageFactory)item).GetImage(new SIZE { cx = size, cy = size }, SIIGBF_BIGGERSIZEOK | SIIGBF_ICONONLY, out bitmap) != 0) return null;
                return FromBitmap(bitmap);
            }
            catch { return null; }
            finally
            {
                if (bitmap != IntPtr.Zero) Native.DeleteObject(bitmap);
                if (item != null) Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>A 32-bit shell bitmap as a frozen premultiplied image, read top-down. A bitmap
        /// without any alpha but with colour is an opaque picture, so it is made opaque.</summary>
        static BitmapSource FromBitmap(IntPtr bitmap)
        {
            BITMAP bm;
            if (bitmap == IntPtr.Zero || GetObject(bitmap, Marshal.SizeOf(typeof(BITMAP)), out bm) == 0 || bm.width <= 0 || bm.height <= 0) return null;
            var info = new BITMAPINFOHEADER { size = Marshal.SizeOf(typeof(BITMAPINFOHEADER)), width = bm.width, height = -bm.height, planes = 1, bitCount = 32 };
            byte[] pixels = new byte[bm.width * bm.height * 4];
            IntPtr dc = CreateCompatibleDC(IntPtr.Zero);
            try { if (GetDIBits(dc, bitmap, 0, (uint)bm.height, pixels, ref info, 0) == 0) return null; }
            finally { DeleteDC(dc); }
            bool anyAlpha = false, anyColour = false;
            for (int i = 3; i < pixels.Length && !anyAlpha; i += 4) { anyAlpha = pixels[i] != 0; anyColour |= pixels[i - 1] != 0 || pixels[i - 2] != 0 || pixels[i - 3] != 0; }
            if (!anyAlpha && anyColour) for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
            var image = BitmapSource.Create(bm.width, bm.height, 96, 96, PixelFormats.Pbgra32, null, pixels, bm.width * 4);
            image.Freeze();
            return image;
        }
    }
}
