/*
 * Builds a layered glass panel in one Grid, stacked bottom to top: a tinted base, a faint white
 * wash, a radial highlight that follows the pointer, and a one-pixel gradient edge. SetMaterial
 * chooses how the frosted look is produced: a live behind-window blur, a system backdrop blur, or,
 * when neither works, a nearly opaque dark tint. It then tunes the other layers to match. The
 * highlight animates once per rendered frame while the pointer moves and unhooks itself when it
 * settles. Unloading stops the animation and disposes any blur helpers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WSI = System.Windows.Interop;
using SMA = System.Windows.Media.Animation;
using SWB = System.Windows.Controls.Border;
using SWT = System.Windows.Controls.TextBlock;
using SWP = System.Windows.Controls.Panel;
using SP = System.Windows.Point;
using SSize = System.Windows.Size;

namespace ClearDesk
{
    internal static class GlassSurface
    {
        /// <summary>
        /// Returns a new frozen diagonal brush on each call. It is bright at the top-left (alpha
        /// 125), fades almost to nothing midway, then brightens again (alpha 80) toward the
        /// bottom-right.
        /// </summary>
        public static Brush Highlight()
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0.8, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(125, 255, 255, 255), 0.0),
                    new GradientStop(Color.FromArgb(28, 255, 255, 255), 0.35),
                    new GradientStop(Color.FromArgb(8, 255, 255, 255), 0.65),
                    new GradientStop(Color.FromArgb(80, 255, 255, 255), 1.0),
                },
            };
            brush.Freeze();
            return brush;
        }
    }

    public sealed class GlassPane : Grid
    {
        private readonly Border tint = new Border();   // 衬底色
        private Border washLayer;                       // 整层变白的那一笔
        private Border edge;                            // 边缘光效（material 切换时会重赋）
        private string material;
        private FrostedBackdrop backdrop;               // 系统级实时毛玻璃（见 FrostedBackdrop）
        private LiveBehind live;                        // 反投「窗口后面的桌面内容」（见 LiveBehind）
        private readonly bool wallpaperFrost;
        internal bool LiveEnabled { get { return live != null && live.Enabled; } }
        private Point target = new Point(0.5, 0.1);
        private Point current = new Point(0.5, 0.1);
        private readonly RadialGradientBrush light =
            new RadialGradientBrush(Color.FromArgb(55, 255, 255, 255), Colors.Transparent)
            { RadiusX = 0.55, RadiusY = 0.85, Opacity = 0 };
        private double targetOpacity;
        private bool active;
        private TimeSpan last;
        /// <summary>
        /// This count is shared by every pane. Start increments it and Stop decrements it, each
        /// guarded by active, so it equals the number of panes currently hooked to
        /// CompositionTarget.Rendering.
        /// </summary>
        public static int ActiveAnimations;

        public GlassPane(string material, bool wallpaperFrost = true)
        {
            this.wallpaperFrost = wallpaperFrost;
            IsHitTestVisible = false;
            Children.Add(tint);
            this.material = material;
            var wash = new LinearGradientBrush(Color.FromArgb(18, 255, 255, 255),
                                               Color.FromArgb(2, 255, 255, 255), 90);
            wash.Freeze();
            washLayer = new Border { Background = wash };
            Children.Add(washLayer);
            Children.Add(new Border { Background = light });
            edge = new Border { BorderBrush = GlassSurface.Highlight(), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(23) };
            Children.Add(edge);
            // IsLoaded is still false inside the constructor, so the first SetMaterial call cannot
            // create the blur helpers. Running it again on Loaded is what attaches them.
            Loaded += delegate { SetMaterial(this.material); };
            // 可见性变化时同步实时背景的状态。
            IsVisibleChanged += delegate { if (live != null) live.Sync(); };
            Unloaded += delegate
            {
                Stop();
                if (backdrop != null) { backdrop.Dispose(); backdrop = null; }
                if (live != null) { live.Dispose(); live = null; }
            };
            SetMaterial(material);
        }

        public void SetMaterial(string value)
        {
            material = value;
            bool frosted = value == "frosted";
            // Live blur needs all of these: the frosted material, wallpaper frost on this pane,
            // the LiveDesktopBlur setting, and Program.Rendering off. If the new LiveBehind
            // reports itself disabled, it is dropped at once and the backdrop path is tried
            // instead.
            bool wantLive = frosted && wallpaperFrost && Program.S != null && Program.S.LiveDesktopBlur && !Program.Rendering;
            // 实时毛玻璃：按需创建，不可用或不再需要时释放。
            if (wantLive && IsLoaded && live == null)
            {
                live = new LiveBehind(this);
                if (!live.Enabled) { live.Dispose(); live = null; wantLive = false; }
            }
            if (!wantLive && live != null) { live.Dispose(); live = null; }
            // 系统级实时毛玻璃：开关关闭 / 壁纸毛玻璃关闭或
            // 不可用时，退回本来那层磨砂光泽（tint 调成接近不透明的深色来代替）。
            if (frosted && wallpaperFrost && !wantLive && IsLoaded && backdrop == null)
                backdrop = new FrostedBackdrop(this);
            if (!frosted || wantLive)
            { if (backdrop != null) { backdrop.Dispose(); backdrop = null; } }
            // Worked cases for the tint alpha: frosted with an enabled backdrop or live blur gives
            // 38. Frosted with wallpaper frost on but neither helper enabled gives 235, a nearly
            // opaque tint. Frosted with wallpaper frost off gives 38, and any other material also
            // gives 38.
            bool thinTint = frosted && ((wallpaperFrost && ((backdrop != null && backdrop.Enabled) ||
                                    (live != null && live.Enabled))) || !wallpaperFrost);
            tint.Background = new SolidColorBrush(Color.FromArgb(
                frosted ? (byte)(thinTint ? 38 : 235) : (byte)38, 24, 23, 24));
            if (washLayer != null) washLayer.Opacity = frosted ? 0.12 : 1;
            if (edge != null)
                edge.BorderBrush = frosted ? new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)) : GlassSurface.Highlight();
            // 磨砂材质下关闭指针光斑。
            if (frosted)
            {
                targetOpacity = 0;
                if (light != null) light.Opacity = 0;
                Stop();
            }
        }

        public bool IsFrosted { get { return material == "frosted"; } }
        internal bool FrostEnabled { get { return backdrop != null && backdrop.Enabled; } }

        /// <summary>
        /// Maps the pointer to 0..1 pane coordinates, clamped at the edges. For example, X=150 on a
        /// width of 300 gives 0.5, and X=-10 gives 0. Math.Max(1, w) keeps a zero size from
        /// dividing by zero.
        /// </summary>
        public void Pointer(SP p, double w, double h)
        {
            if (material == "frosted") return;
            target = new SP(Math.Max(0, Math.Min(1, p.X / Math.Max(1, w))),
                            Math.Max(0, Math.Min(1, p.Y / Math.Max(1, h))));
            targetOpacity = 1;
            Start();
        }

        public void Leave() { targetOpacity = 0; Start(); }
        public void ResetPointer()
        {
            Stop(); targetOpacity = 0; light.Opacity = 0;
            // Returns the highlight to its resting spot (0.5, 0.1) instantly, whereas Leave
            // animates the opacity down.
            current = target = new SP(.5, .1); light.Center = light.GradientOrigin = current;
        }

        private void Start()
        {
            if (active) return;
            active = true; ActiveAnimations++; last = TimeSpan.Zero;
            CompositionTarget.Rendering += Frame;
        }

        private void Stop()
        {
            if (!active) return;
            active = false; ActiveAnimations--;
            CompositionTarget.Rendering -= Frame;
        }

        // 光标指针光斑插值：指数趋近，与帧率无关。
        private void Frame(object sender, EventArgs e)
        {
            var now = ((System.Windows.Media.RenderingEventArgs)e).RenderingTime;
            if (now == last) return;                      // 同一帧内重复达到
            // The first frame after Start assumes 1/60 s. Later gaps are capped at 0.05 s so a
            // stalled frame cannot make the light jump.
            double dt = last == TimeSpan.Zero ? 1.0 / 60 : Math.Min(0.05, (now - last).TotalSeconds);
            last = now;
            // At 60 fps, dt is about 0.0167, so k = 1 − e^(−0.283) ≈ 0.25 and the light closes
            // about a quarter of the remaining gap each frame. At the 0.05 s cap, k ≈ 0.57.
            double k = 1 - Math.Exp(-17 * dt);
            current = new Point(current.X + (target.X - current.X) * k,
                                current.Y + (target.Y - current.Y) * k);
            light.Opacity += (targetOpacity - light.Opacity) * k;
            light.Center = current;
            light.GradientOrigin = current;
            // Once both opacity and position are within 0.004 of their targets, the values snap
            // and the handler unhooks, so an idle pane does no per-frame work.
            if (Math.Abs(targetOpacity - light.Opacity) < 0.004
                && Math.Abs(current.X - target.X) + Math.Abs(current.Y - target.Y) < 0.004)
            { light.Opacity = targetOpacity; Stop(); }
        }
    }
}
