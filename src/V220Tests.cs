/*
 * Checks the Dock's window minimize and restore helper, first against a scripted fake window and
 * then against a real WPF window. Rules runs the synchronous cases. Each case builds a fresh
 * FakeWindow, calls DockRestorer.Restore or Minimize, and asserts on the returned result, the
 * fake's state flags and its recorded call log. Rules also checks the main-window and
 * ancestor-path predicates. Run repeats minimize and restore on a live window through
 * WinOps.Instance. Both methods report through the caller's check delegate and then chain into the
 * later test classes in a fixed sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using ClearDesk.Monitor;

namespace ClearDesk
{
    // Tests for the Dock's minimize / restore of any window, elevated ones included.
    // The logic in DockRestorer is abstracted behind IWindowOps so it is testable here
    // (WinOps is the production implementation).
    internal static class V220Tests
    {
        /// <summary>
        /// The fake ignores the handle argument, so any nonzero value works here.
        /// </summary>
        private static readonly IntPtr W = new IntPtr(0x1234);

        /// <summary>
        /// Stands in for a window whose state changes only through the calls the restorer makes.
        /// Each call is logged as a string ("sys:" plus the command in hex, "show:" plus the
        /// decimal command, "openicon", "fg"), so tests can assert on order. Elevated makes Show
        /// and OpenIcon refuse, while SysCommand depends only on SysCommandWorks.
        /// </summary>
        private sealed class FakeWindow : IWindowOps
        {
            public bool Exists = true;
            /// <summary>
            /// The defaults describe a visible, minimized window, which is the usual restore case.
            /// </summary>
            public bool Visible = true, Iconic = true;
            public bool Elevated;
            public bool SysCommandWorks = true;
            public List<string> Calls = new List<string>();
            public bool Foregrounded;

            public bool IsWindow(IntPtr h) { return Exists; }
            public bool IsVisible(IntPtr h) { return Visible; }
            public bool IsIconic(IntPtr h) { return Iconic; }
            public bool SysCommand(IntPtr h, int c)
            {
                Calls.Add("sys:" + c.ToString("X"));
                if (!SysCommandWorks) return false;
                // A restore command clears Iconic only for a visible window, so a hidden tray
                // window stays hidden until Show is called.
                if (c == DockRestorer.SC_RESTORE && Visible) Iconic = false;
                if (c == DockRestorer.SC_MINIMIZE) Iconic = true;
                return true;
            }
            public bool Show(IntPtr h, int cmd)
            {
                Calls.Add("show:" + cmd);
                if (Elevated) return false; // ShowWindow / OpenIcon / SW_RESTORE fail cross-integrity
                if (cmd == Native.SW_SHOW) Visible = true;
                if (cmd == Native.SW_RESTORE) Iconic = false;
                if (cmd == Native.SW_MINIMIZE) Iconic = true;
                return true;
            }
            public bool OpenIcon(IntPtr h)
            {
                Calls.Add("openicon");
                if (Elevated) return false;
                Iconic = false;
                return true;
            }
            public bool Foreground(IntPtr h)
            {
                Calls.Add("fg");
                // Foreground always succeeds, even when Elevated is set, so every successful path
                // can be checked for the foreground step.
                Foregrounded = true;
                return true;
            }
        }

        /// <summary>
        /// Passed as the restorer's sleep callback so the fake cases run without delay; Run passes
        /// Thread.Sleep instead.
        /// </summary>
        private static void NoSleep(int ms) { }

        internal static void Rules(Action<bool, string> check)
        {
            // Minimized elevated app: ShowWindow refuses, SC_RESTORE does the job → window brought back up.
            var fake = new FakeWindow { Elevated = true };
            var diag = new List<string>();
            // A diagnostics list is supplied here, while the other cases pass null.
            var result = DockRestorer.Restore(W, fake, NoSleep, diag);
            // First() proves the system-command restore was tried before any Show or OpenIcon
            // call.
            check(result == DockRestorer.Result.Restored
                  && !fake.Iconic && fake.Foregrounded
                  && fake.Calls.First() == "sys:F120",
                  "dock restore: a minimized elevated app (ShowWindow refused) is restored through WM_SYSCOMMAND SC_RESTORE and brought forward");
            check(!fake.Calls.Contains("show:9"),
                  "dock restore: no ShowWindow attempt is needed when SC_RESTORE worked");

            // When the app ignores SC_RESTORE, the old ShowWindow/OpenIcon fallback still kicks in.
            fake = new FakeWindow { Elevated = false, SysCommandWorks = false };
            // With SysCommandWorks false the command is still logged but Iconic stays set, which
            // forces the fallback path.
            result = DockRestorer.Restore(W, fake, NoSleep, null);
            check(result == DockRestorer.Result.Restored && fake.Calls.Contains("show:9") && fake.Foregrounded,
                  "dock restore: when the app ignores SC_RESTORE the ShowWindow / OpenIcon fallback restores it");

            // Nothing works → Failed (the Dock then starts the app fresh).
            fake = new FakeWindow { Elevated = true, SysCommandWorks = false };
            // Elevated plus failing system commands means every state-changing call is refused, so
            // Iconic never clears.
            result = DockRestorer.Restore(W, fake, NoSleep, null);
            check(result == DockRestorer.Result.Failed,
                  "dock restore: when nothing works the result is Failed (the Dock then starts the app again)");

            // A window that no longer exists.
            fake = new FakeWindow { Exists = false };
            // Exists false makes IsWindow report false.
            check(DockRestorer.Restore(W, fake, NoSleep, null) == DockRestorer.Result.Gone,
                  "dock restore: a window that vanished reports Gone");

            // Tray app: hidden window that is no longer iconic.
            fake = new FakeWindow { Visible = false, Iconic = false };
            // Here a restore command changes nothing because Iconic is already false. Visible can
            // only become true through a Show call, and the test expects that Show to be the very
            // first call.
            result = DockRestorer.Restore(W, fake, NoSleep, null);
            check(result == DockRestorer.Result.Restored && fake.Visible && fake.Calls.First() == "show:5",
                  "dock restore: a tray app's hidden window is shown again");
            // Elevated tray app: ShowWindow refuses → Failed so that the Dock relaunches it.
            fake = new FakeWindow { Visible = false, Iconic = false, Elevated = true };
            // Elevated makes Show refuse, so Visible stays false.
            check(DockRestorer.Restore(W, fake, NoSleep, null) == DockRestorer.Result.Failed,
                  "dock restore: an elevated tray app cannot be shown from here → Failed so that the Dock relaunches it");

            // Dock minimize of an elevated window: SC_MINIMIZE works where the old ShowWindow failed.
            fake = new FakeWindow { Iconic = false, Elevated = true };
            // The fake's SysCommand sets Iconic on a minimize command whatever the visibility or
            // elevation.
            check(DockRestorer.Minimize(W, fake) && fake.Iconic && fake.Calls[0] == "sys:F020",
                  "dock minimize: elevated windows are minimized through SC_MINIMIZE");
            // With the system command failing, Iconic can only become true through Show, which the
            // non-elevated fake allows.
            fake = new FakeWindow { Iconic = false, SysCommandWorks = false };
            check(DockRestorer.Minimize(W, fake) && fake.Calls.Contains("show:6") && fake.Iconic,
                  "dock minimize: falls back to ShowWindow");

            // Tray-window ownership evidence: the real main window of tray apps.
            check(DockRestorer.IsMainWindowCandidate(0xCA0000, 0x100, IntPtr.Zero, false, 6, 900, 600),
                  "tray app: a hidden captioned window of normal size is a main window");
            // Each case below starts from the accepted argument set above and varies the property
            // its message names.
            check(!DockRestorer.IsMainWindowCandidate(0xCA0000, 0x100, IntPtr.Zero, true, 6, 900, 600),
                  "tray app: a visible window is not treated as hidden");
            check(!DockRestorer.IsMainWindowCandidate(0x8C000000L, 0, IntPtr.Zero, false, 14, 900, 600),
                  "tray app: IME / helper windows without a caption are ignored");
            check(!DockRestorer.IsMainWindowCandidate(0xCA0000, Native.WS_EX_TOOLWINDOW, IntPtr.Zero, false, 6, 900, 600),
                  "tray app: tool windows are ignored");
            check(!DockRestorer.IsMainWindowCandidate(0xCA0000, 0, (IntPtr)5, false, 6, 900, 600),
                  "tray app: owned windows (dialogs) are ignored");
            // Sizes of 20 by 20 against 900 by 600 place the size threshold somewhere in between;
            // a zero in the fifth argument is the untitled case.
            check(!DockRestorer.IsMainWindowCandidate(0xCA0000, 0, IntPtr.Zero, false, 0, 900, 600)
                  && !DockRestorer.IsMainWindowCandidate(0xCA0000, 0, IntPtr.Zero, false, 6, 20, 20),
                  "tray app: untitled or tiny windows are ignored");

            // Launcher path match for grouping (exe basename differs → ancestor check).
            const string riotClient = @"c:\riot games\riot client\riotclientservices.exe";
            const string leagueClient = @"c:\riot games\league of legends\leagueclientux.exe";
            // The client and launcher executable names differ, so the match has to come from the
            // launcher appearing anywhere in the ancestor list, not only at its head.
            check(DockRestorer.AncestorMatch(riotClient, new[]
                  {
                      @"c:\riot games\league of legends\leagueclient.exe",
                      riotClient // the pinned launcher (middle of the ancestor chain)
                  }),
                  "launcher match: the pinned launcher is an ancestor of the client process");
            // An identical path still returns false for shell and console hosts, so these are
            // excluded by their path rather than by a mismatch.
            check(!DockRestorer.AncestorMatch(@"c:\windows\explorer.exe", new[] { @"c:\windows\explorer.exe" }),
                  "launcher match: explorer / shells as ancestors never group apps together");
            check(!DockRestorer.AncestorMatch(@"c:\windows\system32\cmd.exe", new[] { @"c:\windows\system32\cmd.exe" }),
                  "launcher match: a pinned cmd.exe does not claim programs started from a console");
            // Also covers a null process path, which has to give false without throwing.
            check(!DockRestorer.AncestorMatch(riotClient, new[] { leagueClient }) && !DockRestorer.AncestorMatch(null, new[] { riotClient }),
                  "launcher match: unrelated processes do not match");

            // Runs every later suite's synchronous rules through the same check delegate, so a
            // single call reports the whole set.
            V220WidgetTests.Rules(check);
            V221Tests.Rules(check);
            V222Tests.Rules(check);
            V223Tests.Rules(check);
            V224Tests.Rules(check);
            V225Tests.Rules(check);
            V226Tests.Rules(check);
            V229Tests.Rules(check);
            V228Tests.Rules(check);
            V227Tests.Rules(check);
        }

        /// <summary>
        /// Creates and shows a WPF Window, so it must be called on a UI thread.
        /// </summary>
        internal static async Task Run(Action<bool, string> check)
        {
            // Real window: minimize via SC_MINIMIZE, then restore via SC_RESTORE.
            var win = new Window { Width = 300, Height = 200, Title = "ClearDesk dock restore test", ShowInTaskbar = false, Left = -4000, Top = -4000 };
            // The window sits far off-screen with no taskbar button. Show has to come before
            // reading the handle, because WindowInteropHelper returns a zero handle until the
            // window exists.
            win.Show();
            var h = new WindowInteropHelper(win).Handle;

            var minimized = DockRestorer.Minimize(h, WinOps.Instance);
            // Minimizing may not take effect at once, so this polls up to 20 times at 50 ms each
            // (about one second) before asserting.
            for (var i = 0; i < 20 && !Native.IsIconic(h); i++) await Task.Delay(50);
            check(minimized && Native.IsIconic(h), "dock minimize (real window): SC_MINIMIZE minimizes a window of another thread/app");

            // On a pool thread with a blocking sleep.
            var res = await Task.Run(() => DockRestorer.Restore(h, WinOps.Instance, Thread.Sleep, null));
            check(res == DockRestorer.Result.Restored && !Native.IsIconic(h), "dock restore (real window): SC_RESTORE restores it");
            // Closed before the later suites start, so the test window does not linger.
            win.Close();

            // The later suites are awaited one after another, so only one real-window test runs at
            // a time.
            await V220WidgetTests.Run(check);
            await V221Tests.Run(check);
            await V222Tests.Run(check);
            await V223Tests.Run(check);
            await V224Tests.Run(check);
            await V225Tests.Run(check);
            await V226Tests.Run(check);
            await V229Tests.Run(check);
            await V228Tests.Run(check);
            await V227Tests.Run(check);
        }
    }
}
