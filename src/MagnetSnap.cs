/*
 * Computes magnetic snapping for a dragged or resized rectangle against other rectangles and
 * screen areas, all in the caller's coordinates. Snap runs Best once per axis, keeping the
 * candidate with the smallest offset within the threshold: kind 0 aligns with an element's edges,
 * kind 1 with an area's edges, and kind 2 repeats a gap already seen between two elements. The
 * offsets are applied, and then Guides builds segments from the snapped rectangle. SnapResize
 * moves only the right and bottom edges. GuideOverlay draws any guide list in a topmost window
 * spanning the virtual screen.
 */
using System.Collections.Generic;
using System.Windows;

namespace ClearDesk
{
    // 磁吸对齐计算（纯逻辑）+ 参考线
    internal static class MagnetSnap
    {
        /// <summary>
        /// This is a default only; Snap and SnapResize use the threshold passed to them.
        /// </summary>
        public const double Threshold = 8;

        /// <summary>
        /// Index 0 is the leading edge (left or top), 1 the centre and 2 the trailing edge, and x
        /// picks the horizontal axis. For example, for (10, 20, 100, 50), Edge(r, 1, true) is 60
        /// and Edge(r, 2, false) is 70.
        /// </summary>
        private static double Edge(Rect r, int i, bool x)
        {
            if (!x) return i == 1 ? r.Top + r.Height / 2 : i == 0 ? r.Top : r.Bottom;
            return i == 1 ? r.Left + r.Width / 2 : i == 0 ? r.Left : r.Right;
        }
        /// <summary>
        /// A positive-length overlap is required: intervals that only touch, such as 0–10 and
        /// 10–20, give 0 and count as apart.
        /// </summary>
        private static bool Overlap(double a1, double a2, double b1, double b2) => System.Math.Min(a2, b2) - System.Math.Max(a1, b1) > 0;

        public static SnapResult Snap(Rect moving, IList<Rect> others, IList<Rect> areas, double threshold)
        {
            // Starts from the unsnapped position; each axis is snapped or left alone independently
            // of the other.
            var r = new SnapResult { X = moving.X, Y = moving.Y };
            others = others ?? new Rect[0];
            areas = areas ?? new Rect[0];
            var bx = Best(moving, others, areas, threshold, true);
            var by = Best(moving, others, areas, threshold, false);
            if (bx != null) { r.X += bx.Delta; r.SnappedX = true; }
            if (by != null) { r.Y += by.Delta; r.SnappedY = true; }
            // Guides are built from the snapped rectangle so they line up with where it lands.
            var sn = new Rect(r.X, r.Y, moving.Width, moving.Height);
            if (bx != null) r.Guides.AddRange(Guides(bx, sn, true));
            if (by != null) r.Guides.AddRange(Guides(by, sn, false));
            return r;
        }

