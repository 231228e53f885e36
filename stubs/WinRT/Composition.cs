// Stand-in for the Windows Runtime (Windows.UI.Composition, Windows.UI.Composition.Desktop): the compositor
// and the visuals src/DockBackdrop.cs builds for the dock's live backdrop. This PC has no composition
// engine: the objects hold what is set on them and draw nothing, and no desktop window target is ever made
// (src/ gets one only through the system compositor's desktop interop, which the stand-in's lacks).
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Windows.UI.Composition
{
    public class CompositionObject : IDisposable
    {
        readonly Dictionary<string, CompositionAnimation> running = new Dictionary<string, CompositionAnimation>();

        internal CompositionObject() { }

        bool disposed;

        /// <summary>Runs <paramref name="animation"/> on the named property, replacing one already running there.</summary>
        public void StartAnimation(string propertyName, CompositionAnimation animation)
        {
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            Check();
            running[propertyName] = animation;
        }

        /// <summary>Stops the animation running on the named property, if any.</summary>
        public void StopAnimation(string propertyName)
        {
            if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
            Check();
            running.Remove(propertyName);
        }

        void Check()
        {
            if (disposed) throw new ObjectDisposedException(GetType().Name);
        }

        public void Dispose()
        {
            disposed = true;
            running.Clear();
        }
    }

    public class CompositionAnimation : CompositionObject
    {
        internal CompositionAnimation() { }
    }

    public class KeyFrameAnimation : CompositionAnimation
    {
        internal KeyFrameAnimation() { }

        public TimeSpan Duration { get; set; }
    }

    public sealed class ScalarKeyFrameAnimation : KeyFrameAnimation
    {
        readonly SortedDictionary<float, KeyValuePair<float, CompositionEasingFunction>> frames = new SortedDictionary<float, KeyValuePair<float, CompositionEasingFunction>>();

        internal ScalarKeyFrameAnimation() { }

        /// <summary>Sets the value at a point of the animation (0 = start, 1 = end), eased from the previous key frame.</summary>
        public void InsertKeyFrame(float normalizedProgressKey, float value, CompositionEasingFunction easingFunction)
        {
            if (normalizedProgressKey < 0 || normalizedProgressKey > 1) throw new ArgumentOutOfRangeException(nameof(normalizedProgressKey));
            frames[normalizedProgressKey] = new KeyValuePair<float, CompositionEasingFunction>(value, easingFunction);
        }
    }

    public class CompositionEasingFunction : CompositionObject
    {
        internal CompositionEasingFunction() { }
    }

    public sealed class CubicBezierEasingFunction : CompositionEasingFunction
    {
        internal CubicBezierEasingFunction(Vector2 controlPoint1, Vector2 controlPoint2)
        {
            ControlPoint1 = controlPoint1;
            ControlPoint2 = controlPoint2;
        }

        internal Vector2 ControlPoint1 { get; }

        internal Vector2 ControlPoint2 { get; }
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
        internal CompositionGeometricClip(CompositionGeometry geometry) { Geometry = geometry; }

        internal CompositionGeometry Geometry { get; }
    }

    public class Visual : CompositionObject
    {
        internal Visual() { }

        public Vector2 Size { get; set; }

        public float Opacity { get; set; } = 1;

        public CompositionClip Clip { get; set; }
    }

    public sealed class SpriteVisual : Visual
    {
        internal SpriteVisual() { }

        public CompositionBrush Brush { get; set; }
    }

    public class CompositionTarget : CompositionObject
    {
        internal CompositionTarget() { }

        public Visual Root { get; set; }
    }

    /// <summary>Makes the composition objects of one thread.</summary>
    public sealed class Compositor : IDisposable
    {
        bool disposed;

        public Compositor() { }

        public CompositionBackdropBrush CreateHostBackdropBrush() { Check(); return new CompositionBackdropBrush(); }

        public SpriteVisual CreateSpriteVisual() { Check(); return new SpriteVisual(); }

        public CompositionRoundedRectangleGeometry CreateRoundedRectangleGeometry() { Check(); return new CompositionRoundedRectangleGeometry(); }

        public CompositionGeometricClip CreateGeometricClip(CompositionGeometry geometry) { Check(); return new CompositionGeometricClip(geometry); }

        public ScalarKeyFrameAnimation CreateScalarKeyFrameAnimation() { Check(); return new ScalarKeyFrameAnimation(); }

        public CubicBezierEasingFunction CreateCubicBezierEasingFunction(Vector2 controlPoint1, Vector2 controlPoint2)
        {
            Check();
            return new CubicBezierEasingFunction(controlPoint1, controlPoint2);
        }

        void Check()
        {
            if (disposed) throw new ObjectDisposedException(nameof(Compositor));
        }

        public void Dispose() { disposed = true; }
    }
}

namespace Windows.UI.Composition.Desktop
{
    /// <summary>A composition target that draws into a desktop window.</summary>
    public sealed class DesktopWindowTarget : CompositionTarget
    {
        internal DesktopWindowTarget() { }
    }
}
