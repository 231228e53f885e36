/*
 * Reports the mouse position and the monitor rectangles in the device-independent units of a given
 * visual's presentation source, and falls back to raw pixels when the visual has no source.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace ClearDesk
{
    internal static class CursorInfo
    {
        [StructLayout(LayoutKind.Sequential)] private struct P { public int X, Y; }
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out P p);

        public static Point Dip(Visual v)
        {
            P p; GetCursorPos(out p);
            var src = PresentationSource.FromVisual(v);
            var pt = new Point(p.X, p.Y);
            // TransformFromDevice turns physical pixels into DIPs. For example, at 150% scaling
            // pixel (300, 150) becomes (200, 100). Without a source or composition target the
            // pixels come back unchanged.
            return src != null && src.CompositionTarget != null ? src.CompositionTarget.TransformFromDevice.Transform(pt) : pt;
        }

        // 每块屏幕两份：工作区（任务栏之上）与整屏边界
        public static IList<Rect> Areas(Visual v)
        {
            var src = PresentationSource.FromVisual(v);
            var m = src != null && src.CompositionTarget != null ? src.CompositionTarget.TransformFromDevice : Matrix.Identity;
            var list = new List<Rect>();
            foreach (var s in WinForms.Screen.AllScreens)
                foreach (var r in new[] { s.WorkingArea, s.Bounds })
                {
                    var tl = m.Transform(new Point(r.Left, r.Top));
                    var br = m.Transform(new Point(r.Right, r.Bottom));
                    var a = new Rect(tl, br);
                    // Rect equality is exact, so a screen whose working area equals its bounds
                    // adds one rect, not two.
                    if (!list.Contains(a)) list.Add(a);
                }
            return list;
        }
    }
}
