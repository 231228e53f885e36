/*
 * Tracks which applications have visible windows and turns them, together with the user's pinned
 * paths, into the rows of the Dock. Each Refresh enumerates the top-level windows, filters them,
 * and groups them into RunningApp objects under a key built from the window's or process's AUMID,
 * else the executable path. Several time-limited caches keep repeated sweeps cheap. Changed is
 * raised only when the set of groups or their window handles differs. Entries merges pins with
 * running groups and records the resolved pin identities, which ActivateOrLaunch then uses to
 * minimize, restore or launch the application for a clicked row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ClearDesk
{
    /// <summary>One application, whether or not a window of it is open.</summary>
    internal sealed class AppIdentity
    {
        /// <summary>
        /// Grouping key set by Refresh: "app:" plus the lowercased AUMID, else the normalised
        /// executable, else "pid:" plus the process id. Identities built by ProcessIdentity leave
        /// it null, so Launch falls back to the path.
        /// </summary>
        public string Key;
        /// <summary>Normalised full executable path. The stable matching key.</summary>
        public string Exe;
        /// <summary>MSIX / AppX identifier when there is one — the only reliable identity for some UWP apps.</summary>
        public string AppId;
        /// <summary>What to start when the app is not running.</summary>
        public string LaunchPath;
        /// <summary>
        /// For a process this is its FileDescription, else the executable's file name without
        /// extension, else the AUMID.
        /// </summary>
        public string Name;
        /// <summary>For a UWP host only: the app it is showing right now (see <see cref="AppIcons.IsHostExe"/>).</summary>
        public string RealExe;

        /// <summary>
        /// Expands environment variables, makes the path absolute, strips trailing backslashes and
        /// lowercases it, so "%WINDIR%\Notepad.exe\" becomes "c:\windows\notepad.exe" when WINDIR
        /// is C:\Windows. If any step throws, the raw input is only lowercased; null ends up as the
        /// empty string.
        /// </summary>
        public static string Normalize(string path)
        {
            try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)).TrimEnd('\\').ToLowerInvariant(); }
            catch { return (path ?? "").ToLowerInvariant(); }
        }

        /// <summary>
        /// The AppId decides only when both sides have one. Otherwise the executables must be equal
        /// and non-empty. An identity with an AppId can therefore still match one without it by Exe
        /// alone. Null on either side never matches.
        /// </summary>
        public static bool Matches(AppIdentity a, AppIdentity b)
        {
            if (a == null || b == null) return false;
            if (!string.IsNullOrEmpty(a.AppId) && !string.IsNullOrEmpty(b.AppId))
                return string.Equals(a.AppId, b.AppId, StringComparison.OrdinalIgnoreCase);
            return !string.IsNullOrEmpty(a.Exe) && string.Equals(a.Exe, b.Exe, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A running application with at least one window. The windows are kept in
    /// z-order, which is what makes "cycle through its windows" stable.</summary>
    internal sealed class RunningApp
    {
        public AppIdentity Identity;
        public string Title;
        public readonly List<IntPtr> Windows = new List<IntPtr>();
        /// <summary>The window a Dock click acts on: the last one focused, else foremost.</summary>
        public IntPtr Preferred;
        /// <summary>Process ancestors of this group's windows, by executable name. Used to match
        /// a pin to this group when the identity alone cannot tell.</summary>
        public readonly List<string> AncestorExes = new List<string>();
    }

    /// <summary>One row of the Dock: a pinned application, a running application, or both.</summary>
    internal sealed class DockEntry
    {
        /// <summary>
        /// Null means the entry is not pinned; Pinned depends on that.
        /// </summary>
        public string PinPath;
        public AppIdentity Identity;
        public RunningApp Running;

        public bool Pinned { get { return PinPath != null; } }
        public bool IsRunning { get { return Running != null && Running.Windows.Count > 0; } }

        /// <summary>How this entry's icon should be resolved — including the real application
        /// behind a UWP host process and the windows to read its title-bar icon from.</summary>
        internal AppIconRequest IconRequest()
        {
            // For a UWP host, RealExe points the icon lookup at the hosted application rather than
            // the host process. At most the first four windows are passed on.
            AppIdentity app = Identity;
            return new AppIconRequest
            {
                Exe = app.RealExe ?? app.Exe,
                AppId = app.AppId,
                Name = app.Name,
                LaunchPath = app.LaunchPath,
                Windows = Running == null ? new IntPtr[0] : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(Running.Windows, 4)),
            };
        }
        /// <summary>The target to ask the shell for an icon.</summary>
        public string IconPath { get { return PinPath ?? Identity.LaunchPath ?? Identity.Exe; } }

        /// <summary>
        /// Unpinned rows are built only from running groups, so Running is set whenever
        /// Identity.Name is null here.
        /// </summary>
        public string Title
        {
            get { return Pinned ? Program.DisplayName(PinPath) : (Identity.Name ?? Running.Title); }
        }
    }

    /// <summary>Live state of the running applications. Rebuilt while the Dock is open, so a
    /// click can never act on a window that has since closed.</summary>
    internal sealed class RunningApps : IDisposable
    {
        /// <summary>
        /// Replaced as a whole on every Refresh and ordered by the order list.
        /// </summary>
        public List<RunningApp> Apps = new List<RunningApp>();
        /// <summary>
        /// Resolved identity per pin path. It is never expired, and a null result is cached as
        /// well.
        /// </summary>
        readonly Dictionary<string, AppIdentity> pins = new Dictionary<string, AppIdentity>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last launch per key, used for the three-second debounce in Launch.
        /// </summary>
        readonly Dictionary<string, DateTime> launches = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set by Entries. FindApp uses it to keep a pin from claiming, by ancestry, a group that
        /// another pin matches directly. It stays null until Entries has run.
        /// </summary>
        List<AppIdentity> pinnedIdentities;
        /// <summary>
        /// Last foreground window seen for each group key. It outlives single sweeps so that
        /// Preferred survives focus moving elsewhere.
        /// </summary>
        readonly Dictionary<string, IntPtr> recent = new Dictionary<string, IntPtr>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Group keys in first-seen order, which keeps Dock positions stable across refreshes.
        /// </summary>
        readonly List<string> order = new List<string>();
        readonly Dictionary<IntPtr, WindowMetadata> windowMetadata = new Dictionary<IntPtr, WindowMetadata>();
        readonly Dictionary<IntPtr, HostedApp> hosted = new Dictionary<IntPtr, HostedApp>();
        /// <summary>
        /// The Dock's own windows are excluded from every enumeration by this id.
        /// </summary>
        readonly uint ownPid = (uint)Process.GetCurrentProcess().Id;
        /// <summary>
        /// Ancestor executables per process id, each with its expiry time.
        /// </summary>
        readonly Dictionary<uint, KeyValuePair<DateTime, List<string>>> ancestors =
            new Dictionary<uint, KeyValuePair<DateTime, List<string>>>();
        private sealed class WindowMetadata
        {
            public uint Pid;
            public string AppId;
            public DateTime Expires;
        }

        private sealed class HostedApp
        {
            public AppIdentity Real;
            public DateTime Expires;
        }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr h, StringBuilder text, int size);
        [DllImport("user32.dll")]
        static extern IntPtr GetWindow(IntPtr h, uint cmd);
        [DllImport("dwmapi.dll")]
        static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int value, int size);
        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder path, ref int length);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetApplicationUserModelId(IntPtr h, ref uint length, StringBuilder id);
        [DllImport("user32.dll")]
        static extern bool ShowWindowAsync(IntPtr h, int cmd);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")]
        static extern IntPtr GetLastActivePopup(IntPtr h);
        [DllImport("user32.dll")]
        static extern bool EnumChildWindows(IntPtr parent, Native.EnumProc callback, IntPtr parameter);

        /// <summary>Injected for tests. The live implementation is <see cref="WinOps"/>.</summary>
        internal IWindowOps Ops = WinOps.Instance;
        /// <summary>
        /// Replaceable for tests, like Ops and HostedLookup.
        /// </summary>
        internal Func<uint, List<string>> AncestorLookup = pid => ProcessTree.AncestorExes(pid, 4);
        /// <summary>
        /// When null, RealApp searches the frame's child windows itself.
        /// </summary>
        internal Func<IntPtr, uint, AppIdentity> HostedLookup;
        /// <summary>
        /// Counts cache misses in WindowIdentity.
        /// </summary>
        internal int MetadataReads { get; private set; }
        /// <summary>
        /// Caches the window's AUMID for ten seconds. The pid check discards the entry when the
        /// same handle now belongs to another process. Empty and null results are cached too.
        /// </summary>
        string WindowIdentity(IntPtr window, uint pid)
        {
            WindowMetadata cached;
            if (windowMetadata.TryGetValue(window, out cached) && cached.Pid == pid && cached.Expires > DateTime.UtcNow)
                return cached.AppId;
            MetadataReads++;
            string identity = ShellIdentity.WindowAppId(window);
            windowMetadata[window] = new WindowMetadata { Pid = pid, AppId = identity, Expires = DateTime.UtcNow.AddSeconds(10) };
            return identity;
        }
        /// <summary>
        /// Identity of the application shown inside a UWP host frame. A found result is kept for 60
        /// seconds and a miss for only 3, so a frame whose content has not appeared yet is retried
        /// soon. Exceptions leave the result null, and that null is cached. Beyond 128 entries the
        /// cache is emptied at once.
        /// </summary>
        AppIdentity RealApp(IntPtr frame, uint hostPid)
        {
            HostedApp cached;
            if (hosted.TryGetValue(frame, out cached) && cached.Expires > DateTime.UtcNow) return cached.Real;
            AppIdentity real = null;
            try
            {
                if (HostedLookup != null) real = HostedLookup(frame, hostPid);
                else
                {
                    uint found = 0;
                    // The first child whose class is CoreWindow and whose process is neither the
                    // host, this process nor pid 0 wins. Returning false stops the enumeration
                    // there.
                    EnumChildWindows(frame, (child, unused) =>
                    {
                        uint p; Native.GetWindowThreadProcessId(child, out p);
                        if (p == 0 || p == hostPid || p == ownPid || Native.Class(child) != "Windows.UI.Core.CoreWindow") return true;
                        found = p; return false;
                    }, IntPtr.Zero);
                    if (found != 0) real = ProcessIdentity(found);
                }
            }
            catch { }
            if (hosted.Count > 128) hosted.Clear();
            hosted[frame] = new HostedApp { Real = real, Expires = DateTime.UtcNow.AddSeconds(real != null ? 60 : 3) };
            return real;
        }
        /// <summary>
        /// Results are kept for 60 seconds. Beyond 256 entries the whole cache is dropped rather
        /// than evicted one by one.
        /// </summary>
        List<string> AncestorsOf(uint pid)
        {
            KeyValuePair<DateTime, List<string>> cached;
            if (ancestors.TryGetValue(pid, out cached) && cached.Key > DateTime.UtcNow) return cached.Value;
            List<string> walked = AncestorLookup(pid);
            if (ancestors.Count > 256) ancestors.Clear();
            ancestors[pid] = new KeyValuePair<DateTime, List<string>>(DateTime.UtcNow.AddSeconds(60), walked);
            return walked;
        }
        /// <summary>Windows being restored right now, so repeated clicks do not start a second restore.</summary>
        readonly HashSet<IntPtr> restoring = new HashSet<IntPtr>();
        /// <summary>
        /// Replaced by each restore task when it finishes.
        /// </summary>
        internal List<string> LastRestoreLog = new List<string>();
        public event Action Changed;
        System.Windows.Threading.DispatcherTimer timer;
        bool disposed;

        /// <summary>
        /// ForegroundTracker starts before the first Refresh, because ActivateOrLaunch reads
        /// ForegroundTracker.Last. That first Refresh raises Changed, since signature is still
        /// null.
        /// </summary>
        public void Start()
        {
            ForegroundTracker.Start();
            Refresh();
            timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(750),
            };
            timer.Tick += delegate
            {
                // Skip the sweep while the Launchpad is animating.
                if (DateTime.UtcNow >= LaunchpadWindow.AnimationUntil) Refresh();
            };
            timer.Start();
        }

        string signature;

        /// <summary>
        /// Rebuilds the groups from scratch on every call. Only the caches, order and recent carry
        /// over between sweeps.
        /// </summary>
        public void Refresh()
        {
            if (disposed) return;
            var processIds = new Dictionary<uint, AppIdentity>();

            var seen = new HashSet<IntPtr>();
            var groups = new Dictionary<string, RunningApp>(StringComparer.OrdinalIgnoreCase);
            IntPtr foreground = Native.GetForegroundWindow();
            // Each window is handled inside its own try block, and the callback always returns
            // true. A failure on one window therefore skips only that window.
            Native.EnumWindows((h, unused) =>
            {
                try
                {
                    if (!Native.IsWindowVisible(h)) return true;
                    long ex = Native.GetLong(h, Native.GWL_EXSTYLE).ToInt64();
                    if ((ex & Native.WS_EX_TOOLWINDOW) != 0) return true;              // tool window
                    if ((ex & Native.WS_EX_NOACTIVATE) != 0) return true;        // no activate
                    // An owned window (command 4 is GW_OWNER, as HiddenWindowsFor labels it) is
                    // skipped unless its extended style has bit 0x00040000 set.
                    if (GetWindow(h, 4) != IntPtr.Zero && (ex & 0x00040000L) == 0) return true;
                    int cloaked;
                    // The cloaked value is trusted only when the DWM call succeeds, meaning it
                    // returns 0.
                    if (DwmGetWindowAttribute(h, Native.DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;

                    string cls = Native.Class(h);
                    // Desktop and taskbar windows of the shell are never applications.
                    if (cls == "Progman" || cls == "WorkerW" ||
                        cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd") return true;

                    uint pid;
                    Native.GetWindowThreadProcessId(h, out pid);
                    if (pid == ownPid) return true;
                    var title = new StringBuilder(512);
                    GetWindowText(h, title, title.Capacity);
                    if (title.Length == 0) return true;

                    AppIdentity ident;
                    // Per-sweep cache by pid. A null identity is stored too, so a process that
                    // cannot be opened is queried only once per sweep.
                    if (!processIds.TryGetValue(pid, out ident))
                    {
                        ident = ProcessIdentity(pid);
                        processIds[pid] = ident;
                    }
                    if (ident == null) return true;

                    seen.Add(h);
                    // A window's own AUMID overrides its process's, so one process showing windows
                    // of different applications splits into separate groups. For example, AUMID
                    // "Pkg!App" gives the key "app:pkg!app".
                    string windowAumid = WindowIdentity(h, pid);
                    string aumid = string.IsNullOrEmpty(windowAumid) ? ident.AppId : windowAumid;
                    string key = string.IsNullOrEmpty(aumid) ? ident.Exe : "app:" + aumid.ToLowerInvariant();
                    if (string.IsNullOrEmpty(key)) key = "pid:" + pid;

                    RunningApp app;
                    if (!groups.TryGetValue(key, out app))
                    {
                        var id = new AppIdentity { Key = key, Exe = ident.Exe, AppId = aumid,
                                                   LaunchPath = ident.LaunchPath, Name = ident.Name };
                        // The identity is built only for the first window of a group; later
                        // windows join it unchanged.
                        if (AppIcons.IsHostExe(ident.Exe))
                        {
                            // A UWP host process serves many apps; the CoreWindow of another
                            // process inside its frame identifies the real one.
                            AppIdentity real = RealApp(h, pid);
                            if (real != null)
                            {
                                id.RealExe = real.Exe;
                                if (!string.IsNullOrWhiteSpace(real.Name)) id.Name = real.Name;
                                if (string.IsNullOrEmpty(aumid)) { aumid = real.AppId; id.AppId = aumid; }
                            }
                            // Prefer the shell catalog's display name over the real
                            // executable's VersionInfo.
                            if (!string.IsNullOrEmpty(aumid)) id.LaunchPath = @"shell:AppsFolder\" + aumid;
                            string shellName = ShellApps.DisplayName(aumid);
                            if (!string.IsNullOrWhiteSpace(shellName)) id.Name = shellName;
                            // With neither a hosted application nor a shell name, the window title
                            // is the only name that tells hosts apart.
                            if (real == null && string.IsNullOrWhiteSpace(shellName))
                                id.Name = title.ToString();
                        }
                        app = new RunningApp { Identity = id, Title = title.ToString() };
                        groups.Add(key, app);
                    }
                    app.Windows.Add(h);
                    // Ancestors from every window's process are merged without duplicates, because
                    // FindApp matches pins against them.
                    foreach (var exe in AncestorsOf(pid)) if (!app.AncestorExes.Contains(exe)) app.AncestorExes.Add(exe);
                    if (h == foreground) recent[key] = h;
                }
                catch { }
                return true;
            }, IntPtr.Zero);

            // Cache entries for windows not counted this sweep are dropped. Filtered windows are
            // not in seen, so their entries go as well.
            var metadataStale = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(windowMetadata.Keys, h => !seen.Contains(h)));
            foreach (IntPtr h in metadataStale) windowMetadata.Remove(h);
            var hostedStale = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(hosted.Keys, h => !seen.Contains(h)));
            foreach (IntPtr h in hostedStale) hosted.Remove(h);

            // New applications join the right end; ones that left are dropped.
            order.RemoveAll(k => !groups.ContainsKey(k));
            foreach (string k in groups.Keys) if (!order.Contains(k)) order.Add(k);

            Apps = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(order, k => groups[k]));
            foreach (RunningApp a in Apps)
                a.Preferred = recent.TryGetValue(a.Identity.Key, out IntPtr last) && a.Windows.Contains(last)
                              ? last : a.Windows[0];

            // Forget the recent window of applications that are gone.
            foreach (string k in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(recent.Keys, k => !groups.ContainsKey(k))))
                recent.Remove(k);

            // Each part of the signature is the group key plus its window handles sorted
            // numerically, for example "app:pkg!app:100,200|c:\a.exe:300". Sorting means a pure
            // z-order change raises nothing. Titles and Preferred are not part of it either.
            string sig = string.Join("|", System.Linq.Enumerable.Select(Apps, a =>
                a.Identity.Key + ":" + string.Join(",", System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(a.Windows, w => w.ToInt64()), w => w),
                    w => w.ToString()))));
            if (sig != signature)
            {
                signature = sig;
                if (Changed != null) Changed();
            }
        }

        /// <summary>Work out a process's identity once, when it is first seen.</summary>
        static AppIdentity ProcessIdentity(uint pid)
        {
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var path = new StringBuilder(1024);
                int size = path.Capacity;
                bool ok = QueryFullProcessImageName(h, 0, path, ref size);
                if (!ok)
                {
                    path = new StringBuilder(32768);
                    size = path.Capacity;
                    ok = QueryFullProcessImageName(h, 0, path, ref size);
                }
                string exe = ok ? AppIdentity.Normalize(path.ToString()) : null;

                uint len = 0;
                GetApplicationUserModelId(h, ref len, null);
                string id = null;
                // A zero or implausibly large length leaves the AUMID null.
                if (len > 0 && len < 32768)
                {
                    var aumid = new StringBuilder((int)len);
                    if (GetApplicationUserModelId(h, ref len, aumid) == 0) id = aumid.ToString();
                }
                if (exe == null && id == null) return null;

                string name = exe != null ? Path.GetFileNameWithoutExtension(exe) : id;
                if (exe != null)
                {
                    // FileDescription is the product name a user recognises. Cached per path.
                    try
                    {
                        string desc;
                        if (!descriptions.TryGetValue(exe, out desc))
                        {
                            desc = FileVersionInfo.GetVersionInfo(exe).FileDescription;
                            if (descriptions.Count >= 256) descriptions.Clear();
                            descriptions[exe] = desc;
                        }
                        if (!string.IsNullOrWhiteSpace(desc)) name = desc;
                    }
                    catch { }
                }
                return new AppIdentity
                {
                    Exe = exe, AppId = id, Name = name,
                    LaunchPath = id != null ? @"shell:AppsFolder\" + id : exe,
                };
            }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Static, so it is shared by every RunningApps instance. It is emptied completely once it
        /// reaches 256 entries.
        /// </summary>
        static readonly Dictionary<string, string> descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public AppIdentity ResolvePin(string path)
        {
            AppIdentity id;
            // A null resolution is cached just like a real one.
            if (!pins.TryGetValue(path, out id)) { id = ShellIdentity.Resolve(path); pins[path] = id; }
            return id;
        }

        /// <summary>The running application this identity refers to — by identity when the
        /// shell can tell the difference, by ancestry when it cannot (shared AUMIDs).</summary>
        RunningApp FindApp(AppIdentity id, IEnumerable<AppIdentity> otherPins)
        {
            RunningApp direct = Apps.FirstOrDefault(a => AppIdentity.Matches(id, a.Identity));
            if (direct != null || id == null || string.IsNullOrEmpty(id.Exe)) return direct;
            return Apps.FirstOrDefault(a => DockRestorer.AncestorMatch(id.Exe, a.AncestorExes)
                                            && !(otherPins ?? Enumerable.Empty<AppIdentity>()).Any(o => o != id && AppIdentity.Matches(o, a.Identity)));
        }

        /// <summary>Pinned applications first, in their own order, then running ones none of
        /// which has been pinned. An application that is both appears once, where it is pinned.</summary>
        public List<DockEntry> Entries(IEnumerable<string> pinned)
        {
            var result = new List<DockEntry>();
            var pins = System.Linq.Enumerable.Take(pinned, 32).ToList();
            var resolved = System.Linq.Enumerable.Select(pins, p => ResolvePin(p)).ToList();
            pinnedIdentities = resolved;
            for (int i = 0; i < pins.Count; i++)
                result.Add(new DockEntry
                {
                    PinPath = pins[i],
                    Identity = resolved[i],
                    Running = FindApp(resolved[i], resolved),
                });
            foreach (var app in Apps)
                if (!result.Any(e => e.Running == app || AppIdentity.Matches(e.Identity, app.Identity)))
                    result.Add(new DockEntry { Identity = app.Identity, Running = app });
            return result;
        }

        /// <summary>
        /// Refreshes first, so the decision and the target use handles that exist right now. Then
        /// one of three things happens: a running group is minimized or restored as DockClick
        /// decides; a hidden main window is restored; or the application is launched.
        /// </summary>
        public void ActivateOrLaunch(DockEntry entry)
        {
            Refresh();
            RunningApp app = FindApp(entry.Identity, pinnedIdentities);
            if (app != null && app.Windows.Count > 0)
            {
                IntPtr target;
                DockClick.Action act = DockClick.Decide(app.Windows, app.Preferred,
                    ForegroundTracker.Last, w => Ops.IsIconic(w), ForegroundTracker.RootOwner, out target);
                if (act == DockClick.Action.Minimize) { DockRestorer.Minimize(target, Ops); return; }
                RestoreAsync(target, entry);
                return;
            }
            List<IntPtr> hidden = HiddenWindows(entry.Identity);
            if (hidden.Count > 0) { RestoreAsync(hidden[0], entry); return; }
            Launch(entry);
        }

        /// <summary>
        /// The launch target prefers the pin path over the identity's launch path. The three-second
        /// guard is keyed by the group key when there is one, else by the path.
        /// </summary>
        void Launch(DockEntry entry)
        {
            string path = entry.PinPath ?? entry.Identity.LaunchPath;
            if (string.IsNullOrEmpty(path)) return;
            // Clicks within three seconds launch once, because the window will open
            // moments later and launches must not pile up.
            string launchKey = entry.Identity.Key ?? path;
            DateTime at;
            if (launches.TryGetValue(launchKey, out at) && (DateTime.UtcNow - at).TotalSeconds < 3) return;
            launches[launchKey] = DateTime.UtcNow;
            Program.OpenItem(path);
        }

        /// <summary>Restore off the UI thread.</summary>
        void RestoreAsync(IntPtr window, DockEntry entry)
        {
            // A second request for a window already being restored returns here without doing
            // anything.
            lock (restoring) { if (!restoring.Add(window)) return; }
            // The dispatcher is captured on the calling thread, because the task below needs it to
            // run Launch back on the UI thread.
            var dispatcher = System.Windows.Application.Current != null ? System.Windows.Application.Current.Dispatcher : null;
            var task = System.Threading.Tasks.Task.Run(delegate()
            {
                var log = new List<string>();
                DockRestorer.Result result = DockRestorer.Result.Failed;
                try { result = DockRestorer.Restore(window, Ops, System.Threading.Thread.Sleep, log); }
                catch (Exception ex) { log.Add("error " + ex.Message); }
                finally { lock (restoring) { restoring.Remove(window); } }
                // Assigned from the worker thread once the restore has ended.
                LastRestoreLog = log;
                // Only Restored counts as success. Every other result, including an exception,
                // falls through to launching.
                if (result == DockRestorer.Result.Restored) return;

                // The window could not be brought up; launch the application instead.
                Action retry = delegate { if (!disposed && entry != null) Launch(entry); };
                if (dispatcher != null) dispatcher.BeginInvoke(retry);
                else retry();
            });
        }

        /// <summary>Close the application — every one of its windows, asking each to close the
        /// ordinary way. Only windows whose process is the application's executable are asked.</summary>
        public int CloseApplication(DockEntry entry)
        {
            Refresh();
            RunningApp app = Apps.FirstOrDefault(a => AppIdentity.Matches(a.Identity, entry.Identity));
            if (app == null) return 0;
            const uint WM_CLOSE = 0x10;
            int asked = 0;
            foreach (IntPtr h in app.Windows.ToArray())
            {
                uint pid; Native.GetWindowThreadProcessId(h, out pid);
                AppIdentity ident = ProcessIdentity(pid);
                if (pid != ownPid && Native.IsWindow(h) && ident != null
                    && string.Equals(ident.Exe, app.Identity.Exe, StringComparison.OrdinalIgnoreCase)
                    && Native.PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero)) asked++;
            }
            return asked;
        }

        /// <summary>Restore and focus an arbitrary window — the Dashboard's window list.</summary>
        internal static void Activate(IntPtr window)
        {
            System.Threading.Tasks.Task.Run(delegate()
            {
                // Same path the Dock uses.
                try { DockRestorer.Restore(window, WinOps.Instance, System.Threading.Thread.Sleep, null); } catch { }
            });
        }

        List<IntPtr> HiddenWindows(AppIdentity id) { return HiddenWindowsFor(id, null); }

        /// <summary>Hidden, titled main windows of the identified application. exeFragment,
        /// when set, is matched as a substring of the executable path instead of the identity.</summary>
        internal List<IntPtr> HiddenWindowsFor(AppIdentity id, string exeFragment)
        {
            var found = new List<IntPtr>();
            if (id == null) return found;
            var byPid = new Dictionary<uint, AppIdentity>();
            Native.EnumWindows((h, unused) =>
            {
                try
                {
                    if (Native.IsWindowVisible(h)) return true;
                    long st = Native.GetLong(h, -16).ToInt64();
                    long ex = Native.GetLong(h, Native.GWL_EXSTYLE).ToInt64();
                    var sb = new StringBuilder(256);
                    int titleLen = GetWindowText(h, sb, sb.Capacity);
                    if (titleLen == 0) return true;
                    if ((st & 0x00C00000L) != 0x00C00000L) return true;
                    var rc = new Native.RECT();
                    Native.GetWindowRect(h, out rc);
                    if (!DockRestorer.IsMainWindowCandidate(st, ex, GetWindow(h, 4 /*GW_OWNER*/), false,
                            titleLen, rc.R - rc.L, rc.B - rc.T))
                        return true;
                    uint pid;
                    Native.GetWindowThreadProcessId(h, out pid);
                    if (pid == ownPid) return true;
                    AppIdentity pi;
                    // Identities are cached per pid for this enumeration only, nulls included.
                    if (!byPid.TryGetValue(pid, out pi)) { byPid[pid] = pi = ProcessIdentity(pid); }
                    if (pi == null) return true;
                    bool match = exeFragment != null
                        ? (pi.Exe ?? "").Contains(exeFragment)
                        : AppIdentity.Matches(id, pi);
                    if (match) found.Add(h);
                }
                catch { }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>What a Dock entry pins — the original shortcut when the application is
        /// already known to the system, otherwise the executable itself.</summary>
        public string PinTarget(DockEntry entry)
        {
            if (entry.Pinned) return entry.PinPath;
            var candidates = System.Linq.Enumerable.Concat(Program.DesktopItems(), StartMenuLinks());
            string existing = candidates.FirstOrDefault(
                path => AppIdentity.Matches(ResolvePin(path), entry.Identity));
            return existing ?? entry.Identity.LaunchPath;
        }

        /// <summary>
        /// Collects every .lnk under the per-user and the all-users Start Menu, eagerly. A folder
        /// that cannot be read adds nothing.
        /// </summary>
        internal static IEnumerable<string> StartMenuLinks()
        {
            var roots = new List<string>();
            foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                                              Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) })
            {
                try { roots.AddRange(Directory.GetFiles(folder, "*.lnk", SearchOption.AllDirectories)); }
                catch { }
            }
            return roots;
        }

        /// <summary>
        /// After this, Refresh returns immediately and pending restore retries skip launching,
        /// because both check disposed. Clearing Changed detaches every subscriber.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            if (timer != null) timer.Stop();
            windowMetadata.Clear();
            Changed = null;
        }
    }
}
