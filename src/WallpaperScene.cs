/*
 * Builds one shared drawing of the desktop wallpaper in virtual-desktop pixel coordinates, and
 * rebuilds it when the Windows settings change. Acquire and Release keep a user count: the first
 * Acquire builds at once and starts a three-second background timer, and the last Release stops
 * the timer and drops the decoded images. Each Refresh reads the position mode, background colour
 * and per-monitor wallpapers through IDesktopWallpaper, or from the registry and screen list if
 * that fails. It redraws only when a signature of those settings changes. A successfully rebuilt
 * scene is frozen, stored in Scene, counted in Version and announced through Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ClearDesk {
  // 前台 shell 桌面的底图：从 Windows 读取每块显示器的位置和壁纸，合成后贴到桌面背景上。
  // 这样才能跨显示器正确处理“填充”“平铺”“跨区”。
  static class WallpaperScene {
    /// <summary>
    /// The interface is imported by vtable slot, so the methods must keep this order.
    /// </summary>
    [ComImport]
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDesktopWallpaper {
      void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitor,
                        [MarshalAs(UnmanagedType.LPWStr)] string path);
      [return: MarshalAs(UnmanagedType.LPWStr)]
      string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitor);
      [return: MarshalAs(UnmanagedType.LPWStr)]
      string GetMonitorDevicePathAt(uint index);
      uint GetMonitorDevicePathCount();
      Native.RECT GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitor);
      void SetBackgroundColor(uint color);
      uint GetBackgroundColor();
      void SetPosition(int position);
      int GetPosition();
    }

    /// <summary>
    /// These values are compared directly with GetPosition's result, so the numbers follow the
    /// native position values.
    /// </summary>
    enum WallpaperPosition { Center = 0, Tile = 1, Stretch = 2, Fit = 3, Fill = 4, Span = 5 }

    sealed class Monitor { public Rect Bounds; public string Path; }

    public static DrawingGroup Scene { get; private set; }

    static readonly Dictionary<string, BitmapSource> images =
      new Dictionary<string, BitmapSource>();
    static DispatcherTimer timer;
    static int users;
    public static int Version { get; private set; }
    public static event Action Changed;

    /// <summary>
    /// Settings string of the last built scene; a match while Scene is present skips the rebuild.
    /// </summary>
    static string signature;

    // 场景在所有使用者之间共享，每 3 秒轮询一次壁纸设置。
    public static void Acquire() {
      if (users++ > 0) return;
      Refresh();
      timer = new DispatcherTimer(DispatcherPriority.Background) {
        Interval = TimeSpan.FromSeconds(3) };
      timer.Tick += (a, b) => Refresh();
      timer.Start();
    }

    public static void Release() {
      if (--users != 0 || timer == null) return;
      timer.Stop(); timer = null; images.Clear();
    }

    static void Refresh() {
      object wp = null;
      try {
        var monitors = new List<Monitor>();
        int position = (int)WallpaperPosition.Fill;
        uint back = 0;
        try {
          wp = Activator.CreateInstance(Type.GetTypeFromCLSID(
            new Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")));
          var dw = (IDesktopWallpaper)wp;
          position = dw.GetPosition();
          back = dw.GetBackgroundColor();
          for (uint i = 0; i < dw.GetMonitorDevicePathCount(); i++) {
            string device = dw.GetMonitorDevicePathAt(i);
            var r = dw.GetMonitorRECT(device);
            if (r.R <= r.L || r.B <= r.T) continue;   // 未激活
            monitors.Add(new Monitor {
              Bounds = new Rect(r.L, r.T, r.R - r.L, r.B - r.T),
              Path = dw.GetWallpaper(device)
            });
          }
        } catch {
          // 老系统没有 IDesktopWallpaper，只有当前用户的一张壁纸，铺满虚拟屏
          monitors.Clear();
          // Every screen gets the single stored wallpaper path. If the key is missing the path is
          // null, Read returns null, and only the background is drawn.
          using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                   @"Control Panel\Desktop")) {
            string wall = k == null ? null : k.GetValue("WallPaper") as string;
            foreach (var scr in System.Windows.Forms.Screen.AllScreens)
              monitors.Add(new Monitor {
                Bounds = new Rect(scr.Bounds.X, scr.Bounds.Y,
                                  scr.Bounds.Width, scr.Bounds.Height), Path = wall });
          }
        }

        // 签名里把“壁纸文件的修改时间”也算进去，这样覆盖保存同一路径也会重建场景
        var sig = position + "|" + back;
        var region = Rect.Empty;
        foreach (var m in monitors) {
          region.Union(m.Bounds);
          sig += "|" + m.Bounds + "|" + m.Path + "|" +
                 (File.Exists(m.Path) ? File.GetLastWriteTimeUtc(m.Path).Ticks : 0);
        }
        if (sig == signature && Scene != null) return;
        signature = sig;
        // The cache is emptied before each rebuild, so it holds only images decoded for the
        // current settings.
        images.Clear();

        var group = new DrawingGroup();
        using (DrawingContext dc = group.Open()) {
          // 只铺真实显示器的外接矩形，否则铺满 16384 的虚拟范围会把显存撑爆。
          // 铺不到的地方才露出这块底，平时看不见。
          if (region.IsEmpty) region = new Rect(0, 0, 1920, 1080);
          // Red sits in the low byte, then green, then blue: 0x00336699 gives red 0x99, green 0x66
          // and blue 0x33.
          dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(
            (byte)(back & 0xFF), (byte)((back >> 8) & 0xFF), (byte)((back >> 16) & 0xFF))),
            null, region);
          foreach (var m in monitors) {
            // Decoding is capped at the monitor's longer side, except for Center and Tile, which
            // draw at pixel size. For example, a 2560x1440 monitor requests at most 2560 pixels
            // on the image's long edge.
            var img = Read(m.Path, position == (int)WallpaperPosition.Center ||
              position == (int)WallpaperPosition.Tile ? 0 : (int)Math.Ceiling(
              Math.Max(m.Bounds.Width, m.Bounds.Height)));
            if (img == null) continue;
            // “跨区”按整块虚拟桌面铺，其余每块显示器各自适配
            Rect area = position == (int)WallpaperPosition.Span ? region : m.Bounds;
            // The clip limits oversized Fill images, and the region-wide Span image, to this
            // monitor's part.
            dc.PushClip(new RectangleGeometry(m.Bounds));
            if (position == (int)WallpaperPosition.Tile) {
              // Tiles at pixel size start from the region's top-left corner, so neighbouring
              // monitors continue one grid.
              var brush = new ImageBrush(img) {
                TileMode = TileMode.Tile, ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(region.X, region.Y,
                  img.PixelWidth, img.PixelHeight), Stretch = Stretch.Fill };
              dc.DrawRectangle(brush, null, m.Bounds);
            } else {
              // Stretch keeps the area size; the other modes scale uniformly and centre the image.
              // For a 1000x1000 image on a 1920x1080 area, Fill scales by 1.92 to 1920x1920 at a y
              // offset of -420, which the clip trims. Fit scales by 1.08 to 1080x1080 at an x
              // offset of 420. Center draws 1000x1000 at offset (460,40).
              double w = area.Width, h = area.Height;
              if (position != (int)WallpaperPosition.Stretch) {
                double scale;
                switch (position) {
                  case (int)WallpaperPosition.Fit:  scale = Math.Min(w / img.PixelWidth,
                                                                     h / img.PixelHeight); break;
                  case (int)WallpaperPosition.Center: scale = 1; break;
                  default: scale = Math.Max(w / img.PixelWidth,
                                            h / img.PixelHeight); break;
                }
                w = img.PixelWidth * scale; h = img.PixelHeight * scale;
              }
              dc.DrawImage(img, new Rect(area.X + (area.Width - w) / 2,
                                         area.Y + (area.Height - h) / 2, w, h));
            }
            dc.Pop();
          }
        }
        // Freezing makes the drawing read-only, so every user of Scene can share it, including
        // across threads.
        group.Freeze();
        Scene = group;
        Version++;
        if (Changed != null) Changed();
      } catch (Exception e) {
        Program.Log(e);
        // 读不到时只能退回纯色，桌面仍然正常工作
        if (Scene == null) {
          Scene = new DrawingGroup();
          using (DrawingContext dc = Scene.Open())
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(42, 42, 44)), null,
              new Rect(-16384, -16384, 32768, 32768));
          Scene.Freeze();
          Version++;
        }
      } finally {
        // Each poll creates a fresh COM object, so it is released here rather than left to garbage
        // collection.
        if (wp != null && Marshal.IsComObject(wp)) Marshal.ReleaseComObject(wp);
      }
    }

    static BitmapSource Read(string path, int longest) {
      if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
      // The cap is part of the key, so one file decoded at two sizes takes two entries.
      var key = path + "|" + longest;
      BitmapSource img;
      if (images.TryGetValue(key, out img)) return img;
      try {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file in EndInit, so the file is not held open afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        // 按显示器大小解码，大壁纸能省下可观的内存
        int pw = 0, ph = 0;
        try {
          using (var fs = File.OpenRead(path)) {
            // Only the first frame's size is probed; if probing fails, the sizes stay zero and the
            // image decodes at full size.
            var f = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation |
                   BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
            pw = f.PixelWidth; ph = f.PixelHeight;
          }
        } catch { }
        // Setting only the longer side keeps the aspect ratio: a 6000x4000 image with a cap of
        // 2560 decodes at about 2560x1707.
        if (longest > 0 && pw > 0 && ph > 0 && Math.Max(pw, ph) > longest) {
          if (pw >= ph) bmp.DecodePixelWidth = longest;
          else bmp.DecodePixelHeight = longest;
        }
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        bmp.EndInit();
        bmp.Freeze();
        return images[key] = bmp;
      } catch (Exception e) {
        Program.Log(e);
        return null;
      }
    }
  }
}
