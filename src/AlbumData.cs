using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

namespace ClearDesk
{
    /// <summary>Serialized album state.</summary>
    public class AlbumData
    {
        // Folders and individual image files on disk, in the order they were added.
        public List<string> Sources = new List<string>();
        public bool Shuffle;
        public bool Subfolders;
        public int IntervalSeconds = 8;
        public bool Fill = true;
        // Last image shown.
        public string Last = "";
        // Paths dragged out into separate windows; they're left out of the slideshow.
        public List<string> Excluded = new List<string>();
    }

    // ==================================================== storage and image files ====

    static class AlbumStore
    {
        // Copied-in and pasted (clipboard) images live in their own store folder.
        public const int    MaxFiles = 300;
        /// <summary>
        /// 40 × 1,048,576 = 41,943,040 bytes.
        /// </summary>
        public const long   MaxBytes = 40L << 20;     // 40 MB per stored image
        public static string Folder { get { return Path.Combine(ToolStore.Root, "album-images"); } }

        // The store folder for an instance id ("album" or "album~<displayKey>").
        public static string FolderFor(string instanceId)
        {
            // "album~abc" maps to "album-images~abc". Any other id maps to "album-images~" plus
            // itself. Null, empty and "album" map to the shared folder.
            return !string.IsNullOrEmpty(instanceId) && instanceId != "album"
                ? Path.Combine(ToolStore.Root,
                      "album-images~" + (instanceId.Contains("~")
                          ? instanceId.Substring(instanceId.IndexOf('~') + 1) : instanceId))
                : Folder;
        }

        public static bool IsStored(string path, string folder = null)
        {
            try
            {
                // The trailing backslash keeps a sibling folder such as "album-images2" from
                // passing as inside "album-images". Any path that cannot be resolved counts as not
                // stored.
                string dir = Path.GetFullPath(folder ?? Folder).TrimEnd('\\') + @"\";
                return Path.GetFullPath(path ?? "")
                    .StartsWith(dir, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        static string Hash(byte[] data)
        {
            using (System.Security.Cryptography.SHA1 sha = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "")
                    .ToLowerInvariant().Substring(0, 16);
        }

        // Copies a dropped/browsed image into the album store. Returns the stored path.
        public static string CopyIn(string source, string folder = null)
        {
            try
            {
                if (!AlbumLogic.IsImage(source) || !File.Exists(source)) return null;
                // An image already in the store is returned as is and not copied again.
                if (IsStored(source, folder)) return source;
                FileInfo info = new FileInfo(source);
                if (info.Length == 0 || info.Length > MaxBytes) return null;
                return Save(File.ReadAllBytes(source), Path.GetExtension(source).ToLowerInvariant(),
                    Path.GetFileNameWithoutExtension(source), folder ?? Folder);
            }
            catch (Exception e) { Program.Log(e); return null; }
        }

        // Saves a clipboard bitmap as PNG. Returns the stored path.
        public static string SaveBitmap(BitmapSource bitmap, string folder = null)
        {
            try
            {
                if (bitmap == null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) return null;
                PngBitmapEncoder png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bitmap));
                using (MemoryStream mem = new MemoryStream())
                {
                    png.Save(mem);
                    // The limit applies to the encoded PNG, not the pixel buffer.
                    if (mem.Length > MaxBytes) return null;
                    return Save(mem.ToArray(), ".png",
                        "pasted-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), folder ?? Folder);
                }
            }
            catch (Exception e) { Program.Log(e); return null; }
        }

        // Content-hashed names: pasting/dropping the same image twice reuses one file.
        static string Save(byte[] data, string ext, string baseName, string folder)
        {
            Directory.CreateDirectory(folder);
            // The name uses the first 16 hex characters of the SHA-1, which is 64 bits. A stored
            // name looks like "photo-0123456789abcdef.jpg".
            string hash = Hash(data);
            // A file with the same content is returned under whatever base name and extension it
            // was saved with. This check runs before the count limit, so re-adding a known image
            // still succeeds when the store is full.
            string existing = Directory.EnumerateFiles(folder, "*-" + hash + ".*").FirstOrDefault();
            if (existing != null) return existing;
            // Every file in the folder counts toward the limit, not only images.
            if (Directory.GetFiles(folder).Length >= MaxFiles) return null;

            foreach (char bad in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(bad, '_');
            // The name is at most 40 + 1 + 16 characters plus the extension.
            if (baseName.Length > 40) baseName = baseName.Substring(0, 40);
            string dest = Path.Combine(folder, baseName + "-" + hash + ext);
            // The bytes go to a temporary name first, so the final name appears only once the
            // whole file is written.
            string tmp = dest + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, dest);
            return dest;
        }


        // Deletes an image only when it belongs to the store folder. Returns true when
        // this call deleted a stored file.
        internal static bool Remove(string path, string folder = null)
        {
            try
            {
                if (IsStored(path, folder) && File.Exists(path)) { File.Delete(path); return true; }
            }
            catch (Exception e) { Program.Log(e); }
            return false;
        }

        // Folders go to the album library; loose image files join the explicit slide list.
        internal static void Split(IEnumerable<string> paths, out List<string> images, out List<string> folders)
        {
            images = new List<string>();
            folders = new List<string>();
            foreach (string item in paths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(item)) continue;
                // A folder whose name ends in an image extension still counts as a folder.
                if (Directory.Exists(item)) folders.Add(item);
                else if (AlbumLogic.IsImage(item)) images.Add(item);
            }
        }

    }