        // x=true 水平轴（边缘 X）；false 垂直轴（边缘 Y）
        private static Candidate Best(Rect m, IList<Rect> others, IList<Rect> areas, double t, bool x)
        {
            Candidate best = null;
            System.Action<Candidate> Consider = (c) =>
            {
                // An offset beyond the threshold is dropped. A new candidate wins if it is more
                // than 0.01 closer; within 0.01 the lower Kind wins, so element edges beat area
                // edges, which beat equal gaps. On a full tie the first one found stays. For
                // example, deltas 5 (kind 1) then -3 (kind 0) keep -3.
                double ad = System.Math.Abs(c.Delta);
                if (ad > t) return;
                if (best == null || ad < System.Math.Abs(best.Delta) - 0.01 || (System.Math.Abs(ad - System.Math.Abs(best.Delta)) <= 0.01 && c.Kind < best.Kind)) best = c;
            };

            foreach (var o in others)
                for (int fi = 0; fi < 3; fi++)           // 己方 leading/center/trailing
                    for (int oi = 0; oi < 3; oi++)       // 被吸上的对方边
                    {
                        if ((fi == 1) ^ (oi == 1)) continue; // 中心只配中心（配边会把拖动物挤没）
                        // Edges pair with edges in every combination, so the moving left edge can
                        // meet the other's left edge (alignment) or its right edge (abutting).
                        double line = Edge(o, oi, x);
                        Consider(new Candidate { Delta = line - Edge(m, fi, x), Kind = 0, Line = line, Ref = o });
                    }
            foreach (var ar in areas)
                for (int fi = 0; fi < 3; fi++)
                {
                    // Areas pair index with index only: left with left, centre with centre, right
                    // with right. For example, a moving left edge of 5 against an area left edge
                    // of 0 gives delta -5.
                    double line = Edge(ar, fi, x);
                    Consider(new Candidate { Delta = line - Edge(m, fi, x), Kind = 1, Line = line, Ref = ar });
                }

            // ---- 等距吸附：找出当前近乎等距的元素对，间距作为吸附目标
            var refs = new List<Candidate>();
            // Pairs are ordered, so a side-by-side pair counts only with a on the leading side of
            // b. Only pairs that overlap on the cross axis with a gap over 1 count, and the gap is
            // stored in Delta. For example, a.Right 100 and b.Left 120 give a gap of 20.
            for (int i = 0; i < others.Count; i++)
                for (int j = 0; j < others.Count; j++)
                {
                    if (i == j) continue;
                    var a = others[i];
                    var b = others[j];
                    bool cross = x ? Overlap(a.Top, a.Bottom, b.Top, b.Bottom) : Overlap(a.Left, a.Right, b.Left, b.Right);
                    double g = x ? (b.Left - a.Right) : (b.Top - a.Bottom);
                    if (cross && g > 1)
                        refs.Add(new Candidate
                        {
                            RefGapA = x ? a.Right : a.Bottom,       // 参考元素 A 的边
                            RefGapB = x ? b.Left : b.Top,           // 参考元素 B 的边
                            RefCross = x ? ((System.Math.Max(a.Top, b.Top) + System.Math.Min(a.Bottom, b.Bottom)) / 2) : ((System.Math.Max(a.Left, b.Left) + System.Math.Min(a.Right, b.Right)) / 2),
                            Delta = g
                        });
                }
            foreach (var o in others)
            {
                // Each neighbour overlapping the moving rect on the cross axis can take any
                // reference gap on either side, whichever pair that gap came from. For example,
                // with o.Right 300, gap 20 and a moving left edge of 318, d1 is 320 and Delta is
                // 2.
                if (!(x ? Overlap(m.Top, m.Bottom, o.Top, o.Bottom) : Overlap(m.Left, m.Right, o.Left, o.Right))) continue; // 等距只在相邻时
                foreach (var r in refs)
                {
                    double gap = r.Delta;
                    // 拖动物紧贴某元素的右/下：√ 拖动物左缘 = 该元素右缘 + 间距
                    double d1 = ((x ? o.Right : o.Bottom) + gap);
                    Consider(new Candidate
                    {
                        Delta = d1 - Edge(m, 0, x), Kind = 2, Ref = o,
                        GapFrom = x ? o.Right : o.Bottom, GapTo = d1,
                        RefGapA = r.RefGapA, RefGapB = r.RefGapB, RefCross = r.RefCross
                    });
                    // 拖动物紧贴某元素的左/上：√ 拖动物右缘 = 该元素左缘 − 间距
                    double d2 = (x ? o.Left : o.Top) - gap;
                    Consider(new Candidate
                    {
                        Delta = d2 - Edge(m, 2, x), Kind = 2, Ref = o,
                        GapFrom = d2, GapTo = x ? o.Left : o.Top,
                        RefGapA = r.RefGapA, RefGapB = r.RefGapB, RefCross = r.RefCross
                    });
                }
            }
            return best;
        }

