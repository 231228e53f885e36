/*
 * Holds the position, size, appearance, text, images and item lists of one box or note panel, with
 * field initializers as defaults.
 */
using System.Collections.Generic;
namespace ClearDesk
{
public class BoxData
    {
        /// <summary>
        /// Each instance gets a new GUID in "N" format, 32 hex digits without hyphens.
        /// </summary>
        public string Id = System.Guid.NewGuid().ToString("N");
        public string Title = "桌面收纳";
        public double X = 20, Y = 20, Width = 520, Height = 360;
        public bool Enabled = true;
        public string Material = "liquid";
        public double Scale = 1.0;
        public int PxX = int.MinValue;
        public int PxY = int.MinValue;
        public string BgImage = "";
        public string BgFit = "cover";
        public double BgOpacity = 1;
        public double BgDim = 0.25;
        public List<NoteImage> Images = new();
        public string Text = "";
        public string NoteColor = "amber";
    public List<string> Items = new(), Excluded = new();
    public bool MaterialSelected, Locked;
    public bool Collapsed, List, Desktop;
    public double CustomW, CustomH;
        public int PxDpi;
        public bool Frameless;
        public bool NoTextShadow;
    }

    /// <summary>
    /// An image attached to a box through Images, paired with its display scale.
    /// </summary>
    public class NoteImage
    {
        public string File = "";
        public double Scale = 1.0;
    }
}
