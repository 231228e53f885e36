using System;
using System.Collections.Generic;
using ClearDesk;
using Xunit;

namespace ClearDesk.Tests
{
    public class DockTests
    {
        static readonly IntPtr Main = new IntPtr(11), Second = new IntPtr(22), Dialog = new IntPtr(33), Other = new IntPtr(44);
        static IntPtr Owner(IntPtr h) { return h == Dialog ? Main : h; }

        [Fact]
        public void ClickMinimizesTheFrontAppAndBringsForwardOneBehind()
        {
            var windows = new List<IntPtr> { Main, Second };
            IntPtr target;
            // Its owned dialog was in front: the app counts as frontmost, its owner is minimized.
            Assert.Equal(DockClick.Action.Minimize, DockClick.Decide(windows, Second, Dialog, h => false, Owner, out target));
            Assert.Equal(Main, target);
            // Another app was in front: the app's last active window comes forward.
            Assert.Equal(DockClick.Action.Activate, DockClick.Decide(windows, Second, Other, h => false, Owner, out target));
            Assert.Equal(Second, target);
        }

        [Fact]
        public void ClickNeverMinimizesAMinimizedOrVanishedWindowAndSkipsAStalePreferred()
        {
            var windows = new IntPtr[] { Main, Second };
            IntPtr target;
            // The last foreground is already minimized: restore, don't minimize again.
            Assert.Equal(DockClick.Action.Activate, DockClick.Decide(windows, Second, Main, h => h == Main, Owner, out target));
            // A foreground window that has closed since has no owner (zero) and belongs to nobody.
            Assert.Equal(DockClick.Action.Activate, DockClick.Decide(windows, Second, new IntPtr(99), h => false, h => IntPtr.Zero, out target));
            // The remembered window is gone from the group: the foremost one is used.
            Assert.Equal(DockClick.Action.Activate, DockClick.Decide(windows, new IntPtr(77), IntPtr.Zero, h => false, Owner, out target));
            Assert.Equal(Main, target);
        }

        sealed class FakeWindow : IWindowOps
        {
            public bool Exists = true, Visible = true, Iconic, IgnoresSysCommand, RefusesPost;
            public readonly List<string> Calls = new List<string>();
            public bool IsWindow(nint h) => Exists;
            public bool IsVisible(nint h) => Visible;
            public bool IsIconic(nint h) => Iconic;
            public bool SysCommand(nint h, int command)
            {
                Calls.Add("sys:" + command.ToString("X"));
                if (RefusesPost) return false;
                if (!IgnoresSysCommand && command == DockRestorer.SC_RESTORE) Iconic = false;
                return true;
            }
            public bool Show(nint h, int cmd) { Calls.Add("show:" + cmd); if (cmd == 9) Iconic = false; if (cmd == 5) Visible = true; return true; }
            public bool OpenIcon(nint h) { Calls.Add("openicon"); return true; }
            public bool Foreground(nint h) { Calls.Add("fg"); return true; }
        }

        [Fact]
        public void RestoreQueuesSysRestoreThenBringsTheWindowForward()
        {
            var w = new FakeWindow { Iconic = true };
            Assert.Equal(DockRestorer.Result.Restored, DockRestorer.Restore(1, w, ms => { }, null));
            Assert.Equal(new[] { "sys:F120", "fg" }, w.Calls);
        }

        [Fact]
        public void RestoreFallsBackWhenThePostedRestoreIsIgnoredAndReportsWhatFailed()
        {
            // A window that ignores the posted SC_RESTORE is forced with SW_RESTORE + OpenIcon.
            var slow = new FakeWindow { Iconic = true, IgnoresSysCommand = true };
            Assert.Equal(DockRestorer.Result.Restored, DockRestorer.Restore(1, slow, ms => { }, null));
            Assert.Equal(new[] { "sys:F120", "show:9", "openicon", "fg" }, slow.Calls);
            // A hidden tray window is shown first; if showing destroys it, the result is Gone.
            var vanishing = new FakeWindow { Visible = false };
            Assert.Equal(DockRestorer.Result.Gone, DockRestorer.Restore(1, vanishing, ms => vanishing.Exists = false, null));
            // A window that stays hidden is a failure, which makes the Dock launch the app instead.
            var stuck = new FakeWindow { Visible = false };
            var log = new List<string>();
            Assert.Equal(DockRestorer.Result.Failed, DockRestorer.Restore(1, new HiddenForever(stuck), ms => { }, log));
            Assert.Equal("could not restore", log[log.Count - 1]);
            // Minimize falls back to ShowWindow when the message cannot be posted.
            var refusing = new FakeWindow { RefusesPost = true };
            Assert.True(DockRestorer.Minimize(1, refusing));
            Assert.Equal(new[] { "sys:F020", "show:6" }, refusing.Calls);
            Assert.False(DockRestorer.Minimize(1, new FakeWindow { Exists = false }));
        }