    // ==================================================================== logic ====

    static class AlbumLogic
    {
        public static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".jfif" };
        public static bool IsImage(string path) { return Extensions.Contains((Path.GetExtension(path ?? "") ?? "").ToLowerInvariant()); }

        // Image files from a set of sources (folders or loose files), sorted by name, capped.
        // Unreadable sources and folders are skipped; duplicates removed. excluded: files
        // currently dragged out into their own windows.
        public static List<string> Enumerate(IEnumerable<string> sources, bool subfolders, int limit = 2000,
                                             IEnumerable<string> excluded = null)
        {
            List<string> files = new List<string>();
            // Seeding with the excluded paths keeps them out of the list. Matching ignores case.
            HashSet<string> seen = new HashSet<string>(excluded ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (string source in sources ?? Enumerable.Empty<string>())
            {
                try
                {
                    if (Directory.Exists(source))
                    {
                        // Sorting happens per source, so the overall order follows the order of
                        // the sources. With subfolders, files are ordered by full path.
                        foreach (string file in Directory.EnumerateFiles(source, "*",
                            subfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                            .Where(IsImage).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        {
                            // The limit can stop partway through a folder.
                            if (files.Count >= limit) return files;
                            if (seen.Add(file)) files.Add(file);
                        }
                    }
                    else if (File.Exists(source) && IsImage(source) && seen.Add(source)) files.Add(source);
                }
                catch { /* unreadable source: skip it */ }
                if (files.Count >= limit) break;
            }
            return files;
        }

        // Picker entries, seconds; ClampInterval pins hand-edited values into range.
        public static int[] IntervalChoices = { 3, 5, 8, 15, 30, 60, 300 };
        /// <summary>
        /// 1 becomes 2, and 7200 becomes 3600.
        /// </summary>
        public static int ClampInterval(int s) { return Math.Max(2, Math.Min(3600, s)); }

        public sealed class Playlist
        {
            readonly Random rng;
            readonly bool shuffle;
            int count, pos = -1;
            int[] order = new int[0];

            public Playlist(int count, bool shuffle, Random rng)
            {
                this.rng = rng ?? new Random();
                this.shuffle = shuffle;
                Reset(count);
            }

            public void Reset(int newCount)
            {
                count = newCount;
                pos = -1;
                order = Enumerable.Range(0, Math.Max(0, count)).ToArray();
                if (shuffle) Shuffle(-1);
            }

            // Fisher-Yates; reshuffles also avoid repeating the previous image first.
            void Shuffle(int avoidFirst)
            {
                for (int i = order.Length - 1; i > 0; i--)
                {
                    int j = rng.Next(i + 1);
                    int t = order[i]; order[i] = order[j]; order[j] = t;
                }
                // Indexes are distinct, so swapping the first and last entries guarantees a
                // different first image.
                if (order.Length > 1 && order[0] == avoidFirst)
                {
                    int t = order[0]; order[0] = order[order.Length - 1]; order[order.Length - 1] = t;
                }
            }

            public int Next()
            {
                // -1 signals an empty list.
                if (count == 0) return -1;
                // The last index is captured before the wrap so the reshuffle can avoid showing it
                // twice in a row.
                int last = pos >= 0 ? order[pos] : -1;
                pos++;
                if (pos >= order.Length)
                {
                    pos = 0;
                    // Without shuffle the same order simply repeats.
                    if (shuffle) Shuffle(last);
                }
                return order[pos];
            }

            public int Previous()
            {
                if (count == 0) return -1;
                // Before the first Next, this goes to the last entry. It never reshuffles.
                pos = pos <= 0 ? order.Length - 1 : pos - 1;
                return order[pos];
            }
        }

        // Decode DecodePixelWidth for this box at this DPI, clamped to 64..1920.
        public static int DecodeWidth(double boxWidthDip, double dpiScale)
        {
            // 800 DIP at 1.5 gives 1200. 40 DIP at 1.0 gives 64. 1600 DIP at 2.0 gives 1920.
            return (int)Math.Max(64, Math.Min(1920, Math.Round(boxWidthDip * dpiScale)));
        }
    }
}
