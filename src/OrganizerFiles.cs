using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ClearDesk
{
    /// <summary>
    /// "新建" in an organizer box: asks for a name, creates a real empty file or folder and lists it
    /// in the box. A box that shows the desktop creates on the desktop; any other box (and every box
    /// in preview runs) creates in its own folder under the app data, so previews never touch the
    /// real desktop.
    /// </summary>
    internal static class OrganizerFiles
    {
        static readonly string[] Reserved = { "CON", "PRN", "AUX", "NUL",
            "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
            "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9" };

        internal static string Folder(BoxData box)
        {
            if (box.Desktop && !Program.Preview) return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return Path.Combine(Program.Data, "organizer-files", box.Id);
        }

        /// <summary>
        /// A plain name inside the folder: no separators, wildcards or other characters Windows
        /// refuses, not "." or "..", no trailing dot or space, and not a device name such as CON or
        /// LPT1 (with or without an extension).
        /// </summary>
        internal static bool ValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Spelled out rather than Path.GetInvalidFileNameChars, which off Windows lists only '/' and '\0'.
            if (name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0 || name.Any(c => c < 32)) return false;
            if (name.EndsWith(".") || name.EndsWith(" ")) return false;
            string stem = name.Split('.')[0].Trim();
            return !Reserved.Contains(stem, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the file or folder; an existing name is never overwritten but numbered
        /// ("a.txt" → "a (2).txt"). The new path is added to the box's references (and taken off its
        /// exclusions) unless the box already shows it from the desktop. Returns the new path.
        /// </summary>
        internal static string Create(BoxData box, string name, bool folder)
        {
            string dir = Folder(box);
            Directory.CreateDirectory(dir);
            string stem = folder ? name : Path.GetFileNameWithoutExtension(name), ext = folder ? "" : Path.GetExtension(name);
            string path = Path.Combine(dir, name);
            for (int n = 2; File.Exists(path) || Directory.Exists(path); n++) path = Path.Combine(dir, stem + " (" + n + ")" + ext);
            if (folder) Directory.CreateDirectory(path);
            // FileMode.CreateNew fails instead of truncating if the name was taken in the meantime.
            else using (new FileStream(path, FileMode.CreateNew, FileAccess.Write)) { }
            bool onDesktop = box.Desktop && !Program.Preview;   // Folder gave the desktop itself
            if (!onDesktop && !box.Items.Contains(path, StringComparer.OrdinalIgnoreCase)) box.Items.Add(path);
            box.Excluded.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            return path;
        }

        /// <summary>
        /// The name dialog: the suggested name is selected up to its extension; Enter creates, Esc
        /// cancels. A refused name or a failed creation is shown in the dialog, which stays open.
        /// After a creation the settings are saved and <paramref name="done"/> runs.
        /// </summary>
        internal static void Prompt(Window owner, BoxData box, string suggestedName, bool folder, Action done)
        {
            var dialog = new Window { Title = folder ? "新建文件夹" : "新建文件", Width = 360, Height = 185,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(25, 32, 43)), ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
            if (owner.IsVisible) { dialog.Owner = owner; dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            var panel = new StackPanel { Margin = new Thickness(20) };
            var name = new TextBox { Text = suggestedName };
            var error = Program.Text("", 12, "#FF8A80");
            error.Margin = new Thickness(0, 6, 0, 0);
            Action commit = () =>
            {
                string text = name.Text.Trim();
                if (!ValidName(text)) { error.Text = "名称不能为空，不能含 \\ / : * ? \" < > |，也不能是系统保留名。"; return; }
                try { Create(box, text, folder); }
                catch (Exception e) { Program.Log(e); error.Text = "创建失败：" + e.Message; return; }
                Program.Save();
                dialog.Close();
                done();
            };
            name.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) { commit(); e.Handled = true; }
                else if (e.Key == Key.Escape) { dialog.Close(); e.Handled = true; }
            };
            panel.Children.Add(name);
            panel.Children.Add(error);
            panel.Children.Add(Program.Button(folder ? "创建文件夹" : "创建文件", commit));
            dialog.Content = panel;
            dialog.Loaded += delegate
            {
                name.Focus();
                int dot = folder ? -1 : name.Text.LastIndexOf('.');
                name.Select(0, dot > 0 ? dot : name.Text.Length);
            };
            dialog.ShowDialog();
        }
    }
}
