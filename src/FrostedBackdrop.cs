/*
 * Gives a Grid a blurred background made from the shared wallpaper scene, aligned to where the
 * grid sits on screen. The constructor puts a clipped, blurred border at the back of the grid and
 * subscribes to wallpaper, layout, move and close events. Each of these calls Sync. Sync maps the
 * grid's screen rectangle into the brush's Viewbox and rebuilds the brush only when
 * WallpaperScene.Version changes. Dispose undoes every subscription and the scene acquisition
 * exactly once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ClearDesk
{
    internal sealed class FrostedBackdrop : IDisposable
    {
        readonly Grid surface;
        readonly Window owner;
        readonly Grid clip = new Grid { ClipToBounds = true, IsHitTestVisible = false };
        /// <summary>
        /// The −30 margin lets the blur extend past the edges, and the parent clip cuts off the
        /// faded rim.
        /// </summary>
        readonly Border paper = new Border { Margin = new Thickness(-30), Effect = new BlurEffect { Radius = 18, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality } };
        DrawingBrush brush;
        Rect last = Rect.Empty;
        int version = -1;
        bool disposed;
        public static int ActiveCount;
        public bool Enabled { get { return brush != null; } }
        internal Rect SampleBounds { get { return last; } }

        public FrostedBackdrop(Grid element)
        {
            surface = element; owner = Window.GetWindow(element);
            // Inserted at index 0 so it draws behind the grid's other children.
            clip.Children.Add(paper); surface.Children.Insert(0, clip); ActiveCount++;
            WallpaperScene.Acquire(); WallpaperScene.Changed += Changed;
            surface.LayoutUpdated += Layout;
            if (owner != null) { owner.LocationChanged += Layout; owner.Closed += Closed; }
            Sync();
        }

        void Changed() { version = -1; Sync(); }
        void Layout(object sender, EventArgs e) { Sync(); }
        void Closed(object sender, EventArgs e) { Dispose(); }

        public void Sync()
        {
            if (disposed || owner == null || !owner.IsVisible || !surface.IsVisible || surface.ActualWidth <= 0 || surface.ActualHeight <= 0) return;
            if (PresentationSource.FromVisual(surface) == null) return;
            // Screen rectangle grown by 30 px on each side, matching the paper's −30 margin.
            Point topLeft = surface.PointToScreen(new Point(-30, -30)), bottomRight = surface.PointToScreen(new Point(surface.ActualWidth + 30, surface.ActualHeight + 30));
            Rect rect = new Rect(topLeft, bottomRight);
            // Nothing is done when neither the position nor the wallpaper version changed, since
            // LayoutUpdated fires often.
            if (rect == last && version == WallpaperScene.Version) return;
            last = rect;
            if (brush == null || version != WallpaperScene.Version)
            {
                // Because the Viewbox is in absolute scene units and stretched over the whole
                // paper, the grid shows exactly the part of the scene behind it on screen.
                brush = new DrawingBrush(WallpaperScene.Scene) { ViewboxUnits = BrushMappingMode.Absolute, ViewportUnits = BrushMappingMode.RelativeToBoundingBox, Viewport = new Rect(0, 0, 1, 1), Stretch = Stretch.Fill };
                paper.Background = brush; version = WallpaperScene.Version;
            }
            brush.Viewbox = rect;
        }

        public void Dispose()
        {
            // Repeated calls return early, so ActiveCount and Release are decremented only once.
            if (disposed) return; disposed = true;
            surface.LayoutUpdated -= Layout; WallpaperScene.Changed -= Changed;
            if (owner != null) { owner.LocationChanged -= Layout; owner.Closed -= Closed; }
            surface.Children.Remove(clip); ActiveCount--; WallpaperScene.Release();
        }
    }
}
