using System.Collections.Generic;
using System.Windows;

namespace ClearDesk
{
    /// <summary>
    /// What MagnetSnap hands back: the snapped position (for SnapResize the new right and bottom
    /// edges), which axes actually snapped, and the guide lines to draw while the move lasts.
    /// </summary>
    internal sealed class SnapResult
    {
        public double X, Y;
        // An axis that found no target within the threshold keeps its input value and stays false.
        public bool SnappedX, SnappedY;
        public List<SnapGuide> Guides = new List<SnapGuide>();
    }

    // 参考线：从 A 画到 B，屏幕单位；Gap 为等距/等尺寸的虚线标记。
    internal sealed class SnapGuide
    {
        public Point A, B;
        public bool Gap;
    }
}
