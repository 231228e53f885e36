/*
 * Checks StartupManager's command parsing, temporary-location detection and StartupApproved flag
 * decoding. It then runs the full enable, repair and disable lifecycle against scratch HKCU keys
 * and a sandbox folder under Program.Base. Between steps, the helpers overwrite the Run value
 * directly to stage deleted, older, newer or malformed entries before calling Heal. The scratch
 * tree and sandbox are deleted both before and after the lifecycle, so leftovers from an
 * interrupted run do not skew the next one. The file ends with the login gate timing and a search
 * of the settings window's visual tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ClearDesk
{
    /// <summary>Desk 2.0.9: startup-item repair, diagnostics and self-heal.</summary>
    internal static class V209Tests
    {
        static string run = "Software\\ClearDeskTest209\\Run";
        /// <summary>
        /// Scratch StartupApproved key for Run entries; Approve writes disable flags into it.
        /// </summary>
        static string appRun = "Software\\ClearDeskTest209\\ApprovedRun";
        /// <summary>
        /// Scratch StartupApproved key for Startup-folder shortcuts.
        /// </summary>
        static string appFolder = "Software\\ClearDeskTest209\\ApprovedFolder";
        /// <summary>
        /// Parent of all three scratch keys, so deleting this one tree removes everything the test
        /// wrote to the registry.
        /// </summary>
        const string Scratch = @"Software\ClearDeskTest209";

        /// <summary>
        /// Writes a 12-byte binary value whose first byte is the flag that IsDisabledFlag decodes;
        /// the other eleven bytes are fixed.
        /// </summary>
        static void Approve(string key, string name, byte first)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(key))
                k.SetValue(name, new byte[] { first, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 }, RegistryValueKind.Binary);
        }
        /// <summary>
        /// Returns null when either the key or the ClearDesk value is absent, which the checks use
        /// to mean autostart is off.
        /// </summary>
        static string RunValue()
        {
            using var k = Registry.CurrentUser.OpenSubKey(run);
            return k?.GetValue("ClearDesk") as string;
        }
        /// <summary>
        /// CreateSubKey opens the key or creates it, so entries can be staged even after a Disable
        /// has removed the value.
        /// </summary>
        static void SetRun(string v)
        {
            using var k = Registry.CurrentUser.CreateSubKey(run);
            k.SetValue("ClearDesk", v);
        }
        static string Fake(string root, string folder, DateTime stamp)
        {
            string dir = Path.Combine(root, folder);
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "ClearDesk.exe");
            File.WriteAllText(exe, "x");
            File.SetLastWriteTimeUtc(exe, stamp);
            return exe;
        }
        /// <summary>
        /// Every manager shares the scratch approval keys and the given Startup folder; a runKey
        /// argument replaces only the Run path.
        /// </summary>
        static StartupManager Manager(string exe, string folder, string? runKey = null) =>
            new StartupManager(exe, runKey ?? run, appRun, appFolder, folder);

        /// <summary>
        /// Depth-first walk that lazily yields every descendant of type T, including matches nested
        /// inside other matches. The window must already be laid out when the sequence is
        /// enumerated.
        /// </summary>
        static IEnumerable<T> Find<T>(DependencyObject o) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var c = VisualTreeHelper.GetChild(o, i);
                if (c is T t) yield return t;
                foreach (var d in Find<T>(c)) yield return d;
            }
        }

        /// <summary>
        /// Pure parsing and flag checks come first because they touch neither the registry nor the
        /// disk.
        /// </summary>
        public static async Task Run(Action<bool, string> check)
        {
            // ---- command parsing: quotes, spaces, env vars, no-.exe fallback ----
            check(StartupManager.ParseTarget("\"D:\\新建 文件夹\\ClearDesk 2.0.9\\ClearDesk.exe\" --startup")
                  == "D:\\新建 文件夹\\ClearDesk 2.0.9\\ClearDesk.exe",
                "2.0.9: quoted path with spaces and Chinese parses");
            // Without quotes, the path is expected to run up to ".exe", keeping the spaces inside
            // it.
            check(StartupManager.ParseTarget("D:\\my apps\\ClearDesk.exe --startup") == "D:\\my apps\\ClearDesk.exe",
                "unquoted path with spaces parses up to .exe");
            // Both the form with an argument and the bare form are checked, and no "%" may remain
            // after expansion.
            check(StartupManager.ParseTarget("%SystemRoot%\\notepad.exe /x").EndsWith("\\notepad.exe", StringComparison.OrdinalIgnoreCase)
                  && !StartupManager.ParseTarget("%SystemRoot%\\notepad.exe").Contains("%"),
                "environment variables are expanded");
            // Empty input yields null rather than an empty path.
            check(StartupManager.ParseTarget("") == null, "empty command parses to null");

            // ---- temp / zip locations ----
            check(StartupManager.IsTemporaryLocation(@"C:\Users\a\AppData\Local\Temp\Temp1_ClearDesk-2.0.8.zip\ClearDesk-2.0.8\ClearDesk.exe")
                  && StartupManager.IsTemporaryLocation(@"C:\x\Foo.zip\ClearDesk.exe")
                  && StartupManager.IsTemporaryLocation(Path.Combine(Path.GetTempPath(), "7zO1234", "ClearDesk.exe")),
                "zip / temp extraction locations are recognised");
            // Ordinary folders, including Downloads, must not count as temporary.
            check(!StartupManager.IsTemporaryLocation(@"D:\ClearDesk-2.0.9\ClearDesk.exe")
                  && !StartupManager.IsTemporaryLocation(@"C:\Users\a\Downloads\ClearDesk\ClearDesk.exe"),
                "normal install folders are not temporary");

            // ---- StartupApproved flag decoding (02/06 enabled, 03/07 disabled) ----
            check(!StartupManager.IsDisabledFlag(new byte[] { 2, 0, 0, 0 })
                  && !StartupManager.IsDisabledFlag(new byte[] { 6, 0 })
                  && StartupManager.IsDisabledFlag(new byte[] { 3, 0 })
                  && StartupManager.IsDisabledFlag(new byte[] { 7, 0 })
                  && StartupManager.IsDisabledFlag(new byte[] { 1, 0 })
                  && !StartupManager.IsDisabledFlag(null),
                "StartupApproved: 02/06 enabled, odd values disabled, missing = enabled");

            // ---- lifecycle against a sandbox (nothing real is written) ----
            string sandbox = Path.Combine(Program.Base, "preview-data", "startup-test");
            // The sandbox Startup folder receives the fallback shortcut instead of the real one.
            string folder = Path.Combine(sandbox, "StartupFolder");
            try
            {
                // Passing false suppresses the exception when the scratch tree does not exist yet.
                Registry.CurrentUser.DeleteSubKeyTree(Scratch, false);
                if (Directory.Exists(sandbox)) Directory.Delete(sandbox, true);
                Directory.CreateDirectory(folder);
                // The running copy's timestamp; the older install sits 20 days before it and the
                // newer one 20 days after.
                DateTime t0 = DateTime.UtcNow;
                // A folder name with a space and Chinese characters exercises quoting in the
                // written command.
                string nv = Fake(sandbox, @"新建 文件夹\ClearDesk-2.0.9", t0);    // space + Chinese
                var s = Manager(nv, folder);

                check(!s.Enabled && s.Describe().Contains("未开启"), "autostart starts off");
                // Enable must report success and Query must describe a registry entry that points
                // at this exact, existing executable, not disabled by Windows. The stored value
                // must be the quoted path followed by --startup.
                check(s.Enable(out string? why1) && s.Query() is { Mode: StartupMode.Registry, PointsHere: true,
                      Exact: true, TargetExists: true, DisabledByWindows: false }
                      && RunValue() == "\"" + nv + "\" --startup",
                    "enable writes a quoted absolute path with --startup (" + RunValue() + ")");
                check(s.Describe().StartsWith("已启用"), "settings text says 已启用");

                // Windows Startup-apps toggle off honoured (StartupApproved = 03)
                Approve(appRun, "ClearDesk", 3);
                // A first byte of 3 in the scratch StartupApproved value should be read as
                // disabled by Windows.
                check(s.Query()!.DisabledByWindows && s.Describe().Contains("被 Windows 禁用"),
                    "StartupApproved 03 is reported as disabled by Windows");
                // Heal must report no change and leave the Windows-side disable as it is.
                check(!s.Heal() && s.Query()!.DisabledByWindows,
                    "self-heal never flips the Windows disabled state");
                // Only an explicit Enable is expected to clear that flag.
                check(s.Enable(out _) && !s.Query()!.DisabledByWindows,
                    "turning autostart on explicitly lifts the Windows-side disable");

                // ---- repair 1: points at a deleted folder ----
                SetRun("\"" + Path.Combine(sandbox, "gone", "ClearDesk.exe") + "\" --startup");
                // The staged entry points into a "gone" folder that was never created.
                check(s.Query()!.TargetExists == false && s.Describe().Contains("已不存在"),
                    "entry pointing to a deleted folder is detected");
                // Heal should rewrite the entry to the running copy and record "修复" in its log.
                check(s.Heal() && s.Query()!.PointsHere && s.Query()!.TargetExists && s.Log.Contains("修复"),
                    "stale path is repaired to the running copy on launch");

                // ---- repair 2: an older install was left behind → newer install wins ----
                string old = Fake(sandbox, "ClearDesk-1.9.1", t0.AddDays(-20));
                SetRun("\"" + old + "\" --startup");
                // The older copy's stamp of t0 − 20 days lets the running copy take the entry.
                check(s.Heal() && s.Query()!.PointsHere, "entry left on an older install (e.g. 1.9.1) moves to the newer running copy");

                // never overwrite a newer install with an older one
                string newer = Fake(sandbox, "ClearDesk-9.9.9", t0.AddDays(20));
                SetRun("\"" + newer + "\" --startup");
                // A copy stamped 20 days later must keep the entry, so Heal returns false and
                // PointsHere stays false.
                check(!s.Heal() && !s.Query()!.PointsHere, "an entry pointing to a newer install is left alone");

                // ---- repair 3: missing --startup and quoting ----
                SetRun("\"" + nv + "\"");
                // The quoted path without the argument must gain --startup.
                check(s.Heal() && RunValue()!.EndsWith("--startup"), "missing --startup argument is added (otherwise settings pop up at every login)");
                SetRun(nv + " --startup");
                // After rewriting the unquoted value, Heal must leave exactly the manager's own
                // Command.
                check(s.Heal() && RunValue() == s.Command, "unquoted legacy value is rewritten with quotes");
                // A third Heal on an already correct value must report no change.
                check(!s.Heal(), "a correct entry is left untouched");

                // ---- never turn on what the user turned off ----
                s.Disable();
                // After Disable the value is gone, and Heal must not bring it back.
                check(!s.Enabled && RunValue() == null && !s.Heal(), "turned-off autostart is never re-enabled by self-heal");

                // ---- running from a ZIP / TEMP folder: refuse with a clear reason ----
                string tempExe = Fake(Path.GetTempPath(),
                    "cleardesk-v209-" + Guid.NewGuid().ToString("N"), t0);
                try
                {
                    // This copy lives under the system temp path, outside the sandbox, so its own
                    // finally removes it.
                    var z = Manager(tempExe, folder);
                    // Enable must fail, give a reason mentioning "解压" and write no Run value.
                    check(!z.Enable(out string? zwhy) && zwhy.Contains("解压") && RunValue() == null,
                        "enable is refused from a temp / zip folder with a clear message");
                    // Stages an entry on the older install, which a normal copy would take over,
                    // to check that the temp copy leaves it alone.
                    SetRun("\"" + old + "\" --startup");
                    check(!z.Heal() && RunValue().Contains("1.9.1"),
                        "self-heal does not point the entry at a temp folder");
                    // a user who never enabled autostart and runs from a temp folder is told why
                    check(z.Describe() is not null, "temp location produces a status text");
                }
                finally { try { Directory.Delete(Path.GetDirectoryName(tempExe)!, true); } catch { } }

                // ---- blocked Run key → Startup-folder shortcut fallback ----
                s.Disable();
                // A Run path of 400 characters exceeds the 255-character registry key-name limit,
                // so the registry write cannot succeed.
                var denied = Manager(nv, folder, new string('x', 400));    // over the 255-char limit
                // Enable should still succeed through a ClearDesk.lnk in the sandbox folder, and
                // its reason should name the Startup folder.
                check(denied.Enable(out string? why2) && denied.Query() is { Mode: StartupMode.Folder, PointsHere: true }
                      && File.Exists(Path.Combine(folder, "ClearDesk.lnk")) && why2!.Contains("启动”文件夹"),
                    "blocked Run key falls back to a Startup-folder shortcut");
                // A flag of 3 under the folder approval key targets the shortcut by its file name.
                Approve(appFolder, "ClearDesk.lnk", 3);
                check(denied.Query()!.DisabledByWindows, "Startup-folder shortcut honours StartupApproved\\StartupFolder");
                denied.Disable();
                // Disable must delete the shortcut, after which Query reports no startup mode at
                // all.
                check(!File.Exists(Path.Combine(folder, "ClearDesk.lnk")) && denied.Query()!.Mode == StartupMode.None,
                    "disable removes the shortcut");

                // ---- downloaded-from-Internet mark cleared on the install copy ----
                string web = Fake(sandbox, @"web\ClearDesk", t0);
                // A sibling DLL checks that the mark is cleared across the install folder, not
                // only on the executable.
                string shell = Path.Combine(Path.GetDirectoryName(web)!, "ClearDeskShell.dll");
                File.WriteAllText(shell, "x");
                StartupManager.AddWebMark(web);
                StartupManager.AddWebMark(shell);
                check(StartupManager.HasWebMark(web) && StartupManager.HasWebMark(shell),
                    "test files carry a downloaded-from-Internet mark");
                var fresh = Manager(web, folder);
                // Enabling from this copy is expected to strip the mark from both files.
                check(fresh.Enable(out _) && !StartupManager.HasWebMark(web) && !StartupManager.HasWebMark(shell),
                    "enabling autostart clears the Internet mark on the install folder");
                fresh.Disable();
            }
            finally
            {
                // Each cleanup step swallows its own errors, so a failure in one still lets the
                // other run.
                try { Registry.CurrentUser.DeleteSubKeyTree(Scratch, false); } catch { }
                try { Directory.Delete(sandbox, true); } catch { }
            }

            // ---- login gate: never delays when the desktop shell is already up ----
            var t1 = System.Diagnostics.Stopwatch.StartNew();
            // 3000 is the limit passed in; with the shell already running, the gate must return 0
            // in under one second.
            int gate = StartupGate.WaitForShell(3000);
            check(gate == 0 && t1.ElapsedMilliseconds < 1000, "login gate does not delay when the desktop shell is already up");

            // ---- settings: entry points and status ----
            var w = new SettingsWindow(enabled =>
            { throw new Exception("autostart must not change in preview"); });
            // The callback given to the window throws, so any attempt by the window to change
            // autostart surfaces as an exception.
            try
            {
                w.Show();
                // The window is shown and laid out before Find walks its visual tree.
                await Task.Delay(200); w.UpdateLayout();
                // The button is identified by its automation name, not its content.
                check(Find<Button>(w).Any(b => AutomationProperties.GetName(b) == "打开 Windows 启动应用设置"),
                    "settings has a button that opens Windows 启动应用设置");
                // The status line is expected to mention "预览模式".
                check(Find<TextBlock>(w).Any(t => t.Text.Contains("预览模式")),
                    "settings shows the autostart status line");
            }
            finally
            {
                // Closes the window even when a check above throws.
                w.Close();
            }
        }
    }
}
