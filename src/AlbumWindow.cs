/*
 * Collects pictures from remembered source folders plus the card's own storage folder, plays them
 * in a playlist on a timer, and crossfades between two stacked images. Dialogs, drag-drop and the
 * clipboard all feed AddPaths or AddBitmap. Those copy or record the input, persist data with
 * Save, rescan with Reload, then jump to the new picture with ShowPath. Reload rebuilds files and
 * the playlist, toggles the empty panel and calls ShowNext, which leads to Show, where the bitmap
 * is loaded and the front and back images swap. Removal deletes a stored copy, drops a matching
 * source entry, or adds the path to Excluded so later scans skip it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ClearDesk
{
    /// <summary>相册控件:随意添加图片,按设置自动播放,支持自动过渡。图片会被复制进
    /// 组件自己的文件夹。</summary>
    public class AlbumWindow : ToolWidget
    {
        /// <summary>
        /// Loaded from ToolStore under State.Id in the constructor; every change to settings,
        /// sources or exclusions is followed by Save so the card restores them.
        /// </summary>
        private AlbumData data;

        /// <summary>
        /// Two images stacked in the same grid cell; Show alternates which one receives the new
        /// frame while the other fades out.
        /// </summary>
        private readonly Image a, b;
        private readonly Grid stage;
        private readonly TextBlock hint;
        private readonly StackPanel emptyPanel;

        /// <summary>
        /// Wraps clipboard access so that any exception yields null; PasteImage reads through this
        /// field, so it can be replaced.
        /// </summary>
        internal Func<BitmapSource> ClipboardImage = delegate
        {
            try { return System.Windows.Clipboard.ContainsImage() ? System.Windows.Clipboard.GetImage() : null; }
            catch { return null; }
        };
        /// <summary>
        /// Returns an empty list instead of null on failure, so AddPaths can consume the result
        /// directly.
        /// </summary>
        internal Func<IEnumerable<string>> ClipboardFiles = delegate
        {
            try { return System.Windows.Clipboard.ContainsFileDropList() ? System.Windows.Clipboard.GetFileDropList().Cast<string>().ToList() : new List<string>(); }
            catch { return new List<string>(); }
        };

        /// <summary>当前集合里的图片路径。</summary>
        private List<string> files;
        private AlbumLogic.Playlist list;
        /// <summary>
        /// Flipped on each successful Show; when true the next frame goes into a, when false into
        /// b.
        /// </summary>
        private bool front;
        /// <summary>
        /// Path of the picture last shown; RemoveCurrent acts on it, and it is set back to null
        /// after a removal or clear.
        /// </summary>
        private string current;
        /// <summary>
        /// Counts successful Show calls only; a picture that fails to load does not increment it.
        /// </summary>
        internal int ShownCount;
        internal string ShownPath;

        /// <summary>
        /// Computed on each access from State.Id; the folder may not exist yet, so callers check
        /// Directory.Exists before reading it.
        /// </summary>
        private string Folder { get { return AlbumStore.FolderFor(State.Id); } }

        /// <summary>为 false 时换图不做淡入淡出。</summary>
        internal bool Animate;
        /// <summary>
        /// When set, Load returns its result for the path and target width instead of decoding with
        /// BitmapImage.
        /// </summary>
        internal Func<string, double, BitmapSource> Loader;
        /// <summary>
        /// When set, PickImages uses its result instead of opening a file dialog; a null result
        /// cancels.
        /// </summary>
        internal Func<string[]> ImageDialog;
        internal AlbumData Data { get { return data; } }
        internal int TestFileCount { get { return files.Count; } }

        /// <summary>
        /// Builds the stage, header buttons, menu and drag-drop handlers first, because Reload
        /// touches emptyPanel, hint, a and b and must run after they exist.
        /// </summary>
        public AlbumWindow() : base("album", "图片相册", 1000, 120, 320, 240)
        {
            data = ToolStore.Load<AlbumData>(State.Id);
            Animate = true;
            var stretch = data.Fill ? Stretch.UniformToFill : Stretch.Uniform;
            a = new Image { Stretch = stretch, Opacity = 0 };
            b = new Image { Stretch = stretch, Opacity = 0 };
            RenderOptions.SetBitmapScalingMode(a, BitmapScalingMode.HighQuality);
            RenderOptions.SetBitmapScalingMode(b, BitmapScalingMode.HighQuality);
            hint = new TextBlock { FontSize = 13, Foreground = Dim, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttons.Children.Add(TextButton("添加图片…", PickImages, true));
            buttons.Children.Add(TextButton("选择文件夹…", PickFolder));
            emptyPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            emptyPanel.Children.Add(hint);
            emptyPanel.Children.Add(buttons);
            stage = new Grid { ClipToBounds = true };
            stage.Children.Add(a);
            stage.Children.Add(b);
            // Added last, so the empty-state panel sits above both images in the grid.
            stage.Children.Add(emptyPanel);
            Body.Children.Add(stage);

            // Declared before assignment so the lambda can capture the button and anchor the popup
            // menu to it.
            Button add = null;
            add = IconButton("\uE710", "添加", delegate { AddMenu(add); });
            AddHeaderButton(IconButton("\uE76B", "上一张", ShowPrevious));
            AddHeaderButton(IconButton("\uE76C", "下一张", ShowNext));
            AddHeaderButton(add);

            // Menu items are inserted at the top, so they are added bottom-up.
            AddMenuItem("清空相册", ClearAll);
            AddMenuItem("移除当前图片", delegate { RemoveCurrent(); });
            var interval = new MenuItem { Header = "翻页间隔" };
            int[] steps = AlbumLogic.IntervalChoices;
            foreach (int sec in steps)
                interval.Items.Add(Item(sec < 60 ? sec + " 秒" : sec / 60 + " 分钟", delegate { SetInterval(sec); }, data.IntervalSeconds == sec));
            // Ticks follow the stored interval whenever the submenu opens.
            interval.SubmenuOpened += delegate
            {
                // Relies on the submenu items being added in the same order as steps, so index i
                // matches steps[i].
                for (int i = 0; i < steps.Length; i++) ((MenuItem)interval.Items[i]).IsChecked = steps[i] == data.IntervalSeconds;
            };
            ContextMenu.Items.Insert(0, interval);
            // These toggles change which files are scanned or their order, so each one saves and
            // then rescans.
            AddMenuItem("包含子文件夹", delegate { data.Subfolders = !data.Subfolders; Save(); Reload(); Toast("\uE8B7", data.Subfolders ? "包含子文件夹" : "只看所选文件夹"); });
            AddMenuItem("随机播放", delegate { data.Shuffle = !data.Shuffle; Save(); Reload(); Toast("\uE8B1", data.Shuffle ? "随机播放" : "顺序播放"); });
            AddMenuItem("铺满 / 完整显示", delegate { SetFill(!data.Fill); });

            // Files, folders and pictures dragged from a browser can be dropped on the card.
            AllowDrop = true;
            // Shows the copy cursor only when Droppable finds an image, a folder or bitmap data.
            DragOver += (s, e) => { e.Effects = Droppable(e.Data) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            Drop += (s, e) =>
            {
                int n = AddFromData(e.Data);
                if (n > 0) Toast("\uE710", "已添加 " + n + " 项");
                e.Handled = true;
            };

            Reload();
            StartTimer();
        }

        // ---------------- 数据 ----------------

        private void Save()
        {
            ToolStore.Save(State.Id, data);
        }

        private void StartTimer()
        {
            // The stored value is clamped again here and converted to milliseconds: 10 seconds
            // becomes 10000.
            Tick(AlbumLogic.ClampInterval(data.IntervalSeconds) * 1000, ShowNext);
        }

        /// <summary>改翻页间隔。停着时只记下,下次开始播放才用上;播放中就地换掉定时器的周期。</summary>
        internal void SetInterval(int seconds)
        {
            data.IntervalSeconds = AlbumLogic.ClampInterval(seconds);
            Save();
            // When Timer is null, only the saved value changes; otherwise the running period is
            // replaced in place.
            if (Timer != null) Timer.Interval = TimeSpan.FromSeconds(data.IntervalSeconds);
        }

        // ---------------- 添加 ----------------

        private void AddMenu(FrameworkElement anchor)
        {
            // A fresh popup is built on each click and placed below the anchor button.
            var menu = new ContextMenu();
            menu.PlacementTarget = anchor;
            menu.Placement = PlacementMode.Bottom;
            menu.Items.Add(Item("添加图片…", PickImages, false));
            menu.Items.Add(Item("添加图片文件夹…", PickFolder, false));
            menu.Items.Add(Item("粘贴图片", delegate { PasteImage(); }, false));
            menu.IsOpen = true;
        }

        /// <summary>选图片。文件被复制进组件自己的文件夹:原图随便被整理或删掉,墙上的影集不会断。</summary>
        internal void PickImages()
        {
            string[] names = null;
            if (ImageDialog != null) names = ImageDialog();
            else using (var dialog = new DialogHost())
            {
                var f = new Microsoft.Win32.OpenFileDialog
                {
                    Multiselect = true,
                    Title = "选择图片",
                    Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff;*.jfif|所有文件|*.*"
                };
                // ShowDialog returns bool?, so cancelling leaves names null and nothing is added.
                if (f.ShowDialog(dialog.Owner) == true) names = f.FileNames;
            }
            if (names == null) return;
            int n = AddPaths(names);
            if (n > 0) Toast("\uE710", "已添加 " + n + " 张图片");
        }

        private void PickFolder()
        {
            using (var dialog = new DialogHost())
            using (var f = new System.Windows.Forms.FolderBrowserDialog())
            {
                f.Description = "选择图片所在的文件夹";
                // The chosen folder is recorded as a source and is not copied.
                if (f.ShowDialog(dialog.Win32) == System.Windows.Forms.DialogResult.OK) AddSource(f.SelectedPath);
            }
        }

        /// <summary>拖放/粘贴里夹着的东西是不是图片。</summary>
        private static bool Droppable(System.Windows.IDataObject d)
        {
            try
            {
                // A FileDrop payload that is not a string[] becomes null and falls through to the
                // bitmap formats.
                var paths = d.GetDataPresent(DataFormats.FileDrop) ? d.GetData(DataFormats.FileDrop) as string[] : null;
                // Split filters the paths into images and folders; the drop is accepted if either
                // list is non-empty.
                if (paths != null) { List<string> i, f; AlbumStore.Split(paths, out i, out f); return i.Count + f.Count > 0; }
                return d.GetDataPresent(DataFormats.Bitmap) || d.GetDataPresent("PNG");
            }
            catch { return false; }
        }

        /// <summary>路径是文件就复制进自己的文件夹,是文件夹就记为来源(不改动它)。</summary>
        internal int AddPaths(IEnumerable<string> paths)
        {
            List<string> images, folders;
            AlbumStore.Split(paths, out images, out folders);
            int n = 0;
            string last = null;
            // CopyIn returns null for a failed copy, which is skipped; last keeps the final
            // successful copy so it can be shown.
            foreach (var f in images)
            {
                var copy = AlbumStore.CopyIn(f, Folder);
                if (copy != null) { n++; last = copy; }
            }
            foreach (var f in folders)
            {
                // Folders are compared case-insensitively and count only when new, so re-adding a
                // known folder contributes nothing to n.
                if (!data.Sources.Contains(f, StringComparer.OrdinalIgnoreCase))
                {
                    data.Sources.Add(f);
                    n++;
                }
            }
            if (n > 0)
            {
                // 重新加进来的图片"屏蔽"记录要洗掉,不然它永远回不来
                data.Excluded.RemoveAll(x => new[] { last ?? "" }.Concat(images).Contains(x, StringComparer.OrdinalIgnoreCase));
                Save();
                Reload();
                // ShowPath does nothing if the rescan did not include the copy.
                if (last != null) ShowPath(last);
            }
            // n counts successful copies plus new folders: three images with one failed copy and
            // one already-known folder gives 2.
            return n;
        }

        /// <summary>处理拖进来或粘贴进来的东西:文件、网页里拖的图、截图。没有可用的图返回 0。</summary>
        internal int AddFromData(System.Windows.IDataObject d)
        {
            try
            {
                // A file list takes precedence; a drop that carries files never reaches the bitmap
                // formats.
                string[] paths = d.GetDataPresent(DataFormats.FileDrop) ? d.GetData(DataFormats.FileDrop) as string[] : null;
                if (paths != null) return AddPaths(paths);
                BitmapSource bmp = null;
                if (d.GetDataPresent(DataFormats.Bitmap)) bmp = d.GetData(DataFormats.Bitmap) as BitmapSource;
                // Falls back to a PNG stream when there is no Bitmap format; OnLoad decodes it
                // fully now, and only the first frame is used.
                if (bmp == null && d.GetDataPresent("PNG"))
                {
                    var stream = d.GetData("PNG") as System.IO.MemoryStream;
                    if (stream != null)
                        bmp = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                }
                return AddBitmap(bmp) ? 1 : 0;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as zero, so the Drop handler shows no toast.
                Program.Log(ex);
                return 0;
            }
        }

        /// <summary>把位图存进组件自己的文件夹。</summary>
        internal bool AddBitmap(BitmapSource bmp)
        {
            // SaveBitmap returning null means nothing was written, so nothing is saved or
            // rescanned.
            var path = AlbumStore.SaveBitmap(bmp, Folder);
            if (path == null) return false;
            Save();
            // The rescan puts the new file into files before ShowPath searches for it.
            Reload();
            ShowPath(path);
            return true;
        }

        /// <summary>粘贴剪贴板里的图片。没有图片或内容不能用时提示,不报错。</summary>
        internal bool PasteImage()
        {
            // Image content is tried before the file list, and only one toast is shown per paste.
            var bmp = ClipboardImage();
            if (bmp != null && AddBitmap(bmp))
            {
                Toast("\uE710", "已粘贴图片");
                return true;
            }
            int n = AddPaths(ClipboardFiles());
            if (n > 0)
            {
                Toast("\uE710", "已粘贴 " + n + " 张图片");
                return true;
            }
            Toast("\uE783", "剪贴板里没有图片");
            return false;
        }

        internal void SetFill(bool fill)
        {
            data.Fill = fill;
            // Both images change together so the outgoing and incoming frames use the same stretch
            // during a fade.
            a.Stretch = b.Stretch = fill ? Stretch.UniformToFill : Stretch.Uniform;
            Save();
        }

        /// <summary>从影集里去掉当前这张:自己添加的删文件,来源文件夹里的图加进"屏蔽"列表。</summary>
        internal bool RemoveCurrent()
        {
            var path = current;
            if (path == null) return false;
            // Three cases: a stored copy is deleted; a path equal to a source entry removes that
            // source; anything else, such as a file inside a source folder, is added to Excluded.
            if (AlbumStore.IsStored(path, Folder))
                AlbumStore.Remove(path, Folder);
            else if (data.Sources.RemoveAll(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase)) == 0)
                data.Excluded.Add(path);
            // Cleared before the rescan; Reload then shows the next picture, if any remain.
            current = null;
            Save();
            Reload();
            return true;
        }

        /// <summary>清空影集:自己添加的图删掉,来源和屏蔽都去掉。文件夹本身不动。</summary>
        private void ClearAll()
        {
            try
            {
                // Only top-level files are removed, and directory errors are swallowed so that
                // sources and exclusions are still cleared.
                if (System.IO.Directory.Exists(Folder))
                    foreach (var f in System.IO.Directory.GetFiles(Folder)) AlbumStore.Remove(f, Folder);
            }
            catch { }
            data.Sources.Clear();
            data.Excluded.Clear();
            current = null;
            Save();
            Reload();
        }

        /// <summary>记下一个图片来源,并立刻重新扫描。</summary>
        internal void AddSource(string path)
        {
            // The duplicate check is case-insensitive; save and rescan happen even when the path
            // was already present.
            if (!data.Sources.Contains(path, StringComparer.OrdinalIgnoreCase)) data.Sources.Add(path);
            Save();
            Reload();
        }

        /// <summary>全部来源:记下的文件夹,加上组件自己的文件夹。</summary>
        private List<string> AllSources()
        {
            // A copy, so appending the own folder never alters data.Sources; the own folder is
            // added only once it exists.
            var list = new List<string>(data.Sources);
            if (System.IO.Directory.Exists(Folder)) list.Add(Folder);
            return list;
        }

        /// <summary>显示指定的一张:它在当前集合里就重建播放顺序并显示它。</summary>
        private void ShowPath(string path)
        {
            // Matches case-insensitively; a fresh playlist is built and the file is shown
            // directly, so the next step comes from the new playlist and not from i.
            int i = files.FindIndex(x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
            {
                list = new AlbumLogic.Playlist(files.Count, data.Shuffle, new Random());
                Show(files[i]);
            }
        }

        // ---------------- 播放 ----------------

        /// <summary>按当前来源重新扫描。</summary>
        internal void Reload()
        {
            files = AlbumLogic.Enumerate(AllSources(), data.Subfolders, 2000, data.Excluded);
            list = new AlbumLogic.Playlist(files.Count, data.Shuffle, new Random());
            emptyPanel.Visibility = files.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Distinguishes a card with nothing configured from sources that yielded no images.
            hint.Text = data.Sources.Count == 0 && !System.IO.Directory.Exists(Folder) ? "还没有图片" : "没有找到图片";
            if (files.Count == 0)
            {
                // Both images are blanked so no stale frame remains behind the empty panel.
                a.Source = b.Source = null;
                return;
            }
            ShowNext();
        }

        internal void ShowNext()
        {
            // Next and Previous may return a negative index when there is nothing to show; the i
            // >= 0 guard skips it.
            if (list == null) return;
            int i = list.Next();
            if (i >= 0) Show(files[i]);
        }

        internal void ShowPrevious()
        {
            if (list == null) return;
            int i = list.Previous();
            if (i >= 0) Show(files[i]);
        }

        private BitmapSource Load(string path)
        {
            // Target width is max(ActualWidth, 200) times ContentScale, so before layout, with
            // ActualWidth 0, it is 200 times the scale; dpi stays 1 if GetDpi throws.
            double want = Math.Max(ActualWidth, 200) * ContentScale;
            double dpi = 1;
            try { dpi = VisualTreeHelper.GetDpi(this).DpiScaleX; } catch { }
            if (Loader != null) return Loader(path, want);
            var src = new BitmapImage();
            src.BeginInit();
            src.UriSource = new Uri(path);
            // Decoding at a reduced width keeps memory bounded for large photos.
            src.DecodePixelWidth = AlbumLogic.DecodeWidth(want, dpi);
            // OnLoad reads the file during EndInit, so decode errors surface inside Show's try;
            // Freeze makes the bitmap immutable.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            src.EndInit();
            src.Freeze();
            return src;
        }

        /// <summary>换到下一帧。旧帧留在后面,淡出的期间新帧盖上去。</summary>
        private void Show(string path)
        {
            BitmapSource bmp;
            try { bmp = Load(path); }
            catch
            {
                // 坏图跳过去:从集合里剔掉。集合因此可能清空,那就显示空状态。
                files.Remove(path);
                if (files.Count == 0) { list = new AlbumLogic.Playlist(0, data.Shuffle, new Random()); emptyPanel.Visibility = Visibility.Visible; a.Source = b.Source = null; return; }
                list = new AlbumLogic.Playlist(files.Count, data.Shuffle, new Random());
                return;
            }

            // Chooses the target by front and then flips it, so consecutive frames alternate
            // between b and a.
            var to = front ? a : b;
            var from = front ? b : a;
            front = !front;
            to.Source = bmp;
            current = path;
            ShownPath = path;
            ShownCount++;

            // Without animation the swap is immediate and the old image's bitmap is released at
            // once.
            if (!Animate)
            {
                to.Opacity = 1;
                from.Opacity = 0;
                from.Source = null;
                return;
            }

            var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(700)) { EasingFunction = new System.Windows.Media.Animation.QuadraticEase() };
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(700));
            // Clears the bitmap only if the image actually ended at opacity 0, so an image that
            // has since become the incoming frame keeps its new source.
            fadeOut.Completed += delegate { if (from.Opacity == 0) from.Source = null; };
            // Both fades last 700 ms; the fade-in is eased, while the fade-out is linear.
            to.BeginAnimation(OpacityProperty, fadeIn);
            from.BeginAnimation(OpacityProperty, fadeOut);
        }

        internal string CurrentPath { get { return current; } }
    }
}
