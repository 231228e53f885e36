/*
 * Runs the program's self-tests and reports each outcome through a caller-supplied check callback
 * that takes a pass flag and a description, so one failing check does not stop the later ones.
 * Rules is synchronous and exercises snap maths, command-line parsing, the per-user registry menu
 * and settings serialisation. Run drives live windows asynchronously, using Task.Delay pauses to
 * let layout, timers and autosave settle, and writes PNG snapshots through Render. Run changes
 * shared state in Program.S, the config file and the organizer window, and restores most of it as
 * it goes, so its steps must run in the order written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ClearDesk {
	// Self-tests: pure rules plus live widget checks.
	internal static class V2Tests {
		/// <summary>
		/// Uses a single 1920x1040 work area at the origin with a snap threshold of 8 px
		/// throughout, so every expected position below can be checked by hand against those
		/// numbers.
		/// </summary>
		public static void Rules(Action<bool, string> check) {
			// --- Magnetic snap rules (pure, endpoint level) ---
			var others = new Rect[0];
			// The neighbour array is empty here, so only the work-area edges can attract the frame
			// in the first three cases.
			var area = new Rect[] { new Rect(0, 0, 1920, 1040) };
			SnapResult r;

			// frame edge onto work-area edge draws one guide
			r = MagnetSnap.Snap(new Rect(6, 300, 200, 100), others, area, 8);
			// The left edge at 6 is 6 px from the area's left edge at 0, which is within 8, so X
			// becomes 0. The top (300) and bottom (400) are far from 0 and 1040, so Y stays put.
			check(r.SnappedX && r.X == 0 && !r.SnappedY && r.Y == 300 && r.Guides.Count == 1,
				"magnet: snaps to work-area left edge within threshold and draws one guide");
			// Right edge 1717+200=1917 is 3 px short of 1920, so the frame moves to X = 1920-200 =
			// 1720.
			r = MagnetSnap.Snap(new Rect(1717, 300, 200, 100), others, area, 8);
			check(r.SnappedX && r.X == 1720, "magnet: snaps right edge to work-area right edge");
			// Left 30 and right 230 are both more than 8 px from any area edge, so no snap and no
			// guide.
			r = MagnetSnap.Snap(new Rect(30, 300, 200, 100), others, area, 8);
			check(!r.SnappedX && r.X == 30 && r.Guides.Count == 0, "magnet: free placement beyond threshold is untouched");

			// frame abutting or aligning with another frame
			var neigh = new Rect[] { new Rect(400, 100, 300, 200) };
			// The neighbour spans X 400..700 and is passed with an empty area list. The left edge
			// at 705 is 5 px from the neighbour's right edge at 700, so X becomes 700.
			r = MagnetSnap.Snap(new Rect(705, 150, 200, 100), neigh, others, 8);
			check(r.SnappedX && r.X == neigh[0].Right, "magnet: left edge abuts neighbour's right edge");
			// Left 403 is 3 px from the neighbour's left 400, so the frame aligns there, and the
			// first guide starts at X 400.
			r = MagnetSnap.Snap(new Rect(403, 400, 200, 100), neigh, others, 8);
			check(r.SnappedX && r.X == neigh[0].Left && r.Guides[0].A.X == neigh[0].Left,
				"magnet: aligns left edges with neighbour and guide spans both");
			// Centre 450+100=550 already equals the neighbour centre 400+150=550, while both edges
			// are 50 px off, so the snap comes from centre alignment at distance zero.
			r = MagnetSnap.Snap(new Rect(450, 400, 200, 100), neigh, others, 8);
			check(r.SnappedX && Math.Abs(r.X + 100 - (neigh[0].X + neigh[0].Width / 2)) < 0.001, "magnet: aligns centres");
			// Top 103 is 3 px from the neighbour top 100, while X 1000..1200 is far from 400 and
			// 700, so only Y snaps.
			r = MagnetSnap.Snap(new Rect(1000, 103, 200, 100), neigh, others, 8);
			check(r.SnappedY && r.Y == 100, "magnet: aligns top edges vertically");

			// equal spacing reproducing an existing gap
			var pair = new Rect[] { new Rect(0, 100, 100, 100), new Rect(140, 100, 100, 100) };
			// The pair leaves a 40 px gap (100 to 140). Repeating it after the right frame gives
			// 240+40=280, and 283 is 3 px away, so X becomes 280 with a guide flagged Gap.
			r = MagnetSnap.Snap(new Rect(283, 100, 100, 100), pair, others, 8);
			check(r.SnappedX && r.X == 280 && r.Guides.Any(g => g.Gap), "magnet: equal spacing reproduces an existing 40px gap with gap guides");
			// Same input as above but with threshold 0, so even a 3 px distance does not snap.
			r = MagnetSnap.Snap(new Rect(283, 100, 100, 100), pair, others, 0);
			check(!r.SnappedX, "magnet: zero threshold disables snapping");

			// --- New widget creation ---
			check(WidgetCatalog.Requested(new[] { "--new-widget", "note" }) == "note"
				&& WidgetCatalog.Requested(new[] { "--startup", "--new-widget", "CLOCK" }) == "clock",
				"new-widget argument is parsed case-insensitively");
			// A path-like value, a flag with no value, and a null argument array must all yield
			// null rather than throw.
			check(WidgetCatalog.Requested(new[] { "--new-widget", @"..\evil" }) == null
				&& WidgetCatalog.Requested(new[] { "--new-widget" }) == null
				&& WidgetCatalog.Requested(null) == null,
				"unknown or missing widget kinds are rejected");
			// Requires exactly 19 kinds, note first, and every listed key accepted by IsKnown.
			check(WidgetCatalog.Kinds.Length == 19 && WidgetCatalog.Kinds[0].Key == "note"
				&& WidgetCatalog.Kinds.All(k => WidgetCatalog.IsKnown(k.Key)),
				"widget catalog lists 19 kinds (2.2.5: + 文件夹映射, 设备电量) with 便签 first");

			// --- Desktop 新建组件 menu (per-user shell verb) ---
			var testKey = @"Software\ClearDeskSelfTest\DesktopBackground\Shell\ClearDesk";
			// A path with a space must be wrapped in double quotes, followed by the flag and the
			// kind key.
			check(DesktopMenu.Command(@"C:\A B\ClearDesk.exe", "note") == "\"C:\\A B\\ClearDesk.exe\" --new-widget note", "desktop menu command quotes the exe path");
			// The finally block removes the test tree even if a registry lookup below returns null
			// and throws.
			try {
				DesktopMenu.Register(@"C:\x\ClearDesk.exe", testKey);
				using (var k = Registry.CurrentUser.OpenSubKey(testKey)) {
					// Expects one subkey under shell per catalog kind; the note command lives
					// under the subkey 01note.
					var subs = Registry.CurrentUser.OpenSubKey(testKey + @"\shell").GetSubKeyNames();
					using (var cmd = Registry.CurrentUser.OpenSubKey(testKey + @"\shell\01note\command"))
						check((string)k.GetValue("MUIVerb") == "ClearDesk 新建组件"
							&& k.GetValue("SubCommands") != null
							&& ((string)k.GetValue("Icon")).Contains("ClearDesk.exe")
							&& subs.Length == WidgetCatalog.Kinds.Length
							&& ((string)cmd.GetValue("")).EndsWith("--new-widget note"),
							"desktop menu registers cascading submenu with icon and one command per widget type");
				}
				// Registers again with a different exe path, then checks that the stored command
				// now begins with the new path.
				DesktopMenu.Register(@"C:\y\ClearDesk.exe", testKey);
				using (var k = Registry.CurrentUser.OpenSubKey(testKey + @"\shell\01note\command"))
					check(((string)k.GetValue("")).StartsWith("\"C:\\y\\"), "re-registering replaces the previous exe path");
				DesktopMenu.Unregister(testKey);
				check(!DesktopMenu.IsRegistered(testKey), "desktop menu unregisters cleanly");
			} finally {
				// Deletes the whole self-test root, not only testKey; passing false means no error
				// if it is already gone.
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\ClearDeskSelfTest", false);
			}

			// --- Notes settings round trip ---
			var s = new Settings();
			// A fresh Settings must have magnet and desktop menu on and a non-null Notes list.
			check(s.Magnet && s.DesktopMenu && s.Notes != null, "magnet and desktop-menu default on");
			s.Notes.Add(new BoxData { Text = "第一行\n第二行", NoteColor = "mint", Width = 300, Height = 220 });
			var json = new JavaScriptSerializer().Serialize(s);
			// Round-trips through JavaScriptSerializer, which must keep the embedded newline,
			// colour name and width.
			var back = new JavaScriptSerializer().Deserialize<Settings>(json);
			check(back.Notes.Count == 1 && back.Notes[0].Text == "第一行\n第二行" && back.Notes[0].NoteColor == "mint" && back.Notes[0].Width == 300,
				"notes round-trip text, colour and size");
			// JSON holding only Clock must still leave Notes non-null and Magnet true, so
			// properties missing from older files keep their defaults.
			var old = new JavaScriptSerializer().Deserialize<Settings>("{\"Clock\":true}");
			check(old.Notes != null && old.Magnet, "1.9.x settings without notes load with defaults");
			// Whitespace-only and null text count as empty, so deleting them needs no
			// confirmation.
			check(NoteWindow.NeedsConfirm("x") && !NoteWindow.NeedsConfirm("  \n") && !NoteWindow.NeedsConfirm(null),
				"only non-empty notes ask before deleting");
			check(new Settings().ModernMenu && new Settings().DesktopMenu, "Windows 11 top-level menu visibility defaults on");
			// The action wording is always the opposite of the current state wording.
			check(GlassWindow.LockActionText(false) == "锁定位置" && GlassWindow.LockActionText(true) == "解锁位置"
				&& GlassWindow.LockStateText(true) == "位置已锁定" && GlassWindow.LockStateText(false) == "位置未锁定",
				"lock menu wording reflects state and action");
		}

		// --- contrast helpers and menu header text ---
		static double Lum(Color c) {
			// WCAG sRGB linearisation of one 0..255 channel. For example, 249 becomes 0.976, then
			// ((0.976+0.055)/1.055)^2.4 ≈ 0.947.
			Func<double, double> ch = v => { v /= 255.0; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); };
			// The weights sum to 1, so a grey of 249 has luminance ≈ 0.947.
			return 0.2126 * ch(c.R) + 0.7152 * ch(c.G) + 0.0722 * ch(c.B);
		}
		/// <summary>
		/// WCAG contrast ratio, from 1 to 21. Against the 249 grey, a ratio of at least 4.5 needs a
		/// luminance no higher than about (0.997/4.5)-0.05 ≈ 0.17.
		/// </summary>
		static double Contrast(Color a, Color b) {
			double la = Lum(a), lb = Lum(b);
			return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
		}
		/// <summary>
		/// Joins the TextBlock texts of a StackPanel header with "|". Any other header type,
		/// including a plain string, gives "".
		/// </summary>
		static string HeaderText(MenuItem m) {
			var panel = m.Header as StackPanel;
			return panel != null ? string.Join("|", panel.Children.OfType<TextBlock>().Select(t => t.Text)) : "";
		}
		// Render a view to preview/{name}.png at 96 DPI.
		private static void Render(FrameworkElement element, string name) {
			// Forces a layout pass so that ActualWidth and ActualHeight hold real values before
			// sizing the bitmap.
			element.UpdateLayout();
			int w = (int)Math.Ceiling(element.ActualWidth), h = (int)Math.Ceiling(element.ActualHeight);
			// An element that has not been laid out, such as a closed popup, measures zero, and
			// nothing is written.
			if (w <= 0 || h <= 0) return;
			// At 96 DPI one device-independent unit equals one pixel, so the PNG matches the
			// element size.
			var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
			bmp.Render(element);
			var enc = new PngBitmapEncoder();
			enc.Frames.Add(BitmapFrame.Create(bmp));
			Directory.CreateDirectory(Path.Combine(Program.Base, "preview"));
			// File.Create overwrites any earlier snapshot with the same name.
			using (var f = File.Create(Path.Combine(Program.Base, "preview", name + ".png"))) enc.Save(f);
		}

		// Widget right-click menu lock item: one item, current state + action.
		public static async Task Run(GlassWindow organizer, Action<bool, string> check) {
			// The first check also requires the window to start unlocked, so Run assumes an
			// unlocked organizer.
			bool wasLocked = organizer.IsLocked;
			var lockItem = organizer.TestLockItem;
			check(lockItem != null && HeaderText(lockItem) == "锁定位置|当前：位置未锁定" && !wasLocked,
				"widget menu shows lock action with current state");
			// The menu must be placed and open before it has a visual tree to render; the 250 ms
			// wait lets it appear.
			organizer.ContextMenu.PlacementTarget = organizer;
			organizer.ContextMenu.IsOpen = true;
			await Task.Delay(250);
			// Render failures on the popup are swallowed so the remaining checks still run.
			try { Render(organizer.ContextMenu, "menu-unlocked"); } catch { }
			organizer.ContextMenu.IsOpen = false;
			organizer.SetLocked(true);
			await Task.Delay(200);
			check(organizer.IsLocked && HeaderText(organizer.TestLockItem) == "解锁位置|当前：位置已锁定"
				&& organizer.TestToast != null && organizer.TestToast.Opacity > 0,
				"locking updates menu wording and shows a toast");
			Render(organizer.Content as FrameworkElement, "widget-lock-toast");

			// --- reopen the menu in locked state ---
			organizer.ContextMenu.IsOpen = true;
			await Task.Delay(250);
			try { Render(organizer.ContextMenu, "menu-locked"); } catch { }
			organizer.ContextMenu.IsOpen = false;
			// By now about 2.15 s have passed since locking (200+250+1700 ms), longer than the
			// toast's expected lifetime.
			await Task.Delay(1700);
			check(organizer.TestToast == null, "toast removes itself after ~1.5 s");
			organizer.SetLocked(false);
			await Task.Delay(50);
			check(!organizer.IsLocked, "unlock restores free movement");
			// The item tagged "new" must hold one child per catalog kind.
			check(organizer.ContextMenu.Items.OfType<MenuItem>().Any(m =>
				object.Equals(m.Tag, "new") && m.Items.Count == WidgetCatalog.Kinds.Length),
				"widget menu offers 新建组件 with every widget type");

			// new notes
			int before = Program.S.Notes.Count;
			var created = (NoteWindow)Program.NewWidget("note", PlaceMode.Default, false);
			await Task.Delay(300);
			// Creating a note must add exactly one entry to Program.S.Notes and show the window.
			check(created != null && created.IsVisible && Program.S.Notes.Count == before + 1,
				"新建组件 → 便签 opens a new note window");
			created.TestBox.Text = "买牛奶\n周五交报告";
			// Waits past the autosave debounce, then reads the config file from disk, so the check
			// proves the text was written rather than only held in memory.
			await Task.Delay(900);   // debounced autosave
			var afterTyping = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Program.Config));
			check(afterTyping.Notes.Any(n => n.Text == "买牛奶\n周五交报告"), "note text autosaves to settings");
			created.SetColor("sky");
			Render((FrameworkElement)created.Content, "note");
			var second = (NoteWindow)Program.NewWidget("note", PlaceMode.Default, false);
			await Task.Delay(200);
			// The two notes must own separate data objects, not share one instance.
			check(Program.S.Notes.Count == before + 2 && !ReferenceEquals(second.Data, created.Data),
				"multiple notes are independent instances");
			// The second note is still empty, so Delete returns true without asking and the count
			// drops back by one.
			check(second.Delete(true) && Program.S.Notes.Count == before + 1,
				"empty note deletes without confirmation");
			created.Close();                                   // closing the window keeps the note (it is saved for restart), only 删除便签 removes it
			await Task.Delay(100);
			check(Program.S.Notes.Count == before + 1, "closing the window keeps the note (persisted for restart)");
			// After the second note is deleted, the last stored note is the first one, so
			// reopening it must bring back its text and the sky colour.
			var reopened = new NoteWindow(Program.S.Notes.Last()); reopened.Show(); await Task.Delay(200);
			check(reopened.TestBox.Text == "买牛奶\n周五交报告" && reopened.Data.NoteColor == "sky",
				"note restores text and colour");
			reopened.Delete(false);
			// Deleting the reopened note returns the note count to its value before this section.
			check(Program.S.Notes.Count == before, "删除便签 removes it from settings");

			// clock: create-on-demand path
			var clockState = Program.S.Clock;
			var clock = Program.NewWidget("clock", PlaceMode.Default, false);
			await Task.Delay(200);
			check(clock is ClockWindow && Program.S.Clock, "新建组件 → 时钟 enables and shows the clock");
			var second2 = Program.NewWidget("clock", PlaceMode.Default, false);
			// A second request for the clock must return the same window object.
			check(ReferenceEquals(second2, clock), "creating an existing singleton widget reveals it instead of duplicating");
			clock.Close();
			Program.S.Clock = clockState;

			// live drag: other widgets hidden, so only the work area attracts
			var others = Program.OpenWindows.Where(w => !ReferenceEquals(w, organizer) && w.IsVisible).ToList();
			foreach (var o in others) o.Hide();
			organizer.Left = 300; organizer.Top = 300;
			var area = SystemParameters.WorkArea;
			var previousMagnet = Program.S.Magnet;
			Program.S.Magnet = true;
			// Sets the private drag offset to (10,10) by reflection. The pointer at area.Left+15
			// then puts the frame at area.Left+5, which is 5 px from the edge and snaps to
			// area.Left.
			typeof(GlassWindow).GetField("dragOffset", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.SetValue(organizer, new Vector(10, 10));
			organizer.DragTo(new Point(area.Left + 15, 310), false);
			check(Math.Abs(organizer.Left - area.Left) < 0.5 && GuideOverlay.VisibleCount >= 1,
				"dragging near the work-area edge snaps and shows a guide line");
			// With the Alt flag set, the frame stays at area.Left+5 and all guides are hidden.
			organizer.DragTo(new Point(area.Left + 15, 310), true);   // Alt held → free
			check(Math.Abs(organizer.Left - (area.Left + 5)) < 0.5 && GuideOverlay.VisibleCount == 0,
				"holding Alt places freely without guides");
			Program.S.Magnet = false;
			organizer.DragTo(new Point(area.Left + 15, 310), false);
			check(Math.Abs(organizer.Left - (area.Left + 5)) < 0.5, "磁吸对齐 off disables snapping");
			// Restores the user's magnet setting and hides any leftover guides before moving the
			// window back.
			Program.S.Magnet = previousMagnet; GuideOverlay.Hide();
			organizer.Left = 20; organizer.Top = 20;
			foreach (var o in others) o.Show();

			// top-level menu status and menu styling
			check(ModernMenu.Status(null) == ModernMenu.State.Off && ModernMenu.Status(Program.Base + "\\") == ModernMenu.State.On
				&& ModernMenu.Status(@"D:\elsewhere\ClearDesk") == ModernMenu.State.Moved && ModernMenu.Status("") == ModernMenu.State.Moved,
				"top-level menu status distinguishes off / on / moved folder");
			check(ModernMenu.StatusText(ModernMenu.State.Off).Contains("显示更多选项")
				&& ModernMenu.StatusText(ModernMenu.State.On).StartsWith("已启用"),
				"top-level menu status text");
			check(MenuTheme.GlyphFor("新建组件") != null && MenuTheme.GlyphFor("发送至桌面收纳") != null
				&& MenuTheme.GlyphFor("随便") == null, "known commands get Fluent icons");
			MenuTheme.Decorate(organizer.ContextMenu);
			// Every string-headed item that has a known glyph must have received an icon from
			// Decorate.
			check(organizer.ContextMenu.Items.OfType<MenuItem>().Where(m => m.Header is string).All(m => m.Icon != null || MenuTheme.GlyphFor((string)m.Header) == null)
				&& organizer.TestLockItem.Icon != null,
				"widget menu items carry line icons");
			// The second TextBlock in the lock header is the state line, and its brush is tested
			// against the 249 grey menu background.
			var stateBrush = (SolidColorBrush)((TextBlock)((StackPanel)organizer.TestLockItem.Header).Children[1]).Foreground;
			check(Contrast(stateBrush.Color, Color.FromRgb(249, 249, 249)) >= 4.5, "lock-state line keeps >=4.5:1 contrast on the light menu");
			organizer.SetLocked(true);
			stateBrush = (SolidColorBrush)((TextBlock)((StackPanel)organizer.TestLockItem.Header).Children[1]).Foreground;
			check(Contrast(stateBrush.Color, Color.FromRgb(249, 249, 249)) >= 4.5, "amber locked-state line keeps >=4.5:1 contrast on the light menu");
			organizer.SetLocked(false);

			// Dock send menu: target list + "新建收纳格并添加"
			string sample = Path.Combine(Path.GetTempPath(), "cd-send-" + Guid.NewGuid().ToString("N") + ".txt");
			File.WriteAllText(sample, "x");
			try {
				var sendItem = DockWindow.SendMenu(sample);
				// Raising SubmenuOpened before counting lets the submenu build its items first.
				sendItem.RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent, sendItem));
				check(sendItem.Items.OfType<MenuItem>().Count() == Program.S.Boxes.Count + 1
					&& object.Equals(sendItem.Items.OfType<MenuItem>().Last().Header, "新建收纳格并添加"),
					"Dock 发送至桌面收纳 lists every organizer plus a new one");
				var first = Program.S.Boxes[0];
				// Clicking the first target must add the file path to the first organizer's items.
				sendItem.Items.OfType<MenuItem>().First().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
				check(first.Items.Contains(sample), "Dock send adds a reference to the chosen organizer");
				// Removes the test reference and saves, so the config is left without it.
				first.Items.Remove(sample); Program.Save();
			} finally {
				File.Delete(sample);
			}


			// --- launchpad glass window background ---
			var lpState = Program.Widget("launchpad", 0, 0, 880, 520);
			var lpOldMaterial = lpState.Material; lpState.Material = "liquid";
			var pad = new LaunchpadWindow();
			pad.Show(); await Task.Delay(500);
			var mats = (MenuItem)pad.ContextMenu.Items[0];
			check(object.Equals(mats.Header, "材质设置") && object.Equals(((MenuItem)mats.Items[0]).Header, "玻璃 · 实时清透") && object.Equals(((MenuItem)mats.Items[1]).Header, "磨砂 · 实时模糊"), "launchpad background menu offers both materials");
			// The liquid material must run without the live-frost backdrop.
			check(pad.CurrentMaterial == "liquid" && !pad.TestLiveFrost, "launchpad glass has no backdrop window");
			var launchpadMenuHeaders = pad.ContextMenu.Items.OfType<MenuItem>().Select(m => m.Header as string).ToList();
			check(launchpadMenuHeaders.SequenceEqual(new[] { "材质设置", "添加到启动台…", "恢复已移除的项目", "打开设置" }),
				"launchpad menu keeps only 材质设置 / 添加 / 恢复已移除的项目 (2.2.9) / 打开设置 (no widget items): "
				+ string.Join(",", launchpadMenuHeaders));
			Render((FrameworkElement)pad.Content, "launchpad-glass");
			pad.TestMaterial2("frosted"); await Task.Delay(300);
			check(pad.CurrentMaterial == "frosted" && lpState.Material == "frosted" && lpState.MaterialSelected, "launchpad material persists in settings");
			// Frosted mode needs a real, visible backdrop window handle.
			check(pad.TestLiveFrost && pad.TestBackdropHandle != IntPtr.Zero && Native.IsWindowVisible(pad.TestBackdropHandle), "launchpad frosted uses a live compositor blur placed behind it");
			// Checkmarks are set when the submenu opens, so the event is raised before they are
			// read.
			mats.RaiseEvent(new RoutedEventArgs(MenuItem.SubmenuOpenedEvent));
			check(((MenuItem)mats.Items[1]).IsChecked && !((MenuItem)mats.Items[0]).IsChecked, "launchpad material submenu shows a checkmark on the current material");
			Render((FrameworkElement)pad.Content, "launchpad-frosted");
			pad.Close(); await Task.Delay(200);
			var pad2 = new LaunchpadWindow(); bool preparedHidden = false;
			// SourceInitialized fires inside Show before the first paint, so the handler captures
			// whether the backdrop already exists with opacity 0.
			pad2.SourceInitialized += (a, b) => { preparedHidden = pad2.TestLiveFrost && pad2.TestBackdropOpacity == 0; };
			pad2.Show();
			check(preparedHidden, "frosted backdrop is prepared, fully transparent, before the launchpad is first painted");
			await Task.Delay(400);
			check(pad2.CurrentMaterial == "frosted" && pad2.TestLiveFrost, "reopened launchpad keeps frosted material");
			// After the 400 ms wait the backdrop must have reached full opacity.
			check(pad2.TestBackdropOpacity == 1, "frosted backdrop fades in together with the content");
			var pad2Handle = pad2.TestBackdropHandle; pad2.Close(); await Task.Delay(200);
			// After closing, the backdrop handle must either be zero or point to a window that is
			// no longer visible.
			check(pad2Handle == IntPtr.Zero || !Native.IsWindowVisible(pad2Handle), "closing launchpad releases its backdrop window");
			// Restores the launchpad material saved at the start of this section.
			lpState.Material = lpOldMaterial;
		}
	}
}
