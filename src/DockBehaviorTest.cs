/*
 * Runs two kinds of test code against the live Dock: a small WPF window process used as a test
 * target, and an async acceptance sequence that drives the Dock and Launchpad. Fixture shows one
 * window, shuts itself down after three minutes, and with --cancel-close-once refuses its first
 * close request. Run creates a shortcut to the same executable, starts two fixture processes from
 * it, and walks one application identity through several stages in order. The stages are grouping,
 * metadata caching, pinning, restore on click, unpinning and close. Launchpad dismissal and the
 * outside-click hook count are checked last. The pin list is snapshotted first and restored in the
 * finally block, and the fixture processes are closed there too.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Diagnostics; using System.Globalization; using System.IO;
using System.Reflection; using System.Media; using System.Runtime.InteropServices; using System.Runtime.Serialization; using System.Runtime.Serialization.Json;
using System.Security.Principal; using System.Text; using System.Text.RegularExpressions; using System.Threading;
using System.Threading.Tasks; using System.Windows; using System.Windows.Automation; using System.Windows.Controls;
using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Animation; using System.Windows.Media.Effects;
using System.Windows.Media.Imaging; using Microsoft.Win32;
namespace ClearDesk {
static class DockBehaviorTest {
 internal static void Fixture() {
  Application app=new Application();
  Window w=new Window{Title="ClearDesk test fixture "+Process.GetCurrentProcess().Id,Width=360,Height=220,
   Icon=AppBrand.Icon,
   Background=Brushes.DarkSlateBlue,Content=new TextBlock{Text="Dock lifecycle test window",FontSize=20,Foreground=Brushes.White,Margin=new Thickness(25)}};
  // The watchdog stops the fixture after three minutes even if the test never closes it.
  System.Windows.Threading.DispatcherTimer watchdog=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMinutes(3)}; watchdog.Tick+=(a,b)=>app.Shutdown(); watchdog.Start();
  bool cancelOnce=Environment.GetCommandLineArgs().Contains("--cancel-close-once");
  // The flag is cleared after the first cancellation, so a second close request on the same window
  // goes through.
  w.Closing+=(sender,e)=>{ if(cancelOnce){ e.Cancel=true; cancelOnce=false; } }; app.Run(w);
 }
 internal static async Task Run(DockWindow dock,Action<bool,string> check){
  // The pins are copied to an array so the finally block can restore the original list even though
  // the test adds and removes the shortcut.
  string[] pins=Program.S.Pins.ToArray();
  Process one=null; Process two=null;
  string shortcut=Path.Combine(Program.Data,"dock-fixture.lnk");
  try {
  // Both COM objects are released in the inner finally, even when creating or saving the shortcut
  // throws.
  dynamic b=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
  dynamic c=null;
  try {
  c=b.CreateShortcut(shortcut); c.TargetPath=Path.Combine(Program.Base,"ClearDesk.exe"); c.Arguments="--dock-fixture"; c.Save();
  } finally { if(c!=null) Marshal.ReleaseComObject(c); Marshal.ReleaseComObject(b); }
  AppIdentity identity=ShellIdentity.Resolve(shortcut);
  check(identity.Exe==AppIdentity.Normalize(Path.Combine(Program.Base,"ClearDesk.exe")),"shortcut is matched by executable identity");
  // Launch independently so the shortcut item is clearly running unpinned before it is added.
  one=Process.Start(new ProcessStartInfo(Path.Combine(Program.Base,"ClearDesk.exe"),"--dock-fixture --cancel-close-once"){UseShellExecute=false});
  two=Process.Start(new ProcessStartInfo(Path.Combine(Program.Base,"ClearDesk.exe"),"--dock-fixture"){UseShellExecute=false});
  RunningApps monitor=dock.TestRunning;
  RunningApp running=null;
  // This polls up to 40 times at 100 ms, about four seconds, until one application groups both
  // windows. On timeout, running is null or has fewer windows, and the next check reports the
  // failure.
  for(int i=0;i<40;i++){ await Task.Delay(100); monitor.Refresh(); running=monitor.Apps.FirstOrDefault(a=>AppIdentity.Matches(a.Identity,identity)); if(running!=null&&running.Windows.Count==2)break; }
  check(running!=null&&running.Windows.Count==2,"two windows of one application are grouped as one temporary Dock item");
  // A second scan of two real top-level windows should reuse cached metadata;
  // across a repeated Dock scan for the same PID and window class it should not
  // call the process/executable/metadata COM path again.
  using(RunningApps metadata=new RunningApps()) {
   var cold=Stopwatch.StartNew(); metadata.Refresh(); cold.Stop();
   // A cold scan must read metadata at least twice, then 12 more refreshes must add no reads at
   // all.
   int coldReads=metadata.MetadataReads;
   var warm=Stopwatch.StartNew(); for(int i=0;i<12;i++) metadata.Refresh(); warm.Stop();
   int additionalReads=metadata.MetadataReads-coldReads;
   check(coldReads>=2 && additionalReads==0,"12 repeated Dock scans reuse metadata for real test windows without additional COM lookups");
   string report=Path.Combine(Program.Base,"dock-scan-cache.txt");
   // The mean warm time is the total divided by 12, and invariant culture keeps the decimal point
   // fixed.
   File.WriteAllText(report,"Cold metadata reads: "+coldReads+"\nAdditional reads across 12 warm scans: "+additionalReads+"\nCold scan ms: "+cold.Elapsed.TotalMilliseconds.ToString("0.00",CultureInfo.InvariantCulture)+"\nMean warm scan ms: "+(warm.Elapsed.TotalMilliseconds/12).ToString("0.00",CultureInfo.InvariantCulture)+"\n");
  }
  dock.Rebuild();
  check(dock.TestTemporaryCount>0&&dock.TestHasSeparator,"running unpinned applications create the temporary section and separator");
  // Pin from a running menu without changing session or duplicating identity.
  Program.S.Pins.Add(shortcut); Program.Save(); dock.Rebuild();
  List<DockEntry> entries=monitor.Entries(Program.S.Pins);
  DockEntry[] matched=entries.Where(e=>AppIdentity.Matches(e.Identity,identity)).ToArray();
  check(matched.Length==1&&matched[0].Pinned&&matched[0].IsRunning,"pinning a running app moves it to fixed section without duplicate and keeps running dot");
  // Repeated clicks must restore the existing window instead of launching another copy.
  _=running.Preferred;
  // Minimizing every window makes a restore visible through IsIconic after the two activations.
  foreach(IntPtr h in running.Windows) Native.ShowWindow(h,Native.SW_MINIMIZE);
  await Task.Delay(250);
  monitor.ActivateOrLaunch(matched[0]); monitor.ActivateOrLaunch(matched[0]);
  await Task.Delay(500); monitor.Refresh();
  running=monitor.Apps.First(a=>AppIdentity.Matches(a.Identity,identity));
  // A second launched copy would leave the two fixture processes unaffected, so the window count
  // of 2 is what shows no extra copy appeared.
  check(running.Windows.Any(h=>!Native.IsIconic(h))&&running.Windows.Count==2&&!one.HasExited&&!two.HasExited,"repeated Dock clicks restore an existing minimized window without launching another instance");
  // Unpinning must keep the running item in the temporary section.
  Program.S.Pins.Remove(shortcut); Program.Save(); dock.Rebuild();
  DockEntry temporary=monitor.Entries(Program.S.Pins).Single(e=>AppIdentity.Matches(e.Identity,identity));
  check(!temporary.Pinned&&temporary.IsRunning,"unpinning an open application keeps it in temporary section");
  // The shortcut is pinned again so the final close check can expect the pinned item to survive.
  Program.S.Pins.Add(shortcut); Program.Save(); dock.Rebuild();
  // Dock close must ask the application normally rather than using a rude
  // process kill; the fixture can cancel the first close safely.
  check(monitor.CloseApplication(matched[0])==2,"Dock close sends normal close requests to all application windows");
  await Task.Delay(500); monitor.Refresh();
  running=monitor.Apps.FirstOrDefault(a=>AppIdentity.Matches(a.Identity,identity));
  check(running!=null&&running.Windows.Count==1&&!one.HasExited,"application can cancel Dock close and retain its window and running dot");
  // This time only the surviving window is asked. Its cancel flag is already cleared, so it
  // closes.
  check(monitor.CloseApplication(matched[0])==1,"Dock close retries the surviving application window without terminating its process");
  await Task.Delay(500); monitor.Refresh();
  entries=monitor.Entries(Program.S.Pins);
  matched=entries.Where(e=>AppIdentity.Matches(e.Identity,identity)).ToArray();
  check(matched.Length==1&&matched[0].Pinned&&!matched[0].IsRunning,"closing last window retains pinned item and clears running dot");
  // Unpinning an application that is no longer running removes its only item.
  Program.S.Pins.Remove(shortcut); dock.Rebuild();
  check(!monitor.Entries(Program.S.Pins).Any(e=>AppIdentity.Matches(e.Identity,identity)),"closed unpinned application is removed from Dock");
  check(AppBrand.Icon.PixelWidth>=256,"embedded application icon includes high-resolution frame");
  // Launchpad outside-window and backdrop acceptance checks.
  Program.Launchpad(); await Task.Delay(350);
  LaunchpadWindow pad=Program.App.Windows.OfType<LaunchpadWindow>().First();
  int frostCount=FrostedBackdrop.ActiveCount; GlassPane surface=pad.TestSurface;
  RenderTargetBitmap rendered=new RenderTargetBitmap((int)surface.ActualWidth,(int)surface.ActualHeight,96,96,PixelFormats.Pbgra32);
  // Pbgra32 stores bytes as blue, green, red, alpha, so alpha[3] is the centre pixel's alpha,
  // which must lie in 1–127.
  rendered.Render(surface); byte[] alpha=new byte[4]; rendered.CopyPixels(new Int32Rect(rendered.PixelWidth/2,rendered.PixelHeight/2,1,1),alpha,4,0);
  check(alpha[3]>0&&alpha[3]<128&&!surface.FrostEnabled,"launchpad background retains alpha transparency with no wallpaper layer");
  Native.RECT bounds; Native.GetWindowRect(new WindowInteropHelper(pad).Handle,out bounds);
  // The midpoint of the window rectangle in screen coordinates stands for a click inside.
  pad.CheckOutside(new Native.POINT{X=(bounds.L+bounds.R)/2,Y=(bounds.T+bounds.B)/2}); await Task.Delay(200);
  check(!pad.WasClosed,"click inside launchpad does not dismiss it");
  // A point 20 pixels up and left of the top-left corner is outside the window.
  pad.CheckOutside(new Native.POINT{X=bounds.L-20,Y=bounds.T-20}); await Task.Delay(250);
  check(pad.WasClosed,"click outside launchpad dismisses it without requiring another process to activate");
  check(FrostedBackdrop.ActiveCount==frostCount,"launchpad does not create a wallpaper backdrop during dismissal");
  int baseline=OutsideClickWatcher.ActiveCount;
  // Disposing the watcher at the end of the using block must bring the count back to the baseline.
  using(new OutsideClickWatcher(_=>{})) check(OutsideClickWatcher.ActiveCount==baseline+1,"outside-click observer registers successfully");
  check(OutsideClickWatcher.ActiveCount==baseline,"outside-click observer releases its hook");
  } finally {
   Program.S.Pins=pins.ToList(); Program.Save(); dock.Rebuild();
   // Each process gets a normal close first and is killed only if it hasn't exited within 1000 ms.
   // Errors are ignored, and Dispose runs either way.
   foreach(Process p in new[]{one,two}) if(p!=null){ try{ if(!p.HasExited){p.CloseMainWindow(); if(!p.WaitForExit(1000))p.Kill();}}catch{} p.Dispose(); }
  }
 }
}
}
