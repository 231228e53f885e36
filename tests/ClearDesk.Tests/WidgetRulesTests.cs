using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using ClearDesk;
using Microsoft.Win32;
using Xunit;

namespace ClearDesk.Tests
{
    [Collection("Statics")]
    public class WidgetRulesTests
    {
        [Fact]
        public void FolderWidgetRulesOfTheInAppSuitesPass()
        {
            var failed = new List<string>();
            int checks = 0;
            Action<bool, string> check = (ok, what) => { checks++; if (!ok) failed.Add(what); };
            V226Tests.Rules(check); V227Tests.Rules(check); V228Tests.Rules(check);
            Assert.Empty(failed);
            Assert.True(checks >= 16, checks + " checks");
        }

        [Fact]
        public void NewWidgetLandsAtTheRecentRightClickSnappedAndKeptOnItsScreen()
        {
            // The recent click's recorded pixels → DIPs at 150 % (ToDip) → Compute with and without snap.
            var screens = new[] { new Rect(0, 0, 1280, 760), new Rect(1280, 0, 1280, 760) };
            var size = new Size(300, 200);
            long now = WidgetPlacement.NowMs();
            WidgetPlacement.Record(1800, 600, now - 1000);
            try
            {
                int x, y;
                Assert.True(WidgetPlacement.TryRecent(now, out x, out y));
                Point p = WidgetPlacement.ToDip(x, y, 1.5, 1.5);   // (1200, 400) on the first screen
                var neighbour = new[] { new Rect(700, 100, 200, 200) };
                // Clamped inside the first screen (x ≤ 980), then pulled 2 px onto the neighbour's top.
                Assert.Equal(new Point(980, 100), WidgetPlacement.Compute(new Point(p.X, 98), size, screens, neighbour, screens, true, false));
                Assert.Equal(new Point(980, 400), WidgetPlacement.Compute(p, size, screens, neighbour, screens, false, false));

                // Older than 30 s, "recorded" after now, or forgotten: not used.
                Assert.False(WidgetPlacement.TryRecent(now + WidgetPlacement.RecentMs, out x, out y));
                Assert.False(WidgetPlacement.TryRecent(now - 2000, out x, out y));
                WidgetPlacement.Forget();
                Assert.False(WidgetPlacement.TryRecent(now, out x, out y));
            }
            finally { WidgetPlacement.Forget(); }

            // Off-screen → nearest screen; none known → 1920×1080; too big → pinned to the corner.
            Assert.Equal(screens[1], WidgetPlacement.AreaFor(new Point(3000, 900), screens));
            Assert.Equal(new Point(1500, 0), WidgetPlacement.Place(new Point(1800, 5), new Size(420, 1200), new Rect[0], false));
            Assert.Equal(new Point(1280, 0), WidgetPlacement.Place(new Point(2000, 300), new Size(1500, 900), screens, true));
        }

        [Fact]
        public void DesktopMenuOffersEveryKindAndItsCommandOpensThatKind()
        {
            // The registered cascade's commands come back through Program's --new-widget parse.
            string parent = @"Software\ClearDeskTests-" + Guid.NewGuid().ToString("N");
            string root = parent + @"\Shell\ClearDesk", exe = "/opt/Clear Desk/ClearDesk.exe";
            try
            {
                DesktopMenu.Register(exe, root);
                var opened = new List<string>();
                using (var shell = Registry.CurrentUser.OpenSubKey(root + @"\shell"))
                    foreach (string sub in shell.GetSubKeyNames().OrderBy(n => n))
                        using (var cmd = shell.OpenSubKey(sub + @"\command"))
                        {
                            string line = (string)cmd.GetValue("");
                            Assert.StartsWith("\"" + exe + "\" ", line);
                            opened.Add(WidgetCatalog.Requested(line.Substring(exe.Length + 3).Split(' ')));
                        }
                Assert.Equal(WidgetCatalog.Kinds.Select(k => k.Key), opened);
                Assert.Equal(19, opened.Count);
                Assert.Equal("note", opened[0]);
                DesktopMenu.Unregister(root);
                Assert.False(DesktopMenu.IsRegistered(root));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(parent, false); }

            Assert.Equal("clock", WidgetCatalog.Requested(new[] { "--startup", "--new-widget", " CLOCK " }));
            foreach (var args in new[] { new[] { "--new-widget", @"..\note" }, new[] { "--new-widget", "toaster" }, new[] { "--new-widget" }, new[] { "note" }, null })
                Assert.Null(WidgetCatalog.Requested(args));
        }

