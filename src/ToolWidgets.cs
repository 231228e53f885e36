using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ClearDesk {
    // ===== 待办事项小工具 =====
    public class TodoWindow : ToolWidget {
        /// <summary>
        /// The whole list and its HideDone flag. Every edit goes through this object, and Reload
        /// can replace it wholesale from disk.
        /// </summary>
        TodoData data;
        readonly StackPanel list;
        readonly TextBox input, dueBox;
        readonly TextBlock count, hint;
        readonly System.Windows.Threading.DispatcherTimer reminder;
        Button hideDone;

        /// <summary>
        /// Clock used for due-time parsing, overdue colouring, SetDone and reminder checks, so
        /// tests can swap in a fixed time.
        /// </summary>
        internal Func<DateTime> Now = () => DateTime.Now;
        internal List<string> Reminders = new List<string>();   // 测试里看得见弹出了什么

        public TodoWindow() : base("todo", "待办", 40, 120, 250, 340) {
            data = ToolStore.Load<TodoData>(State.Id);
            // hideDone is created first and kept in a field, then added to the header after the
            // clear-done button, which fixes their order there.
            hideDone = IconButton("\uE890", "显示 / 隐藏已完成", ToggleHideDone, 12);
            AddHeaderButton(IconButton("\uE74D", "清除已完成", ClearDoneClicked, 12));
            AddHeaderButton(hideDone);

            // 从下往上：未完成数、提示、输入行；剩下的高度给列表。
            var root = new DockPanel { LastChildFill = true };
            count = new TextBlock { FontSize = 11, Foreground = Dim, Margin = new Thickness(2, 4, 0, 0) };
            DockPanel.SetDock(count, Dock.Bottom);
            hint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0xc8, 0x6b)), Margin = new Thickness(2, 3, 0, 0) };
            DockPanel.SetDock(hint, Dock.Bottom);
            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            input = Input("新的待办，回车添加");
            input.MaxLength = 200;
            input.KeyDown += InputKeyDown;
            dueBox = Input("到期（可选）", 12);
            dueBox.ToolTip = "到期时间（可选）：18:30、明天 9:00、10/28 或 30m";
            dueBox.Margin = new Thickness(4, 0, 0, 0);
            dueBox.KeyDown += DueBoxKeyDown;
            var add = IconButton("\uE710", "添加", AddClicked);
            add.Margin = new Thickness(2, 0, 0, 0);
            Grid.SetColumn(dueBox, 1); Grid.SetColumn(add, 2);
            row.Children.Add(input); row.Children.Add(dueBox); row.Children.Add(add);
            DockPanel.SetDock(row, Dock.Bottom);
            list = new StackPanel();
            root.Children.Add(count); root.Children.Add(hint); root.Children.Add(row);
            root.Children.Add(Scroller(list));
            Body.Children.Add(root);

            // 到期提醒每半分钟看一次；窗口关掉时 OnWidgetClosed 停掉它。
            reminder = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            reminder.Tick += ReminderTick;
            reminder.Start();
            Rebuild();
        }

        protected override void OnWidgetClosed() {
            reminder.Stop();
        }

        bool narrow;
        protected override void OnResponsive(double extraW, double extraH) {
            bool narrowNow = ExtraWidth < 1 && DefaultWidth < 260;
            if (narrowNow == narrow) return;
            narrow = narrowNow;
        }

        void Save() {
            ToolStore.Save(State.Id, data);   // State.Id 带 "~2" / "~3" 后缀，各份各写自己的文件
        }

        /// <summary>
        /// A blank due box means no due time. An unreadable one shows the hint and returns false,
        /// leaving both boxes untouched so the user can correct them.
        /// </summary>
        internal bool AddFromInputs() {
            var now = Now();
            DateTime due = default(DateTime);
            bool has = false;
            if (dueBox.Text.Trim().Length > 0) {
                if (!TodoLogic.TryParseDue(dueBox.Text, now, out due)) {
                    hint.Text = "看不懂这个时间：试试 18:30、明天 9:00、10/28 或 30m";
                    return false;
                }
                has = true;
            }
            if (TodoLogic.Add(data, input.Text, has ? (DateTime?)due : null, now) == null) return false;
            input.Text = "";
            dueBox.Text = "";
            hint.Text = "";
            Save();
            Rebuild();
            return true;
        }

        /// <summary>
        /// Items returned by DueNow are flagged Notified and saved before anything is shown, so the
        /// flag is kept even if the notification calls throw (those errors are swallowed).
        /// </summary>
        internal void CheckReminders() {
            List<TodoItem> due = TodoLogic.DueNow(data.Items, Now());
            if (due.Count == 0) return;
            foreach (var d in due) d.Notified = true;
            Save();
            // One item shows just its text. For five items a, b, c, d, e the message is "有 5
            // 项待办到期：a、b、c…", which lists the first three and adds an ellipsis only when there are
            // more than three.
            string msg = due.Count == 1 ? due[0].Text : "有 " + due.Count + " 项待办到期：" + string.Join("、", due.Take(3).Select(d => d.Text)) + (due.Count > 3 ? "…" : "");
            Reminders.Add(msg);
            try { Notify("待办提醒", msg); Toast("\uE7E7", "待办到期：" + (due.Count == 1 ? due[0].Text : due.Count + " 项")); } catch { }
            Rebuild();
        }
        internal static Action<string, string> Notify = (t, m) => Program.Balloon(t, m);

        internal TodoData Data { get { return data; } }

        /// <summary>
        /// Adds with no due time and skips the input boxes and hint. It still saves and redraws
        /// like a normal add.
        /// </summary>
        internal bool TestAdd(string text) {               // 供测试直接添加
            if (TodoLogic.Add(data, text, null, Now()) == null) return false;
            Save(); Rebuild(); return true;
        }

        internal void Reload() {
            data = ToolStore.Load<TodoData>(State.Id);
            Rebuild();
        }

        /// <summary>
        /// Clears and recreates every row from data.Items, so row controls never hold state between
        /// rebuilds. Each handler saves and then calls this again.
        /// </summary>
        void Rebuild() {
            list.Children.Clear();
            var now = Now();
            for (int i = 0; i < data.Items.Count; i++) {
                var item = data.Items[i];
                // idx copies i because a for-loop variable is shared by all closures; without the
                // copy every move button would see the final count. It indexes the full list,
                // including hidden done items.
                int idx = i;
                if (item.Done && data.HideDone) continue;
                var due = TodoLogic.ParseDueValue(item.Due);

                var row = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var check = IconButton(item.Done ? "\uE930" : "\uEA3A", item.Done ? "标记为未完成" : "完成",
                    () => { TodoLogic.SetDone(item, !item.Done, Now()); Save(); Rebuild(); }, 15);
                check.Foreground = item.Done ? Accent : Brushes.White;
                ((TextBlock)check.Content).Foreground = item.Done ? Accent : Brushes.White;

                var txt = new TextBlock { Text = item.Text, FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = item.Done ? Dim : Brushes.White, Margin = new Thickness(2, 3, 6, 3) };
                if (item.Done) txt.TextDecorations = TextDecorations.Strikethrough;
                var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                body.Children.Add(txt);
                if (due.HasValue) {
                    // An item counts as overdue only while it is not done and its due time is at
                    // or before now. Done items with a past due time show the plain date.
                    bool overdue = !item.Done && due.Value <= now;
                    body.Children.Add(new TextBlock {
                        Text = (overdue ? "已到期 · " : "") + TodoLogic.FormatDue(due.Value, now), FontSize = 10.5,
                        Margin = new Thickness(2, -2, 0, 3),
                        Foreground = overdue ? new SolidColorBrush(Color.FromRgb(0xff, 0x9a, 0x8a)) : Dim
                    });
                }

                Grid.SetColumn(body, 1); Grid.SetColumn(check, 0);

                // The move buttons and the delete button start fully transparent and only appear
                // while the pointer is over the row.
                var tools = new StackPanel { Orientation = Orientation.Horizontal, Opacity = 0, VerticalAlignment = VerticalAlignment.Center };
                // Save and redraw happen only when Move reports that the item actually moved, so
                // moving the first item up or the last one down does nothing.
                tools.Children.Add(IconButton("\uE70E", "上移", () => { if (TodoLogic.Move(data.Items, idx, -1)) { Save(); Rebuild(); } }, 10));
                tools.Children.Add(IconButton("\uE70D", "下移", () => { if (TodoLogic.Move(data.Items, idx, 1)) { Save(); Rebuild(); } }, 10));
                Grid.SetColumn(tools, 2);

                // Deletes by object reference, not by idx, so the right item goes even if indexes
                // have shifted.
                var del = IconButton("\uE711", "删除", () => { data.Items.Remove(item); Save(); Rebuild(); }, 10);
                Grid.SetColumn(del, 3);
                del.Opacity = 0;
                row.MouseEnter += (s, e) => { tools.Opacity = 1; del.Opacity = 1; };
                row.MouseLeave += (s, e) => { tools.Opacity = 0; del.Opacity = 0; };
                row.Background = Brushes.Transparent; // 否则整行没有背景时，透明区域收不到 MouseEnter/Leave，浮现的按钮会一直卡在那里。

                row.Children.Add(check); row.Children.Add(body); row.Children.Add(tools); row.Children.Add(del);
                list.Children.Add(row);
            }
            // With no visible rows, the hint tells an empty list apart from one whose items are
            // all done and hidden.
            if (list.Children.Count == 0)
                list.Children.Add(new TextBlock { Text = data.Items.Count == 0 ? "还没有待办。输入内容，按回车添加。" : "已完成的事项已隐藏。", FontSize = 12, Foreground = Dim, Margin = new Thickness(2, 8, 0, 0) });
            count.Text = TodoLogic.OpenCount(data) + " 项未完成";
        }

        void ToggleHideDone() {
            data.HideDone = !data.HideDone; Save(); Rebuild();
        }
        void ClearDoneClicked() {
            if (TodoLogic.ClearDone(data) > 0) { Save(); Rebuild(); }
        }
        void AddClicked() {
            AddFromInputs();
        }
        void InputKeyDown(object s, KeyEventArgs e) {
            if (e.Key == Key.Return) { AddFromInputs(); e.Handled = true; }
        }
        void DueBoxKeyDown(object s, KeyEventArgs e) {
            if (e.Key == Key.Return) { AddFromInputs(); e.Handled = true; }
        }
        void ReminderTick(object a, EventArgs b) {
            CheckReminders();
        }
    }

    // ===== 工具小工具 =====
    // 数据放在 …\ClearDesk\widgets\ 下，一个小工具一个 JSON 文件。

    internal static class ToolStore {
        internal static string TestRoot;
        /// <summary>
        /// TestRoot, when set, redirects every load, save and delete away from the program's data
        /// folder.
        /// </summary>
        internal static string Root { get { return TestRoot ?? Path.Combine(Program.Data, "widgets"); } }

        /// <summary>
        /// A missing file or a null result gives a fresh T. Any read or parse error copies the bad
        /// file aside with a timestamp suffix, logs it and also returns a fresh T, so callers never
        /// get null.
        /// </summary>
        internal static T Load<T>(string name) where T : class, new() {
            string path = Path.Combine(Root, name + ".json");
            try {
                if (File.Exists(path)) {
                    var d = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
                    if (d != null) return d;
                }
            } catch (Exception ex) {
                // If the copy fails, for example because a copy with the same second-resolution
                // stamp already exists, the failure is ignored and only the original error is
                // logged.
                try { File.Copy(path, path + ".corrupt-" + DateTime.Now.ToString("yyyyMMddHHmmss")); } catch { }
                Program.Log(ex);
            }
            return new T();
        }

        /// <summary>
        /// Without a stored file the caller's fallback is handed back instead of a new empty T.
        /// </summary>
        internal static T Load<T>(string name, T fallback) where T : class, new() {
            // A file that exists but cannot be read still yields a new T from Load, not the
            // fallback.
            return File.Exists(Path.Combine(Root, name + ".json")) ? Load<T>(name) : fallback;
        }

        /// <summary>
        /// Writes to name.json.tmp first, then replaces or moves it into place, so an interrupted
        /// write leaves the previous file whole. UTF-8 is written without a byte order mark. Any
        /// failure is logged and reported as false.
        /// </summary>
        internal static bool Save<T>(string name, T data) {
            try {
                Directory.CreateDirectory(Root);
                string path = Path.Combine(Root, name + ".json");
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(data), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                return true;
            } catch (Exception ex) { Program.Log(ex); return false; }
        }
    }

    // 弹出要挂靠一个 IWin32Window 的对话框时用它：给一个置顶、透明的 1×1 小窗当 owner，放在工作区中央。
    internal sealed class DialogHost : IDisposable {
        readonly Window window;
        readonly HwndWrap handle = new HwndWrap();
        internal Window Owner { get { return window; } }
        internal System.Windows.Forms.IWin32Window Win32 { get { return handle; } }

        /// <summary>
        /// The window must be shown before WindowInteropHelper can return a real handle, which is
        /// why Show comes before the handle is read. It sits at the centre of the work area so
        /// dialogs it owns open there.
        /// </summary>
        internal DialogHost() {
            Rect area = SystemParameters.WorkArea;
            window = new Window {
                Width = 1, Height = 1, WindowStyle = WindowStyle.None, ShowInTaskbar = false,
                Topmost = true, AllowsTransparency = true, Background = Brushes.Transparent,
                Opacity = 0, Left = area.Left + area.Width / 2, Top = area.Top + area.Height / 2, ShowActivated = true
            };
            window.Show();
            handle.Hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // Failing to take focus is ignored; the handle is still usable as an owner.
            try { window.Activate(); } catch { }
        }

        /// <summary>
        /// Meant to close the hidden window once the dialog returns, for example at the end of a
        /// using block. Errors while closing are ignored.
        /// </summary>
        public void Dispose() { try { window.Close(); } catch { } }

        /// <summary>
        /// Minimal IWin32Window that just hands back the stored handle through an explicit
        /// interface member.
        /// </summary>
        sealed class HwndWrap : System.Windows.Forms.IWin32Window {
            public IntPtr Hwnd;
            IntPtr System.Windows.Forms.IWin32Window.Handle { get { return Hwnd; } }
        }
    }
    // 中心里能加的挂件。
    internal static class ToolWidgets {
        /// <summary>
        /// Order of the selectable kinds. Create and IsTool accept only keys found here.
        /// </summary>
        internal static readonly KeyValuePair<string, string>[] Kinds = {
            new KeyValuePair<string, string>("todo", "待办清单"),
            new KeyValuePair<string, string>("countdown", "倒计时 / 番茄钟"),
            new KeyValuePair<string, string>("schedule", "日程"),
            new KeyValuePair<string, string>("clipboard", "剪贴板历史"),
            new KeyValuePair<string, string>("netspeed", "网速流量"),
            new KeyValuePair<string, string>("launcher", "快捷启动"),
            new KeyValuePair<string, string>("album", "图片相册"),
            new KeyValuePair<string, string>("sunair", "日出日落 / 空气质量"),
            new KeyValuePair<string, string>("folder", "文件夹映射"),
            new KeyValuePair<string, string>("battery", "设备电量"),
        };
        /// <summary>
        /// Keyed by the same kind strings as Kinds.
        /// </summary>
        internal static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string> {
            { "todo", "添加、勾选、删除、拖动排序待办事项，可设到期时间并弹出提醒。" },
            { "countdown", "考试、生日等倒数日，以及番茄钟（开始 / 暂停、完成提醒）。" },
            { "schedule", "今天和明天的日程；本地添加编辑，可导入 .ics 日历文件。" },
            { "clipboard", "最近复制的文本和图片，点击重新复制，可固定、清空、暂停记录。默认只保存在内存里。" },
            { "netspeed", "实时上传 / 下载速度、今日流量和迷你曲线。" },
            { "launcher", "文件、文件夹、网址和应用的图标网格，拖入添加，点击打开。" },
            { "album", "选择文件夹或图片轮播，淡入淡出，可设间隔和铺放方式。" },
            { "sunair", "所在地的日出日落时间和空气质量（AQI），位置来自天气设置。" },
            { "folder", "选择一个文件夹，把里面的文件和子文件夹（图标和名称）显示在桌面上，实时跟随变化，双击打开。" },
            { "battery", "显示无线鼠标、键盘、耳机的电量（蓝牙、标准 HID、罗技接收器）；读不到的设备显示“不支持读取电量”。" },
        };

        // ===== 同一种挂件加多份（待办 / 倒计时 / 日程 / 快捷启动 / 相册 / 文件夹：都是“几份各写各的独立数据”）=====
        // 它们的 id 是 kind~2、kind~3…；原来那一份仍然叫 kind，和改名之前一样，数据文件一个字都别动。
        internal static readonly string[] Multi = { "todo", "countdown", "schedule", "launcher", "album", "folder" };

        internal static bool IsMulti(string kind) { return Multi.Contains(KindOf(kind)); }
        internal static string KindOf(string id) {
            if (id == null) return null;
            int i = id.IndexOf('~');
            return i < 0 ? id : id.Substring(0, i);
        }
        internal static int NumberOf(string id) {
            int i = id == null ? -1 : id.IndexOf('~');
            int n;
            return (i < 0 || !int.TryParse(id.Substring(i + 1), out n) || n < 2) ? 1 : n;
        }
        internal static string InstanceId(string kind, int n) { return n <= 1 ? kind : kind + "~" + n; }
        // 中心里已经有的这一种挂件，按 1、2、3 的顺序。
        internal static List<string> Instances(string kind) {
            // Joins the enabled list with the saved widget keys; the set removes ids that appear
            // in both before sorting by copy number.
            var ids = new HashSet<string>();
            foreach (string k in (Program.S.ToolWidgets ?? new List<string>()).Concat(Program.S.Widgets.Keys))
                if (KindOf(k) == kind && IsTool(k)) ids.Add(k);
            return ids.OrderBy(NumberOf).ToList();
        }
        // 再加一份：已有的某份还开着的话就用第一个空着的编号，否则复用已有的第一个 id。
        internal static string NewInstanceId(string kind) {
            if (!IsMulti(kind)) return kind;
            var existing = Instances(kind);
            // When no existing copy is switched on, the lowest-numbered one is reused so its data
            // comes back, or the bare kind if there is none.
            if (!existing.Any(On)) return existing.FirstOrDefault() ?? kind;
            for (int n = 1; ; n++) {
                string id = InstanceId(kind, n);
                if (!existing.Contains(id)) return id;
            }
        }
        [ThreadStatic] internal static string Pending;       // 这一份挂件对应中心里的哪个 id（构造函数读它来定数据文件）
        internal static string Titled(string title) {        // 有第 2、3 份时标题后面带个编号，一眼分得清
            // Outside Create, Pending is null, NumberOf gives 1, and the title is returned
            // unchanged.
            int n = NumberOf(Pending);
            return n <= 1 ? title : title + " " + n;
        }
        // 中心的"✕"把第 2、3 份真删掉了，它们的数据文件也要带走；原来那一份（n=1）的文件永远留着。
        internal static void ForgetData(string id) {
            // Copy 1 (the bare kind id) returns here, so its files are never touched.
            if (NumberOf(id) <= 1) return;
            try { string p = Path.Combine(ToolStore.Root, id + ".json"); if (File.Exists(p)) File.Delete(p); } catch { }
            try {  // 相册还有一份"文件夹区"，原来那一份'album'的不删。
                // The folder path is worked out for any id, but the folder is only removed for
                // album copies. Errors in either deletion are swallowed.
                string f = AlbumStore.FolderFor(id);
                if (KindOf(id) == "album" && Directory.Exists(f)) Directory.Delete(f, true);
            } catch { }
            WidgetLook.Prune(id, null);                      // 顺便把这一份的外貌设置也扫掉
        }

        /// <summary>
        /// Compares via KindOf, so numbered ids like "launcher~2" are recognised too.
        /// </summary>
        internal static bool IsTool(string kind) { return Kinds.Any(k => k.Key == KindOf(kind)); }
        internal static bool On(string kind) {
            var l = Program.S.ToolWidgets;
            return l != null && l.Contains(kind);
        }
        /// <summary>
        /// Creates the list on first use, adds without duplicates, and removes every occurrence
        /// when switching off.
        /// </summary>
        internal static void Set(string kind, bool on) {
            if (Program.S.ToolWidgets == null) Program.S.ToolWidgets = new List<string>();
            var l = Program.S.ToolWidgets;
            if (on && !l.Contains(kind)) l.Add(kind);
            if (!on) l.RemoveAll(k => k == kind);
        }

        internal static GlassWindow Create(string id) {
            string kind = KindOf(id);   // 带多份后尾巴上会挂 "~2" / "~3"
            // Unknown kinds return null before Pending is set.
            if (!IsTool(kind)) return null;
            Pending = id;
            // finally clears Pending even when a constructor throws, so a later window built on
            // this thread is not handed a stale id.
            try { return CreateKind(kind); } finally { Pending = null; }
        }
        static GlassWindow CreateKind(string kind) {
            switch (kind) {
                case "todo": return new TodoWindow();
                case "countdown": return new CountdownWindow();
                case "schedule": return new ScheduleWindow();
                case "clipboard": return new ClipboardWindow();
                case "netspeed": return new NetSpeedWindow();
                case "launcher": return new LauncherWindow();
                case "album": return new AlbumWindow();
                case "sunair": return new SunAirWindow();
                case "folder": return new FolderWindow();
                case "battery": return new BatteryWindow();
                default: return null;
            }
        }
    }
}
