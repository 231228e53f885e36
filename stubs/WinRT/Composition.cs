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
        public void StartAnimation(string propertyName, ScalarKeyFrameAnimation animation) { }

        /// <summary>Stops the animation running on the named property, if any.</summary>
        public void StopAnimation(string propertyName) { }

        public void Dispose() { }
    }

    public sealed class ScalarKeyFrameAnimation : CompositionObject
    {
        internal ScalarKeyFrameAnimation() { }

        public TimeSpan Duration { get; set; }

        /// <summary>Sets the value at a point of the animation (0 = start, 1 = end), eased from the previous key frame.</summary>
        public void InsertKeyFrame(float normalizedProgressKey, float value, CubicBezierEasingFunction easingFunction) { }
    }

    public sealed class CubicBezierEasingFunction : CompositionObject
    {
        internal CubicBezierEasingFunction() { }
    }

    /// <summary>A brush that paints what lies behind the window, blurred.</summary>
    public sealed class CompositionBackdropBrush : CompositionObject
    {
        internal CompositionBackdropBrush() { }
    }

    public sealed class CompositionRoundedRectangleGeometry : CompositionObject
    {
        internal CompositionRoundedRectangleGeometry() { }

        public Vector2 Size { get; set; }

        public Vector2 CornerRadius { get; set; }
    }

    /// <summary>A clip to the outline of a geometry.</summary>
    public sealed class CompositionGeometricClip : CompositionObject
    {
        internal CompositionGeometricClip() { }
    }

    public class Visual : CompositionObject
    {
        internal Visual() { }

        public Vector2 Size { get; set; }

        public float Opacity { get; set; }

        public CompositionGeometricClip Clip { get; set; }
    }

    public sealed class SpriteVisual : Visual
    {
        internal SpriteVisual() { }

        public CompositionBackdropBrush Brush { get; set; }
    }

    /// <summary>Makes the composition objects of one thread.</summary>
    public sealed class Compositor : IDisposable
    {
        public CompositionBackdropBrush CreateHostBackdropBrush() { return new CompositionBackdropBrush(); }

        public SpriteVisual CreateSpriteVisual() { return new SpriteVisual(); }

        public CompositionRoundedRectangleGeometry CreateRoundedRectangleGeometry() { return new CompositionRoundedRectangleGeometry(); }

        public CompositionGeometricClip CreateGeometricClip(CompositionRoundedRectangleGeometry geometry) { return new CompositionGeometricClip(); }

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
