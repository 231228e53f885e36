using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    public class Widgets2Tests
    {
        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "cd-w2-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void QuickControlsRulesOfTheInAppSuitePass()
        {
            var failed = new List<string>();
            V204Tests.Rules((ok, what) => { if (!ok) failed.Add(what); });
            Assert.Empty(failed);
        }

        [Fact]
        public void QuickControlsClampOutOfRangeSignalAndExplainDisabledRadios()
        {
            Assert.Equal("Home · 5/5", QuickLogic.WifiText(RadioView.On, true, "Home", 7));
            Assert.Equal("信号 0/5", QuickLogic.SignalText(-2));
            Assert.Equal("\uE701", QuickLogic.WifiGlyph(false, 5));
            Assert.Equal("读取中…", QuickLogic.WifiText(RadioView.Loading, false));
            Assert.Contains("禁用", QuickLogic.BluetoothText(RadioView.Disabled, 3));
        }

        [Fact]
        public void LauncherAddsDroppedPathsAndTypedUrlsOnce()
        {
            var data = new LauncherData();
            Assert.NotNull(LauncherLogic.Add(data, "\"/tmp/a.txt\""));
            Assert.Null(LauncherLogic.Add(data, "/TMP/A.TXT"));
            string url = LauncherLogic.NormalizeUrl("www.example.com");
            Assert.Equal("https://www.example.com/", url);
            Assert.Equal("example.com", LauncherLogic.Add(data, url).Name);
            Assert.Null(LauncherLogic.NormalizeUrl("two words"));
            Assert.Equal(2, data.Items.Count);
        }

        [Fact]
        public void AlbumPlaysEveryPictureOfAFolderOncePerCycle()
        {
            string dir = TempDir();
            try
            {
                foreach (var n in new[] { "b.png", "a.JPG", "c.jpeg", "notes.txt" }) File.WriteAllText(Path.Combine(dir, n), "x");
                var files = AlbumLogic.Enumerate(new[] { dir }, false, 2000, new[] { Path.Combine(dir, "c.jpeg") });
                Assert.Equal(new[] { "a.JPG", "b.png" }, files.Select(Path.GetFileName).ToArray());
                var list = new AlbumLogic.Playlist(5, true, new Random(7));
                var cycle = Enumerable.Range(0, 5).Select(i => list.Next()).ToList();
                Assert.Equal(Enumerable.Range(0, 5), cycle.OrderBy(i => i));
                Assert.NotEqual(cycle[4], list.Next());
                Assert.Equal(-1, new AlbumLogic.Playlist(0, true, null).Next());
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FolderListsSubfoldersFirstAndHidesShortcutExtensions()
        {
            string dir = TempDir();
            try
            {
                // One entry of each kind: Mono cannot call the shell's StrCmpLogicalW that orders two of a kind.
                File.WriteAllText(Path.Combine(dir, "App.lnk"), "x");
                Directory.CreateDirectory(Path.Combine(dir, "zeta"));
                int total; string error;
                var items = FolderLogic.List(dir, false, out total, out error);
                Assert.Null(error);
                Assert.Equal(2, total);
                Assert.Equal(new[] { "zeta", "App" }, items.Select(i => i.Name).ToArray());
                Assert.EndsWith("App.lnk", items[1].Path);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FolderThatIsGoneGivesAMessageNotAnException()
        {
            int total; string error;
            var items = FolderLogic.List(Path.Combine(Path.GetTempPath(), "cd-w2-missing-" + Guid.NewGuid().ToString("N")), false, out total, out error);
            Assert.Empty(items);
            Assert.Equal(0, total);
            Assert.Contains("不存在", error);
        }

        [Fact]
        public void HidBatteryValuesAndHidppRepliesBecomeReadings()
        {
            Assert.Equal(50, DeviceBattery.HidPercent(128, 8, 0, -1));    // 0..255 stored as -1
            Assert.Null(DeviceBattery.HidPercent(101, 8, 0, 100));
            var u = new BatteryReading();
            DeviceBattery.ApplyUnified(new byte[] { 0x0F, 0x01 }, new byte[] { 0, 0x04, 1 }, u);  // no percent support
            Assert.True(u.Percent == null && u.Level == "好" && u.Charging == true);
            var s = new BatteryReading();
            DeviceBattery.ApplyLevelStatus(new byte[] { 35, 20, 0 }, s);
            Assert.True(s.Percent == 35 && s.Charging == false);
            string error;
            Assert.Equal(-1, DeviceBattery.HidppMatch(new byte[] { 0x10, 2, 0x8F, 0, 0x0B, 0x09, 0 }, 2, 0, 0x0B, out error));
            Assert.Equal("设备未连接或在休眠", error);
        }

        [Fact]
        public void OrganizerRefusesNamesWindowsCannotCreate()
        {
            foreach (var bad in new[] { "../escape.txt", "CON.txt", "lpt1", "bad.", "a:b", "", "a\tb" })
                Assert.False(OrganizerFiles.ValidName(bad), bad);
            foreach (var good in new[] { "新建文本文档.txt", "CONSOLE.md", "a (2).txt" })
                Assert.True(OrganizerFiles.ValidName(good), good);
        }
    }
}
