/*
 * Runs the optional taskbar component and its startup handling through a series of scenarios, each
 * in a temporary folder. It builds a component copy from a real executable, two data files and a
 * SHA-256 manifest. It then starts TaskbarService instances whose paths and process probes are
 * injected, and ends with DesktopServices startup and runtime behaviour. Each scenario reports
 * through check(passed, label). The scenarios share one folder and depend on their order: the
 * known-good cache filled by the first healthy start is the source that later repairs restore
 * from. Global retry settings and the Taskbar setting are saved before the run and restored in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ClearDesk {
    // 2.2.3 optional TranslucentTB taskbar component + startup resilience.
    internal static class V223TaskbarTests {

        /// <summary>
        /// Hashes the whole file and returns uppercase hex with the dashes removed, 64 characters.
        /// This is the format Manifest writes and the component verifies.
        /// </summary>
        internal static string Sha(string path) {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create()) {
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            }
        }

        // A "good copy" with the real file structure: a genuine native PE
        // plus non-PE data files and a matching manifest.
        internal static string Make(string root, string name) {
            string dir = Path.Combine(root, name);
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Environment.SystemDirectory, "ping.exe"), Path.Combine(dir, "TranslucentTB.exe"), true);
            // The bytes are deterministic so the hashes are reproducible; the cast wraps modulo
            // 256, so for i = 40, 280 becomes 24.
            File.WriteAllBytes(Path.Combine(dir, "Xaml.dll"), Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllBytes(Path.Combine(dir, "ExplorerHooks.dll"), Enumerable.Range(0, 3000).Select(i => (byte)(i * 3 + 1)).ToArray());
            Manifest(dir);
            return dir;
        }
        internal static void Manifest(string dir) {
            // Writes one "hash  name" line per file, with two spaces, the names in sorted order,
            // CRLF endings and a trailing CRLF. It must be rerun after any file change for Verify
            // to pass again, as Run does later for the lone copy.
            File.WriteAllText(Path.Combine(dir, "verified.sha256"),
                string.Join("\r\n", new[] { "ExplorerHooks.dll", "TranslucentTB.exe", "Xaml.dll" }.Select(n => Sha(Path.Combine(dir, n)) + "  " + n)) + "\r\n");
        }

        // TaskbarService pointed at injected paths so the real running app is never
        // touched: external instance considered absent, no running TranslucentTB,
        // no pack source.
        private static TaskbarService Svc(string dir, string cache) {
            // The lambdas replace the live probes, so no real external instance, running copies or
            // pack source can influence the outcome.
            return new TaskbarService {
                Dir = dir, CacheDir = cache,
                Args = "-n 120 127.0.0.1",
                ExternalRunning = () => false,
                RunningCopies = () => new List<RunningCopy>(),
                PackSource = () => null,
            };
        }

        internal static void Kill(TaskbarService s) {
            // Errors are swallowed because the process may already be gone; a ProcessId of 0 means
            // nothing was started. Waiting up to 3 s lets the process release the component files
            // before the next scenario touches them.
            try { int pid = s.ProcessId; if (pid > 0) { using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(3000); } } } catch { }
            try { s.Dispose(); } catch { }
        }

        internal static void Run(Action<bool, string> check) {
            // The eight hex characters from a new Guid keep parallel or leftover runs from
            // colliding; finally also uses this prefix to find stray processes.
            string tmp = Path.Combine(Path.GetTempPath(), "cd223-tb-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            int retriesBefore = TaskbarComponent.BusyRetries;
            int delayBefore = TaskbarComponent.BusyDelayMs;
            bool taskbarWas = Program.S.Taskbar;
            // A single retry with a 20 ms delay keeps the locked-file scenario fast.
            TaskbarComponent.BusyRetries = 1; TaskbarComponent.BusyDelayMs = 20;
            try {
                string dir = Make(tmp, "taskbar");
                // This folder does not exist yet; the first healthy start is expected to create
                // and fill it.
                string cache = Path.Combine(tmp, "good");

                // ---- healthy start -> known-good cache refreshed --------------
                TaskbarService sv = Svc(dir, cache);
                bool started = sv.TryStart();
                check(started && sv.Failure == null && sv.ProcessId > 0 && TaskbarComponent.Verify(cache).Ok,
                    "2.2.3 taskbar component: healthy start, known-good copy kept");
                Kill(sv);

                // ---- killed process is seen as exited -------------------------
                check(sv.Exited || sv.ProcessId == 0, "2.2.3 taskbar component: killed process is seen as exited");

                // ---- TranslucentTB crash with stale recovery state ------------
                string stateFile = Path.Combine(tmp, "recovery-v11.json");
                // Backslashes in the path are doubled so the JSON string stays valid.
                File.WriteAllText(stateFile, "{\"TaskbarProcessId\":" + 99999999 + ",\"TaskbarPath\":\"" + sv.Exe.Replace("\\", "\\\\") + "\"}");
                bool closedOk = true;
                try {
                    TaskbarService.CloseOwned(99999999, sv.Exe);                       // dead pid + exact path: must not touch it
                    // If this call ignored the path, it would kill the test process itself, so an
                    // exception or a dead host both count as failures.
                    TaskbarService.CloseOwned(Process.GetCurrentProcess().Id, sv.Exe); // pid, wrong path: must not touch it
                } catch { closedOk = false; }
                TaskbarService sv2 = Svc(dir, cache);
                bool restarted = sv2.TryStart();
                check(closedOk && restarted && TaskbarComponent.Verify(dir).Ok,
                    "2.2.3 taskbar component: after the process was killed (stale recovery state) a new ClearDesk start still works");
                Kill(sv2);

                // ---- corrupted file -> mismatch, repaired from good copy ------
                File.WriteAllText(Path.Combine(dir, "Xaml.dll"), "garbage");
                // Verify tells the damage kinds apart: content differing from the manifest is
                // Mismatch, while the later cases expect Missing, NoManifest and Invalid.
                check(TaskbarComponent.Verify(dir).State == ComponentState.Mismatch, "2.2.3 taskbar component: corrupted file is reported as a mismatch");
                TaskbarService svc = Svc(dir, cache);
                // The repair can only succeed because the cache filled by the first healthy start
                // still holds matching files.
                bool repaired = svc.TryStart();
                check(repaired && svc.Repaired != null && TaskbarComponent.Verify(dir).Ok,
                    "2.2.3 taskbar component: corrupted file restored from the good copy, start succeeds");
                Kill(svc);

                // ---- missing executable ---------------------------------------
                File.Delete(Path.Combine(dir, "TranslucentTB.exe"));
                check(TaskbarComponent.Verify(dir).State == ComponentState.Missing, "2.2.3 taskbar component: missing exe is reported as missing");
                TaskbarService svmissing = Svc(dir, cache);
                bool restored = svmissing.TryStart();
                check(restored && TaskbarComponent.Verify(dir).Ok, "2.2.3 taskbar component: quarantined/missing exe restored, start succeeds");
                Kill(svmissing);

                // ---- missing / invalid manifest -------------------------------
                File.Delete(Path.Combine(dir, "verified.sha256"));
                check(TaskbarComponent.Verify(dir).State == ComponentState.NoManifest, "2.2.3 taskbar component: missing manifest is reported");
                TaskbarService svNoManifest = Svc(dir, cache);
                check(svNoManifest.TryStart() && TaskbarComponent.Verify(dir).Ok, "2.2.3 taskbar component: missing manifest restored, start succeeds");
                Kill(svNoManifest);
                // This text has no hash-and-name lines, so Verify must report the manifest as
                // Invalid rather than absent.
                File.WriteAllText(Path.Combine(dir, "verified.sha256"), "not a manifest");
                check(TaskbarComponent.Verify(dir).State == ComponentState.Invalid, "2.2.3 taskbar component: invalid manifest is reported");
                TaskbarService svBadManifest = Svc(dir, cache);
                check(svBadManifest.TryStart() && TaskbarComponent.Verify(dir).Ok, "2.2.3 taskbar component: invalid manifest restored, start succeeds");
                Kill(svBadManifest);

                // ---- file exclusively locked -> no start, no exception, retry --
                string locked = Path.Combine(dir, "Xaml.dll");
                // FileShare.None makes the file unreadable to the service. TryStart is expected to
                // give up after BusyRetries attempts with a retryable failure instead of throwing.
                using (var lk = new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None)) {
                    TaskbarService sv3 = Svc(dir, cache);
                    bool started3 = false, threw3 = false;
                    try { started3 = sv3.TryStart(); } catch { threw3 = true; }
                    check(!threw3 && !started3 && sv3.Failure != null && sv3.Retryable && sv3.ProcessId == 0,
                        "2.2.3 taskbar component: exclusively locked file -> no start, no exception, retry later (" + sv3.Failure + ")");
                }
                // By this point the using block has closed the lock, so a fresh service should
                // start normally.
                TaskbarService sv4 = Svc(dir, cache);
                check(sv4.TryStart(), "2.2.3 taskbar component: once the lock is gone it starts");
                Kill(sv4);

                // ---- damaged but still open elsewhere -> replaced -------------
                using (var lk = new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                    File.WriteAllText(locked, "bad");
                    var svkept = Svc(dir, cache);
                    bool startedKept = svkept.TryStart();
                    check(startedKept && TaskbarComponent.Verify(dir).Ok, "2.2.3 taskbar component: damaged file that is still open elsewhere is replaced");
                    Kill(svkept);
                }

                // ---- damaged + NO good copy -> no start, clear failure --------
                string lone = Make(tmp, "lone");
                File.WriteAllText(Path.Combine(lone, "Xaml.dll"), "bad");
                var loneSup = Svc(lone, Path.Combine(tmp, "nocache"));
                bool started5 = true, threw5 = false;
                try { started5 = loneSup.TryStart(); } catch { threw5 = true; }
                bool throwsOld = false;
                // Only InvalidOperationException sets throwsOld; any other exception leaves it
                // false and fails the check.
                try { loneSup.Start(); } catch (InvalidOperationException) { throwsOld = true; } catch { }
                check(!threw5 && !started5 && !string.IsNullOrEmpty(loneSup.Failure) && loneSup.Retryable && throwsOld,
                    "2.2.3 taskbar component: damaged and no good copy -> TryStart false with a reason (no exception); Start() still throws for old callers");

                // ---- an independent running TranslucentTB: does not touch it --
                TaskbarService indep = Svc(dir, cache);
                // Set after construction, this reports an external instance as running, so the
                // start must be declined without touching it.
                indep.ExternalRunning = () => true;
                bool indepStarted = indep.TryStart();
                check(!indepStarted && indep.Failure != null && indep.Retryable,
                    "2.2.3 taskbar component: independent TranslucentTB running -> declined with a notice");

                // ---- startup with a broken optional component ------------------
                Program.S.Taskbar = true;
                DesktopServices desk = new DesktopServices();
                desk.SkipGuardian = true;
                TaskbarService rt = desk.TaskbarComponentService;
                // Redirects the service instance that desk itself uses to the damaged lone folder
                // with no cache, so desk's own startup path meets the broken component.
                rt.Dir = lone; rt.CacheDir = Path.Combine(tmp, "nocache");
                rt.Args = "-n 120 127.0.0.1";
                rt.ExternalRunning = () => false;
                rt.RunningCopies = () => new List<RunningCopy>();
                rt.PackSource = () => null;
                // start: broken optional component -> ClearDesk keeps starting, no exception
                bool st1 = true; bool th1 = false;
                try { st1 = desk.StartTaskbar(true); } catch { th1 = true; }
                check(!th1 && !st1 && !desk.TaskbarActive, "2.2.3 startup: broken optional component does not throw and does not activate the feature");

                // ---- startup: retry -> comes up once the component is repaired
                Manifest(lone);
                bool retried = desk.StartTaskbar(false);
                check(retried && desk.TaskbarActive, "2.2.3 startup: the retry brings the feature up once the component is fine again");

                // ---- runtime: the process is killed while ClearDesk runs ------
                try {
                    // If no process was started, ProcessId is 0 and GetProcessById throws; the
                    // empty catch lets the check below decide the result.
                    using (Process proc = Process.GetProcessById(rt.ProcessId)) { proc.Kill(); proc.WaitForExit(3000); }
                } catch { }
                // th1 is reused, so an exception here fails the runtime check. The tick is
                // expected to notice the exit and clear TaskbarActive.
                try { desk.Tick(); } catch { th1 = true; }
                check(!th1 && !desk.TaskbarActive, "2.2.3 runtime: TranslucentTB killed while ClearDesk runs -> ClearDesk keeps running and notes it");
                rt.Dispose();
                // This clears the recovery file from the application's real data folder, not from
                // tmp.
                try { File.Delete(Path.Combine(Program.Data, "recovery-v11.json")); } catch { }
            } catch (Exception e) { check(false, "2.2.3 taskbar component tests crashed: " + e); }
            finally {
                TaskbarComponent.BusyRetries = retriesBefore; TaskbarComponent.BusyDelayMs = delayBefore;
                Program.S.Taskbar = taskbarWas;
                // make sure nothing of these tests is left running
                foreach (var p in Process.GetProcessesByName("TranslucentTB")) {
                    // Only processes whose executable lies under tmp are killed. Reading
                    // MainModule can throw for processes that cannot be inspected, and such
                    // processes are skipped.
                    try { if (p.MainModule.FileName.StartsWith(tmp, StringComparison.OrdinalIgnoreCase)) p.Kill(); } catch { }
                }
                // The pause gives killed processes time to release their file handles before the
                // folder is deleted.
                Thread.Sleep(300);
                try { Directory.Delete(tmp, true); } catch { }
            }
        }
    }
}
