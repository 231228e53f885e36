// Stand-in for the Windows Runtime (Windows.UI.Composition, Windows.UI.Composition.Desktop): the compositor
// and the visuals src/DockBackdrop.cs builds for the dock's live backdrop. This PC has no composition
// engine: the objects draw nothing, and no desktop window target is ever made (src/ gets one only through
// the system compositor's desktop interop, which the stand-in's lacks, so src/ stops right after
// `new Compositor()` and disposes it).
using System;
using System.Numerics;

namespace Windows.UI.Composition
{
    public class CompositionObject : IDisposable
    {
        internal CompositionObject() { }

        /// <summary>Runs <paramref name="animation"/> on the named property.</summary>
        public void StartAnimation(string propertyName, CompositionAnimation animation) { }

        /// <summary>Stops the animation running on the named property, if any.</summary>
        public void StopAnimation(string propertyName) { }

        public void Dispose() { }
    }

    public class CompositionAnimation : CompositionObject
    {
        internal CompositionAnimation() { }
    }

    public sealed class ScalarKeyFrameAnimation : CompositionAnimation
    {
        internal ScalarKeyFrameAnimation() { }

        public TimeSpan Duration { get; set; }

        /// <summary>Sets the value at a point of the animation (0 = start, 1 = end), eased from the previous key frame.</summary>
        public void InsertKeyFrame(float normalizedProgressKey, float value, CompositionEasingFunction easingFunction) { }
    }

    public class CompositionEasingFunction : CompositionObject
    {
        internal CompositionEasingFunction() { }
    }

    public sealed class CubicBezierEasingFunction : CompositionEasingFunction
    {
        internal CubicBezierEasingFunction() { }
    }

    public class CompositionBrush : CompositionObject
    {
        internal CompositionBrush() { }
    }

    /// <summary>A brush that paints what lies behind the window, blurred.</summary>
    public sealed class CompositionBackdropBrush : CompositionBrush
    {
        internal CompositionBackdropBrush() { }
    }

    public class CompositionGeometry : CompositionObject
    {
        internal CompositionGeometry() { }
    }

    public sealed class CompositionRoundedRectangleGeometry : CompositionGeometry
    {
        internal CompositionRoundedRectangleGeometry() { }

        public Vector2 Size { get; set; }

        public Vector2 CornerRadius { get; set; }
    }

    public class CompositionClip : CompositionObject
    {
        internal CompositionClip() { }
    }

    /// <summary>A clip to the outline of a geometry.</summary>
    public sealed class CompositionGeometricClip : CompositionClip
    {
        internal CompositionGeometricClip() { }
    }

    public class Visual : CompositionObject
    {
        internal Visual() { }

        public Vector2 Size { get; set; }

        public float Opacity { get; set; }

        public CompositionClip Clip { get; set; }
    }

    public sealed class SpriteVisual : Visual
    {
        internal SpriteVisual() { }

        public CompositionBrush Brush { get; set; }
    }

    /// <summary>Makes the composition objects of one thread.</summary>
    public sealed class Compositor : IDisposable
    {
        public CompositionBackdropBrush CreateHostBackdropBrush() { return new CompositionBackdropBrush(); }

        public SpriteVisual CreateSpriteVisual() { return new SpriteVisual(); }

        public CompositionRoundedRectangleGeometry CreateRoundedRectangleGeometry() { return new CompositionRoundedRectangleGeometry(); }

        public CompositionGeometricClip CreateGeometricClip(CompositionGeometry geometry) { return new CompositionGeometricClip(); }

        public ScalarKeyFrameAnimation CreateScalarKeyFrameAnimation() { return new ScalarKeyFrameAnimation(); }

        public CubicBezierEasingFunction CreateCubicBezierEasingFunction(Vector2 controlPoint1, Vector2 controlPoint2)
        {
            return new CubicBezierEasingFunction();
        }

        public void Dispose() { }
    }
}

namespace Windows.UI.Composition.Desktop
{
    /// <summary>A composition target that draws into a desktop window.</summary>
    public sealed class DesktopWindowTarget : CompositionObject
    {
        DesktopWindowTarget() { }

        public Windows.UI.Composition.Visual Root { get; set; }
    }
}