        public static SnapResult SnapResize(Rect m, IList<Rect> others, IList<Rect> areas, double threshold,
            bool snapX = true, bool snapY = true)
        {
            // 只调大小：只吸“右/下”边；配对缩放时另一轴的数值必须原样透出（刚性比例）：
            // 没拿到的轴恒为 false，避免把这一轴的原始值冒充成已吸附结果。
            var r = new SnapResult { X = m.Right, Y = m.Bottom };
            foreach (bool x in new[] { true, false })
            {
                if (x ? !snapX : !snapY) continue;
                double e = x ? m.Right : m.Bottom, s = x ? m.Left : m.Top, best = threshold + 0.001, line = 0;
                Rect refRect = Rect.Empty; int kind = -1; // 3=等尺寸
                // A candidate must lie more than 40 past the start edge and must beat best
                // strictly. best starts just over the threshold so that an offset equal to it
                // still snaps, and on ties the earlier candidate stays. For example, with Left
                // 100, Right 195 and another element 100 wide, equal size gives 200, which is 5
                // away, so the right edge snaps to 200 as kind 3.
                System.Action<double, Rect, int> Consider = (v, rr, kk) => { double dd = System.Math.Abs(v - e); if (v > s + 40 && dd < best) { best = dd; line = v; refRect = rr; kind = kk; } };
                foreach (var o in others)
                {
                    for (int i = 0; i < 3; i++) Consider(Edge(o, i, x), o, 0);
                    // 等尺寸：宽/高与参考元素相同
                    Consider(s + (x ? o.Width : o.Height), o, 3);
                }
                // Areas offer their trailing edge and their centre, but not their leading edge.
                foreach (var ar in areas) { Consider(x ? ar.Right : ar.Bottom, ar, 1); Consider(x ? ar.Left + ar.Width / 2 : ar.Top + ar.Height / 2, ar, 1); }
                if (kind >= 0)
                {
                    if (x) { r.X = line; r.SnappedX = true; } else { r.Y = line; r.SnappedY = true; }
                    // Max(0, ...) keeps the size non-negative; the 40 floor in Consider already prevents
                    // a negative one.
                    var sizing = x ? new Rect(m.Left, m.Top, System.Math.Max(0, line - m.Left), m.Height) : new Rect(m.Left, m.Top, m.Width, System.Math.Max(0, line - m.Top));
                    if (kind == 3)
                    {
                        // 等尺寸标记：在自身与参考元素的下方（或右侧）各画一条同长的虚线
                        if (x)
                        {
                            // Both markers sit 6 units past the far edge of their own rect.
                            r.Guides.Add(new SnapGuide { A = new Point(sizing.Left, sizing.Bottom + 6), B = new Point(sizing.Right, sizing.Bottom + 6), Gap = true });
                            r.Guides.Add(new SnapGuide { A = new Point(refRect.Left, refRect.Bottom + 6), B = new Point(refRect.Right, refRect.Bottom + 6), Gap = true });
                        }
                        else
                        {
                            r.Guides.Add(new SnapGuide { A = new Point(sizing.Right + 6, sizing.Top), B = new Point(sizing.Right + 6, sizing.Bottom), Gap = true });
                            r.Guides.Add(new SnapGuide { A = new Point(refRect.Right + 6, refRect.Top), B = new Point(refRect.Right + 6, refRect.Bottom), Gap = true });
                        }
                    }
                    else
                    {
                        // For an area the line spans only the resized rect; for an element it runs
                        // across both rects.
                        var u = kind == 1 ? sizing : Rect.Union(sizing, refRect);
                        r.Guides.Add(x
                            ? new SnapGuide { A = new Point(line, u.Top), B = new Point(line, u.Bottom) }
                            : new SnapGuide { A = new Point(u.Left, line), B = new Point(u.Right, line) });
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// In Best, Kind 0, 1 and 2 mean element edge, area edge and equal gap. Entries in refs use
        /// Delta only to hold the gap, together with the RefGap and RefCross fields.
        /// </summary>
        private sealed class Candidate
        {
            public double Delta, Line;
            public int Kind;
            public Rect Ref;
            public double GapFrom, GapTo; // 间距线：相邻元素侧 / 拖动物侧的坐标
            public double RefGapA, RefGapB, RefCross; // 间距参考（两元素的边缘 + 共同交叉线）
        }

        /// <summary>
        /// A gap candidate yields two dashed segments: one across the new gap at the middle of the
        /// shared overlap, and one across the reference pair's gap. Any other candidate yields one
        /// solid line at Line.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<SnapGuide> Guides(Candidate c, Rect m, bool x)
        {
            if (c.Kind == 2)
            {
                // 拖动物与相邻元素之间的间距
                double cross = x ? (System.Math.Max(m.Top, c.Ref.Top) + System.Math.Min(m.Bottom, c.Ref.Bottom)) / 2
                                 : (System.Math.Max(m.Left, c.Ref.Left) + System.Math.Min(m.Right, c.Ref.Right)) / 2;
                yield return x ? new SnapGuide { A = new Point(c.GapFrom, cross), B = new Point(c.GapTo, cross), Gap = true }
                               : new SnapGuide { A = new Point(cross, c.GapFrom), B = new Point(cross, c.GapTo), Gap = true };
                // 参考元素之间的间距，也标出来
                yield return x ? new SnapGuide { A = new Point(c.RefGapA, c.RefCross), B = new Point(c.RefGapB, c.RefCross), Gap = true }
                               : new SnapGuide { A = new Point(c.RefCross, c.RefGapA), B = new Point(c.RefCross, c.RefGapB), Gap = true };
                yield break;
            }
            // The solid line runs from the lowest to the highest extent of both rects. For
            // example, a moving rect spanning Y 50–80 against a reference spanning Y 10–40 gives a
            // line from 10 to 80.
            double lo = x ? System.Math.Min(m.Top, c.Ref.Top) : System.Math.Min(m.Left, c.Ref.Left);
            double hi = x ? System.Math.Max(m.Bottom, c.Ref.Bottom) : System.Math.Max(m.Right, c.Ref.Right);
            yield return x ? new SnapGuide { A = new Point(c.Line, lo), B = new Point(c.Line, hi) }
                           : new SnapGuide { A = new Point(lo, c.Line), B = new Point(hi, c.Line) };
        }
    }

    // 参考线覆盖层
    internal static class GuideOverlay
    {
        /// <summary>
        /// Frozen once and shared by every line drawn.
        /// </summary>
        private static readonly System.Windows.Media.Brush line = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 77, 163, 255)));
        private static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush b) { b.Freeze(); return b; }
        /// <summary>
        /// window and canvas are created together on the first non-empty Show and cleared together
        /// by Hide.
        /// </summary>
        private static System.Windows.Window window;
        private static System.Windows.Controls.Canvas canvas;

