using System.Windows;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    public class SnapTests
    {
        [Fact]
        public void DraggedFrameSnapsToNeighbourEdgeOnlyWithinThreshold()
        {
            var neighbour = new[] { new Rect(400, 100, 300, 200) };
            // Left edge 705 is 5 from the neighbour's right edge 700: it abuts, and one guide runs
            // along x = 700 over both frames (100 .. 520).
            SnapResult r = MagnetSnap.Snap(new Rect(705, 420, 200, 100), neighbour, null, MagnetSnap.Threshold);
            Assert.True(r.SnappedX);
            Assert.Equal(700, r.X);
            Assert.False(r.SnappedY);
            Assert.Equal(420, r.Y);
            Assert.Single(r.Guides);
            Assert.Equal(new Point(700, 100), r.Guides[0].A);
            Assert.Equal(new Point(700, 520), r.Guides[0].B);
            Assert.False(r.Guides[0].Gap);

            // 12 away is beyond the threshold: the frame stays where it was dropped.
            r = MagnetSnap.Snap(new Rect(712, 420, 200, 100), neighbour, null, MagnetSnap.Threshold);
            Assert.False(r.SnappedX);
            Assert.Equal(712, r.X);
            Assert.Empty(r.Guides);
        }

        [Fact]
        public void ResizeSnapKeepsTheOtherAxisAndTheMinimumSize()
        {
            var other = new[] { new Rect(500, 100, 60, 104) };
            // The bottom 200 is 4 from the other's bottom 204, but only the width is being
            // resized: the height must come through untouched and unsnapped.
            SnapResult r = MagnetSnap.SnapResize(new Rect(100, 100, 200, 100), other, new Rect[0], MagnetSnap.Threshold, true, false);
            Assert.False(r.SnappedY);
            Assert.Equal(200, r.Y);
            Assert.Empty(r.Guides);
            r = MagnetSnap.SnapResize(new Rect(100, 100, 200, 100), other, new Rect[0], MagnetSnap.Threshold);
            Assert.True(r.SnappedY);
            Assert.Equal(204, r.Y);

            // A target within the threshold but less than 40 from the left edge would shrink the
            // frame below the minimum, so it is ignored.
            r = MagnetSnap.SnapResize(new Rect(100, 100, 45, 300), new[] { new Rect(139, 600, 200, 50) }, new Rect[0], MagnetSnap.Threshold, true, false);
            Assert.False(r.SnappedX);
            Assert.Equal(145, r.X);
        }
    }
}
