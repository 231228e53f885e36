using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ClearDesk
{
    /// <summary>
    /// Sticky note: free text with a colour tint and pictures. The note's BoxData lives in
    /// Program.S.Notes, so closing the window keeps it; only Delete removes it, with its pictures.
    /// </summary>
    public class NoteWindow : GlassWindow
    {
        /// <summary>
        /// Colour name (stored in BoxData.NoteColor), menu label, tint. New notes cycle through all
        /// but the last entry, which is the plain glass without a tint.
        /// </summary>
        internal static string[][] Palette =
        {
            new[] { "amber", "琥珀", "#F5B83D" },
            new[] { "mint", "薄荷", "#4CC9A0" },
            new[] { "sky", "天蓝", "#4C9BFF" },
            new[] { "rose", "玫瑰", "#F2708A" },
            new[] { "lavender", "薰衣草", "#A98BF0" },
            new[] { "glass", "无色", "" },
        };

        /// <summary>Pictures inserted into notes are copied here; NoteImage.File is relative to it.</summary>
        internal static string ImageFolder { get { return Path.Combine(Program.Data, "note-images"); } }

        readonly TextBox box;
        readonly ScrollViewer scroller;
        readonly StackPanel images;
        readonly Border tint;
        readonly MenuItem colors;
        readonly DispatcherTimer autosave;

        internal BoxData Data { get { return State; } }
        internal TextBox TestBox { get { return box; } }
        internal ScrollViewer TestScroller { get { return scroller; } }
        internal int TestImageCount { get { return images.Children.Count; } }

        public NoteWindow(BoxData data) : base(data, string.IsNullOrEmpty(data.Title) ? "便签" : data.Title, false)
        {
            if (data.Images == null) data.Images = new List<NoteImage>();

            // The colour lies over the glass, under a background picture and the text, and never takes
            // the mouse.
            tint = new Border { IsHitTestVisible = false };
            Root.Children.Insert(1, tint);

            box = new TextBox
            {
                Text = data.Text ?? "", AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.White,
                CaretBrush = Brushes.White, FontSize = 14, FontFamily = new FontFamily("Microsoft YaHei UI"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, MinHeight = 60
            };
            images = new StackPanel();
            var page = new StackPanel();
            page.Children.Add(box);
            page.Children.Add(images);
            // No scrollbar on a sticky note: the wheel scrolls it.
            scroller = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
            Body.Children.Add(scroller);

            // The text goes into the data at once; writing the settings file waits for a pause in
            // typing.
            autosave = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            autosave.Tick += delegate { autosave.Stop(); Program.Save(); };
            box.TextChanged += delegate { data.Text = box.Text; autosave.Stop(); autosave.Start(); };
            // The text box would swallow the wheel although it never scrolls itself.
            box.PreviewMouseWheel += (s, e) => { scroller.ScrollToVerticalOffset(scroller.VerticalOffset - e.Delta / 3.0); e.Handled = true; };
            Closed += delegate { if (autosave.IsEnabled) { autosave.Stop(); Program.Save(); } };

            colors = new MenuItem { Header = "颜色" };
            foreach (var entry in Palette)
            {
                string name = entry[0];
                var item = Item(entry[1], () => SetColor(name));
                item.Tag = name;
                colors.Items.Add(item);
            }
            colors.SubmenuOpened += delegate { foreach (var m in colors.Items.OfType<MenuItem>()) m.IsChecked = Equals(m.Tag, data.NoteColor); };
            ContextMenu.Items.Insert(0, Item("插入图片…", PickImages));
            ContextMenu.Items.Insert(1, colors);
            ContextMenu.Items.Insert(2, Item("删除便签", () => Delete(true)));

            ApplyColor();
            ShowImages();
        }

        /// <summary>Only a note with some text is worth a question before it goes.</summary>
        internal static bool NeedsConfirm(string text) { return !string.IsNullOrWhiteSpace(text); }

        /// <summary>Removes the copied picture files of a note (its record is the caller's business).</summary>
        internal static void DeleteImages(BoxData data)
        {
            if (data == null || data.Images == null) return;
            foreach (var img in data.Images) DeleteFile(img);
        }

        static void DeleteFile(NoteImage image)
        {
            try { string p = Path.Combine(ImageFolder, image.File); if (File.Exists(p)) File.Delete(p); } catch (Exception ex) { Program.Log(ex); }
        }

        /// <summary>
        /// Deletes the note for good: its settings entry and pictures, then the window. A note
        /// with text asks first when confirm is set; returns false if the answer was no.
        /// </summary>
        internal bool Delete(bool confirm)
        {
            if (confirm && NeedsConfirm(box.Text)
                && MessageBox.Show("永久删除这张便签？\n\n便签中的文字" + (State.Images.Count > 0 ? "和图片" : "") + "将被删除，无法恢复。",
                    "删除便签", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
            autosave.Stop();
            Program.S.Notes.Remove(State);
            DeleteImages(State);
            Program.Save();
            Close();
            return true;
        }

        internal void SetColor(string color)
        {
            State.NoteColor = color;
            ApplyColor();
            Program.Save();
        }

        void ApplyColor()
        {
            var entry = Palette.FirstOrDefault(p => p[0] == State.NoteColor);
            // An unknown or the plain entry leaves the glass as it is.
            if (entry == null || entry[2].Length == 0) { tint.Background = null; return; }
            var c = (Color)ColorConverter.ConvertFromString(entry[2]);
            tint.Background = new SolidColorBrush(Color.FromArgb(96, c.R, c.G, c.B));
        }

        /// <summary>Copies the picture into ImageFolder as PNG and shows it under the text.</summary>
        internal void AddImageBitmap(BitmapSource image)
        {
            try
            {
                Directory.CreateDirectory(ImageFolder);
                string name = State.Id + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png";
                File.WriteAllBytes(Path.Combine(ImageFolder, name), ClipboardWindow.EncodePng(image));
                State.Images.Add(new NoteImage { File = name });
                ShowImages();
                Program.Save();
            }
            catch (Exception ex) { Program.Log(ex); Toast("\uE783", "无法插入图片"); }
        }

        internal void RemoveImage(NoteImage image)
        {
            State.Images.Remove(image);
            DeleteFile(image);
            ShowImages();
            Program.Save();
        }

        void PickImages()
        {
            var ofd = new Microsoft.Win32.OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp", Multiselect = true, Title = "插入图片" };
            if (ofd.ShowDialog() != true) return;
            foreach (string file in ofd.FileNames)
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(file);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    AddImageBitmap(bmp);
                }
                catch (Exception ex) { Program.Log(ex); Toast("\uE783", "无法读取 " + Path.GetFileName(file)); }
            }
        }

        void ShowImages()
        {
            images.Children.Clear();
            foreach (var img in State.Images)
            {
                var pic = img;
                string path = Path.Combine(ImageFolder, pic.File);
                if (!File.Exists(path)) continue;
                var bmp = new BitmapImage();
                try
                {
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(path);
                    // Decoded small and loaded at once, so the file is not held open and can be
                    // deleted.
                    bmp.DecodePixelWidth = 600;
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                }
                catch (Exception ex) { Program.Log(ex); continue; }
                var cell = new Grid { Margin = new Thickness(0, 6, 0, 0), Background = Brushes.Transparent };
                cell.Children.Add(new Image { Source = bmp, Stretch = Stretch.Uniform, MaxHeight = 180 * Math.Max(0.2, pic.Scale), HorizontalAlignment = HorizontalAlignment.Left });
                var remove = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Cursor = Cursors.Hand, Opacity = 0,
                    Background = new SolidColorBrush(Color.FromArgb(170, 20, 20, 24)), ToolTip = "删除图片",
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4),
                    Child = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                remove.MouseLeftButtonUp += (s, e) => { e.Handled = true; RemoveImage(pic); };
                cell.MouseEnter += delegate { remove.Opacity = 1; };
                cell.MouseLeave += delegate { remove.Opacity = 0; };
                cell.Children.Add(remove);
                images.Children.Add(cell);
            }
        }
    }
}