        sealed class HiddenForever : IWindowOps
        {
            readonly FakeWindow inner;
            public HiddenForever(FakeWindow w) { inner = w; }
            public bool IsWindow(nint h) => inner.IsWindow(h);
            public bool IsVisible(nint h) => false;
            public bool IsIconic(nint h) => inner.IsIconic(h);
            public bool SysCommand(nint h, int command) => inner.SysCommand(h, command);
            public bool Show(nint h, int cmd) => inner.Show(h, cmd);
            public bool OpenIcon(nint h) => inner.OpenIcon(h);
            public bool Foreground(nint h) => inner.Foreground(h);
        }

        [Fact]
        public void PinMatchesByAncestryButNeverThroughANeutralHost()
        {
            var ancestors = new[] { "/c/tools/launcher.exe", "/c/windows/explorer.exe" };
            Assert.True(DockRestorer.AncestorMatch("/C/Tools/Launcher.exe", ancestors));
            Assert.False(DockRestorer.AncestorMatch("/c/tools/other.exe", ancestors));
            Assert.False(DockRestorer.AncestorMatch("/c/windows/explorer.exe", ancestors));
            Assert.False(DockRestorer.AncestorMatch("", ancestors));
            // Hidden main-window fallback: titled, captioned, unowned, not a tool window, 120x80 or more.
            Assert.True(DockRestorer.IsMainWindowCandidate(0x00C00000L, 0, 0, false, 5, 120, 80));
            Assert.False(DockRestorer.IsMainWindowCandidate(0x00800000L, 0, 0, false, 5, 800, 600));
            Assert.False(DockRestorer.IsMainWindowCandidate(0x00C00000L, 0x80, 0, false, 5, 800, 600));
            Assert.False(DockRestorer.IsMainWindowCandidate(0x00C00000L, 0, 0, false, 5, 119, 600));
        }

        [Fact]
        public void TopTaskbarIconSpansMergeIntoHotZonesAndBadInputMeansTheWholeEdge()
        {
            // Out of order, one span inside another: the gaps of at most 20 close.
            var merged = TopTaskbar.MergeSpans(new List<int[]> { new[] { 1700, 1900 }, new[] { 950, 990 }, new[] { 900, 940 },
                                                                 new[] { 960, 970 } }, 20);
            Assert.Equal(new[] { new[] { 900, 990 }, new[] { 1700, 1900 } }, merged);
            Assert.Null(TopTaskbar.MergeSpans(new List<int[]>(), 20));
            // A taskbar whose icons were never read is hot along the whole edge.
            Assert.True(TopTaskbar.Hot(new IntPtr(12345), 10));
        }

        [Fact]
        public void IconRulesTellHostsBlankPixelsAndTheTileLetter()
        {
            Assert.True(AppIconLogic.IsHostExe(@"C:\Windows\System32\ApplicationFrameHost.exe"));
            Assert.False(AppIconLogic.IsHostExe(@"C:\x\chrome.exe"));
            Assert.False(AppIconLogic.IsHostExe(null));
            // Fully or faintly transparent pixels are blank; one visible pixel is not.
            Assert.True(AppIconLogic.IsBlank(new byte[] { 200, 90, 30, 0, 1, 2, 3, 7 }));
            Assert.False(AppIconLogic.IsBlank(new byte[] { 0, 0, 0, 0, 0, 0, 0, 255 }));
            Assert.Equal("A", AppIconLogic.Letter("  antigravity"));
            Assert.Equal("微", AppIconLogic.Letter("(微信)"));
            Assert.Equal("?", AppIconLogic.Letter(""));
            Assert.Equal("\U0001D49C", AppIconLogic.Letter("\U0001D49C app"));
            // The tile colour depends on the name only, whatever the case.
            Assert.Equal(AppIconLogic.Tone("Anti", 8), AppIconLogic.Tone("ANTI ", 8));
            Assert.InRange(AppIconLogic.Tone(null, 8), 0, 7);
        }
    }
}