        public static void Show(System.Collections.Generic.IList<SnapGuide> guides)
        {
            // An empty or null list closes the window rather than leaving it blank.
            if (guides == null || guides.Count == 0) { Hide(); return; }
            if (window == null)
            {
                canvas = new System.Windows.Controls.Canvas { IsHitTestVisible = false };
                window = new System.Windows.Window
                {
                    WindowStyle = System.Windows.WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ShowInTaskbar = false, ShowActivated = false, Topmost = true,
                    ResizeMode = System.Windows.ResizeMode.NoResize, Focusable = false,
                    IsHitTestVisible = false,
                    Title = "ClearDesk · 对齐参考线", // 仅供排障识别，无交互
                    Left = System.Windows.SystemParameters.VirtualScreenLeft,
                    Top = System.Windows.SystemParameters.VirtualScreenTop,
                    Width = System.Windows.SystemParameters.VirtualScreenWidth,
                    Height = System.Windows.SystemParameters.VirtualScreenHeight,
                    Content = canvas
                };
                // The extended styles are applied once the native handle exists, before the window
                // first appears.
                window.SourceInitialized += (s, e) =>
                {
                    var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    // GWL_EXSTYLE；WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                    Native.SetLong(hwnd, Native.GWL_EXSTYLE, new System.IntPtr(Native.GetLong(hwnd, Native.GWL_EXSTYLE).ToInt64() |
                        Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE));
                };
                window.Show();
            }
            canvas.Children.Clear();
            // Guide points are shifted by the window origin into canvas coordinates. For example,
            // with the virtual screen starting at -1920, x 100 becomes 2020.
            double ox = window.Left, oy = window.Top;
            foreach (var g in guides)
            {
                var shape = new System.Windows.Shapes.Line
                {
                    X1 = g.A.X - ox, Y1 = g.A.Y - oy, X2 = g.B.X - ox, Y2 = g.B.Y - oy,
                    Stroke = line, StrokeThickness = 1, SnapsToDevicePixels = true
                };
                if (g.Gap)
                {
                    // Dash lengths are multiples of the stroke thickness: 3 on, 2 off.
                    shape.StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 };
                    // 间距线再粗一点：实线参考线本来就 1px 很淡
                    shape.StrokeThickness = 1.5;
                }
                canvas.Children.Add(shape);
            }
        }

        public static int VisibleCount => window != null ? canvas.Children.Count : 0;

        public static void Hide()
        {
            if (window == null) return;
            // The fields are cleared before Close, so the next Show builds a new window.
            var w = window;
            window = null; canvas = null;
            w.Close();
        }
    }
}
