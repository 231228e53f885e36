/*
 * Implements a launcher card that keeps a list of paths and web addresses and shows each as a
 * clickable tile. Items arrive by drag-and-drop, by the add menu's file and folder pickers, or
 * through the inline address row. Every route ends in AddPath, which hands the entry to
 * LauncherLogic.Add, saves the data under State.Id and rebuilds the whole tile grid. Reordering or
 * removing from a tile's context menu also saves and rebuilds, so tiles are regenerated from
 * data.Items after each change made here. Opening a tile goes through the Open delegate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using SW = System.Windows;
using DW = System.Drawing;
using SWC = System.Windows.Controls;
using WFI = System.Windows.Input;
using WFM = System.Windows.Media;
using WFS = System.Windows.Shapes;
using WSI = System.Windows.Interop;
using SMA = System.Windows.Media.Animation;
using SWB = System.Windows.Controls.Border;
using SWT = System.Windows.Controls.TextBlock;
using SWP = System.Windows.Controls.Panel;
using SP = System.Windows.Point;
using SSize = System.Windows.Size;
using DPoint = System.Drawing.Point;
using DSize = System.Drawing.Size;

namespace ClearDesk
{
    public class LauncherWindow : ToolWidget
    {
        private LauncherData data;
        private readonly System.Windows.Controls.WrapPanel grid = new System.Windows.Controls.WrapPanel
        {
            Margin = new SW.Thickness(0, 2, 0, 6),
        };
        private readonly System.Windows.Controls.TextBlock empty = new System.Windows.Controls.TextBlock
        {
            Text = "拖入文件或文件夹，或用右下角＋添加", FontSize = 12, Foreground = Faint,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Margin = new SW.Thickness(2, 10, 2, 8),
        };
        private readonly System.Windows.Controls.TextBox urlBox = new System.Windows.Controls.TextBox
        {
            Margin = new SW.Thickness(0, 6, 0, 0),
        };
        private readonly System.Windows.Controls.DockPanel urlRow;
        /// <summary>
        /// Entries classified as url go to the shell, which opens them with the default handler.
        /// Everything else goes through Program.OpenItem. Since this is a field, it can be
        /// reassigned; both the tile click and the Open menu entry call it.
        /// </summary>
        internal System.Action<string> Open = p =>
        {
            if (LauncherLogic.Classify(p) == "url")
            {
                Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
                return;
            }
            Program.OpenItem(p);
        };

        public LauncherWindow() : base("launcher", "快捷启动", 680, 480, 320, 240)
        {
            data = ToolStore.Load<LauncherData>(State.Id);
            urlBox.ToolTip = "输入网址，回车添加，Esc 取消";
            urlBox.KeyDown += OnUrlKeyDown;
            var ok = TextButton("添加", CommitUrl, true);
            ok.Margin = new SW.Thickness(6, 6, 0, 0);
            // The address row starts collapsed and appears only through AskUrl. The OK button is
            // docked right before the text box is added, so the box fills the remaining width.
            urlRow = new System.Windows.Controls.DockPanel { Visibility = System.Windows.Visibility.Collapsed };
            System.Windows.Controls.DockPanel.SetDock(ok, System.Windows.Controls.Dock.Right);
            urlRow.Children.Add(ok);
            urlRow.Children.Add(urlBox);

            // Declared before it is assigned so the click handler can pass the button itself as
            // the menu anchor.
            System.Windows.Controls.Button add = null;
            add = IconButton("\uE710", "添加", delegate { ShowAddMenu(add); });
            add.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            var tiles = new System.Windows.Controls.StackPanel();
            tiles.Children.Add(empty);
            tiles.Children.Add(grid);
            var panel = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(add, System.Windows.Controls.Dock.Bottom);
            System.Windows.Controls.DockPanel.SetDock(urlRow, System.Windows.Controls.Dock.Bottom);
            // DockPanel order matters here. The add button, then the address row, take the bottom
            // edge, and the scroller, added last, fills what is left.
            panel.Children.Add(add);
            panel.Children.Add(urlRow);
            panel.Children.Add(Scroller(tiles));
            Body.Children.Add(panel);

            // Files, folders and links dropped anywhere on the card are added.
            AllowDrop = true;
            Drop += OnDrop;
            Rebuild();
        }

        internal LauncherData Data { get { return data; } }
        private void Save() { ToolStore.Save(State.Id, data); }

        private void OnDrop(object sender, System.Windows.DragEventArgs e)
        {
            int added = 0;
            // 资源管理器拖来的文件/文件夹
            string[] dropped = e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[];
            if (dropped != null)
            {
                foreach (string p in dropped) if (AddPath(p)) added++;
            }
            // 浏览器拖来的网址
            if (dropped == null && e.Data.GetDataPresent(System.Windows.DataFormats.Text))
            {
                // Dropped text is considered only when no files came with the drop. A null from
                // NormalizeUrl means the text is not accepted as an address.
                string url = LauncherLogic.NormalizeUrl(Convert.ToString(e.Data.GetData(System.Windows.DataFormats.Text)));
                if (url != null && AddPath(url)) added++;
            }
            if (added > 0) Toast("\uE710", "已添加 " + added + " 项");   // Add
            // The drop is marked handled even when nothing was added; in that case no toast
            // appears.
            e.Handled = true;
        }

        /// <summary>
        /// A null result from LauncherLogic.Add means nothing was added. Nothing is saved or
        /// rebuilt and false is returned, which lets OnDrop count only accepted entries.
        /// </summary>
        internal bool AddPath(string path)
        {
            if (LauncherLogic.Add(data, path) == null) return false;
            Save();
            Rebuild();
            return true;
        }

        private void ShowAddMenu(System.Windows.FrameworkElement anchor)
        {
            var m = new System.Windows.Controls.ContextMenu
            {
                PlacementTarget = anchor,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            };
            m.Items.Add(Item("添加文件或应用…", delegate
            {
                // DialogHost supplies the owner for the file dialog (host.Owner) and for the
                // folder dialog (host.Win32), and it is disposed once the dialog closes. Each
                // selected file goes through AddPath separately, so each one saves and rebuilds.
                using (var host = new DialogHost())
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "选择文件或应用" };
                    if (dlg.ShowDialog(host.Owner) == true)
                        foreach (string p in dlg.FileNames) AddPath(p);
                }
            }));
            m.Items.Add(Item("添加文件夹…", delegate
            {
                using (var host = new DialogHost())
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (dlg.ShowDialog(host.Win32) == System.Windows.Forms.DialogResult.OK) AddPath(dlg.SelectedPath);
                }
            }));
            m.Items.Add(Item("添加网址…", delegate { AskUrl(); }));
            m.IsOpen = true;
        }

        private void AskUrl()
        {
            urlRow.Visibility = System.Windows.Visibility.Visible;
            urlBox.Text = "";
            urlBox.Focus();
        }

        private void OnUrlKeyDown(object s, WFI.KeyEventArgs e)
        {
            if (e.Key == WFI.Key.Return) { CommitUrl(); e.Handled = true; }
            else if (e.Key == WFI.Key.Escape) urlRow.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// On bad input, a toast appears and the row stays open so the text can be corrected. On
        /// valid input, the row closes even if AddPath rejected the entry.
        /// </summary>
        private void CommitUrl()
        {
            string url = LauncherLogic.NormalizeUrl(urlBox.Text);
            if (url == null) { Toast("\uE783", "网址格式不对"); return; }
            AddPath(url);
            urlRow.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void Rebuild()
        {
            grid.Children.Clear();
            empty.Visibility = data.Items.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Icon size is clamped to 28..96, so IconSize 120 gives 96 and 0 gives 28. Tile width
            // is s + 28 and caption width is capped at s + 22; with s = 48 these are 76 and 70.
            int s = System.Math.Max(28, System.Math.Min(96, data.IconSize));
            // The loop walks a copy of the list, and each entry is copied into it so every tile's
            // handlers capture their own entry.
            foreach (var item in data.Items.ToList())
            {
                LauncherItem it = item;
                string type = LauncherLogic.Classify(it.Path);
                System.Windows.UIElement visual;
                if (type == "url")
                {
                    // 网址没有图标：用 Segoe MDL2 的地球字符，不依赖图片资源。
                    visual = new System.Windows.Controls.TextBlock
                    {
                        Text = "\uE774", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                        FontSize = s * 0.62, Foreground = System.Windows.Media.Brushes.White,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    };
                }
                else
                {
                    System.Windows.Media.ImageSource icon = null;
                    // An icon that cannot be read leaves the image source null, so the tile shows
                    // only its caption.
                    try { icon = Native.Icon(it.Path); } catch { }
                    visual = new System.Windows.Controls.Image
                    {
                        Source = icon, Width = s, Height = s,
                        Stretch = System.Windows.Media.Stretch.Uniform, SnapsToDevicePixels = true,
                    };
                }
                var caption = new System.Windows.Controls.TextBlock
                {
                    Text = it.Name, FontSize = 11, Foreground = System.Windows.Media.Brushes.White, TextAlignment = System.Windows.TextAlignment.Center,
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, MaxWidth = s + 22,
                    Margin = new System.Windows.Thickness(0, 4, 0, 0),
                };
                var iconBox = new System.Windows.Controls.Grid
                {
                    Width = s, Height = s, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                };
                iconBox.Children.Add(visual);
                var stack = new System.Windows.Controls.StackPanel();
                stack.Children.Add(iconBox);
                stack.Children.Add(caption);
                var tile = new System.Windows.Controls.Button
                {
                    Content = stack, Width = s + 28, Padding = new System.Windows.Thickness(4, 8, 4, 6),
                    Margin = new System.Windows.Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = it.Name + "\n" + it.Path, Focusable = false,
                    BorderThickness = new System.Windows.Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.White,
                };
                tile.Template = TileTemplate();
                tile.Click += delegate
                {
                    // A failed open from a click is reported as a toast with the exception
                    // message. The context-menu Open swallows failures silently.
                    try { Open(it.Path); } catch (System.Exception ex) { Toast("\uE783", "无法打开：" + ex.Message); }
                };

                var menu = new System.Windows.Controls.ContextMenu();
                menu.Items.Add(Item("打开", delegate { try { Open(it.Path); } catch { } }));
                // Show in folder is offered for types other than url and app, and otherwise only
                // when the path exists as a file.
                if ((type != "url" && type != "app") || System.IO.File.Exists(it.Path))
                    menu.Items.Add(Item("在文件夹中显示", delegate
                    {
                        try { Process.Start("explorer.exe", "/select,\"" + it.Path + "\""); } catch { }
                    }));
                menu.Items.Add(Item("前移", delegate
                {
                    // The index is looked up when the menu entry is clicked, not when the tile was
                    // built. If Move returns false, the save and rebuild are skipped.
                    int at = data.Items.IndexOf(it);
                    if (LauncherLogic.Move(data.Items, at, -1)) { Save(); Rebuild(); }
                }));
                menu.Items.Add(Item("后移", delegate
                {
                    int at = data.Items.IndexOf(it);
                    if (LauncherLogic.Move(data.Items, at, 1)) { Save(); Rebuild(); }
                }));
                // Removes this exact entry from the list, then saves and rebuilds. The file on
                // disk is untouched.
                menu.Items.Add(Item("移除", delegate { data.Items.Remove(it); Save(); Rebuild(); }));
                tile.ContextMenu = menu;
                grid.Children.Add(tile);
            }
        }

        /// <summary>
        /// Builds a fresh template for each tile: a transparent rounded border named b that takes
        /// its padding from the Button and holds the content. The IsMouseOver trigger targets b by
        /// that name to swap in the Hover brush.
        /// </summary>
        private static System.Windows.Controls.ControlTemplate TileTemplate()
        {
            // 外轮廓全透明，只在悬停时整块变亮。
            var b = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border), "b");
            b.SetValue(System.Windows.Controls.Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            b.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new System.Windows.CornerRadius(12));
            b.SetBinding(System.Windows.Controls.Border.PaddingProperty,
                new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var presenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            b.AppendChild(presenter);
            var t = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = b };
            var trig = new System.Windows.Trigger
            { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
            trig.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Border.BackgroundProperty, Hover, "b"));
            t.Triggers.Add(trig);
            return t;
        }
    }
}