        [Fact]
        public void ClipboardHistoryKeepsEachCopyOnceAndPinnedOnesOutlastTheCap()
        {
            var t = new DateTime(2026, 10, 25, 9, 0, 0);
            var h = new ClipboardHistory { MaxText = 3, MaxChars = 10, MaxTotalImageBytes = 10 };
            foreach (var s in new[] { "a", "b", "a" }) Assert.True(h.AddText(s, t));
            Assert.Equal(new[] { "a", "b" }, h.Items.Select(i => i.Text));
            h.TogglePin(h.Items[1]);
            foreach (var s in new[] { "c", "d", "e" }) h.AddText(s, t);
            // "a" is the oldest unpinned text and goes; pinned "b" is not counted and stays first.
            Assert.Equal(new[] { "b", "e", "d", "c" }, h.Ordered().Select(i => i.Text));
            Assert.False(h.AddText("   ", t) || h.AddText("12345678901", t));

            // Images: the same picture twice is one entry; the total byte cap drops the oldest.
            h.AddImage(new byte[6], t); h.AddImage(new byte[6], t);
            Assert.Single(h.Items, i => i.Kind == "image");
            h.AddImage(new byte[] { 1, 2, 3, 4, 5, 6 }, t);
            Assert.Single(h.Items, i => i.Kind == "image");
            Assert.Equal(1, h.Items.First(i => i.Kind == "image").Png[0]);
            h.Paused = true;
            Assert.False(h.AddText("f", t));

            // Saved history: text only, pins kept (pinned first); an unreadable blob leaves it empty, not broken.
            var back = new ClipboardHistory();
            back.Unprotect(h.Protect());
            Assert.Equal(new[] { "b", "e", "d", "c" }, back.Ordered().Select(i => i.Text));
            var bad = new ClipboardHistory();
            bad.Unprotect("not a blob");
            Assert.Empty(bad.Items);
        }

        [Fact]
        public void SensitiveCopiesAreNotRecorded()
        {
            Func<string, object> boom = f => { throw new InvalidOperationException(); };
            Assert.True(ClipboardHistory.ShouldSkip(new[] { "clipboard viewer ignore" }, boom, null));
            Assert.True(ClipboardHistory.ShouldSkip(new[] { "CanIncludeInClipboardHistory" }, f => new MemoryStream(new byte[4]), ""));
            Assert.True(ClipboardHistory.ShouldSkip(new[] { "CanUploadToCloudClipboard" }, f => 0, ""));
            Assert.False(ClipboardHistory.ShouldSkip(new[] { "CanIncludeInClipboardHistory" }, f => new MemoryStream(new byte[] { 1, 0, 0, 0 }), ""));
            Assert.False(ClipboardHistory.ShouldSkip(new[] { "CanIncludeInClipboardHistory" }, boom, "notepad.exe"));
            Assert.True(ClipboardHistory.ShouldSkip(null, null, @"C:\Program Files\KeePassXC\KeePassXC.exe"));
            Assert.True(ClipboardHistory.ShouldSkip(new string[0], null, "Bitwarden.exe"));
        }

        [Fact]
        public void NetMeterCountsTodaysTrafficAcrossWrapsResetsAndMidnight()
        {
            var m = new NetMeter();
            var t = new DateTime(2026, 10, 25, 23, 59, 0);
            m.Restore(new NetData { Date = "2026-10-25", Down = 1000, Up = -5 }, t);
            Assert.Equal(new[] { 1000L, 0 }, new[] { m.TodayDown, m.TodayUp });
            m.Update(t, 4294967000, 100);                 // baseline only
            m.Update(t.AddSeconds(2), 500, 300);          // 32-bit wrap: 796 bytes in 2 s
            Assert.Equal(new[] { 398.0, 1796 }, new[] { m.DownSpeed, m.TodayDown });
            m.Update(t.AddSeconds(2.05), 1000, 300);      // 0.05 s counts as 0.2 s
            Assert.Equal(2500, m.DownSpeed);
            m.Update(t.AddSeconds(3), 100, 300);          // drop from a low value = counter reset
            Assert.Equal(2396, m.TodayDown);
            m.Update(t.AddSeconds(61), 200, 400);         // past midnight: today starts afresh
            m.Restore(new NetData { Date = "2026-10-25", Down = 9 }, t.AddSeconds(61));   // yesterday's save is ignored
            Assert.Equal(new[] { 100L, 100 }, new[] { m.TodayDown, m.TodayUp });
            Assert.Equal("2026-10-26", m.Snapshot().Date);
            for (int i = 0; i < 70; i++) m.Update(t.AddSeconds(62 + i), 300 + i, 400);
            Assert.Equal(NetMeter.History, m.Down.Count);
            Assert.Equal(new[] { "999 B/s", "1.0 KB/s", "1.00 MB/s", "1.00 GB" },
                new[] { NetMeter.Speed(999), NetMeter.Speed(1000), NetMeter.Speed(1048576), NetMeter.Bytes(1L << 30) });
            Assert.True(NetSource.Counts("Intel Ethernet", "以太网", NetworkInterfaceType.Ethernet, OperationalStatus.Up));
            Assert.False(NetSource.Counts("WireGuard Tunnel", "wg0", NetworkInterfaceType.Ethernet, OperationalStatus.Up));
            Assert.False(NetSource.Counts("Intel Ethernet", "以太网", NetworkInterfaceType.Ethernet, OperationalStatus.Down));
        }
    }
}
