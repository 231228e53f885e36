/*
 * Checks resize snapping, merging of the top taskbar's hot zones, note images and one default.
 * MagnetSnap and TopTaskbar are called directly with fixed rectangles and spans. A live note
 * receives an image, which is checked on disk and in the window and then removed, and the note is
 * deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static ClearDesk.Program;

namespace ClearDesk
{
    // Self-tests for 2.0.6: magnetic resize with guides, 便签 images, top-taskbar hot zones,
    // and the dynamic blur switch.
    static class V206Tests
    {
        public static async Task Run(Action<bool, string> check)
        {
            check(!new Settings().LiveDesktopBlur, "2.0.6: 动态壁纸实时模糊 is off by default");
            check(new BoxData().Images != null && new BoxData().Images.Count == 0, "notes start without images");

            // Resize snapping with visible guides.
            var frames = new List<Rect> { new Rect(500, 100, 200, 150) };
            // The right edge 100+395 = 495 is 5 away from the neighbour's left edge at 500, within
            // 8, so X becomes 500. The bottom 247 is 3 from the neighbour's bottom at 250, so Y
            // becomes 250.
            var grown = MagnetSnap.SnapResize(new Rect(100, 100, 395, 147), frames, new List<Rect>(), 8, true, true);
            check(grown.SnappedX && Math.Abs(grown.X - 500) < .01 && grown.SnappedY && Math.Abs(grown.Y - 250) < .01 && grown.Guides.Count >= 2,
                "resize: right / bottom edges snap to a neighbour's edges with guides");
            // Width 204 is within 4 of the neighbour's 200, so the right edge snaps to 100+200 =
            // 300. Vertical snapping is off, and every guide is a gap guide.
            var matched = MagnetSnap.SnapResize(new Rect(100, 400, 204, 80), frames, new List<Rect>(), 8, true, false);
            check(matched.SnappedX && Math.Abs(matched.X - 300) < .01 && matched.Guides.All(g => g.Gap),
                "resize: width snaps to an equal-size neighbour (dashed dimension guides)");
            var free = MagnetSnap.SnapResize(new Rect(100, 100, 300, 300), frames, new List<Rect>(), 8, true, true);
            // The right edge is 100 from 500, and 300 × 300 matches no edge or size within 8, so
            // nothing snaps.
            check(!free.SnappedX && !free.SnappedY && free.Guides.Count == 0, "resize: no snap / guides when nothing is near");

            // Top taskbar icon spans merge into one Dock-edge-sized hot zone per run.
            var merged = TopTaskbar.MergeSpans(new List<int[]> { new[] { 900, 940 }, new[] { 950, 990 }, new[] { 1700, 1900 } }, 20);
            check(merged.Count == 2 && merged[0][0] == 900 && merged[0][1] == 990 && merged[1][0] == 1700,
                "taskbar hot zones: icon spans merge, blank gaps stay cold");
            // An empty list yields null, and an unrecognized handle counts as hot, so the whole
            // edge acts as the zone.
            check(TopTaskbar.MergeSpans(new List<int[]>(), 20) == null && TopTaskbar.Hot(new IntPtr(12345), 10),
                "taskbar hot zones: unknown / failed detection falls back to the whole edge");

            // 便签: insert an image -> copied into the app data folder, shown live, stored as a relative path.
            var note = NewNote(PlaceMode.Default);
            await Task.Delay(600);
            var picture = new WriteableBitmap(64, 40, 96, 96, PixelFormats.Bgr32, null);
            // Inserts a blank 64 × 40 bitmap.
            note.AddImageBitmap(picture);
            await Task.Delay(400);
            var data = note.Data;
            // The stored name is relative and is combined with ImageFolder to find the copy.
            var copied = data.Images.Count == 1 ? Path.Combine(NoteWindow.ImageFolder, data.Images[0].File) : null;
            check(data.Images.Count == 1 && File.Exists(copied) && note.TestImageCount == 1, "便签: inserted image is copied into the app data folder and shown");
            check(note.TestScroller.VerticalScrollBarVisibility == System.Windows.Controls.ScrollBarVisibility.Hidden,
                "便签: no visible scrollbar (wheel scrolls)");
            check(note.ContextMenu.Items.OfType<MenuItem>().Any(m => Equals(m.Header, "插入图片…")), "便签 menu has 插入图片…");
            note.RemoveImage(data.Images[0]);
            await Task.Delay(200);
            // Removing the image must delete its copied file and drop it from the window.
            check(data.Images.Count == 0 && !File.Exists(copied) && note.TestImageCount == 0, "便签: deleting an image removes its file");
            // Deletes the test note so it does not remain after the run.
            note.Delete(false);
        }
    }
}
