/*
 * Checks the Dock's exit animation using two synthetic running apps instead of real processes.
 * With an empty pin list, both apps appear as temporary items. The test then removes them and
 * samples Dock test properties at fixed delays to follow the exit from the retiring visual to the
 * settled state. It also covers rapid consecutive closes, hiding mid-exit, and the absence of a
 * render loop afterwards. The original app list and pin list are restored in the finally block.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using System.Threading.Tasks; using System.Windows;
namespace ClearDesk {
static class DockTransitionsTest {
 static RunningApp Fixture(string key,string exe){
  // The handle value 1 is a placeholder, so no real window backs these entries.
  return new RunningApp{Identity=new AppIdentity{Key=key,AppId=key,Exe=exe,Name=key,LaunchPath=exe},Title=key,Windows={new IntPtr(1)}};
 }
 internal static async Task Run(DockWindow dock,Action<bool,string> check){
  // Restoring works by reassigning these saved references, because the test replaces both lists
  // rather than editing them.
  RunningApps monitor=dock.TestRunning; List<RunningApp> savedApps=monitor.Apps; List<string> savedPins=Program.S.Pins;
  RunningApp first=Fixture("transition-one",Path.Combine(Program.Base,"ClearDesk.exe"));
  RunningApp second=Fixture("transition-two",Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"));
  try{
   await Task.Delay(600); Program.S.Pins=new List<string>(); monitor.Apps=new List<RunningApp>{first,second};
   dock.Rebuild(); await Task.Delay(350); double before=dock.TestPlateWidth;
   monitor.Apps.Remove(second); dock.Rebuild();
   check(dock.TestTransitioning&&dock.TestRetiringCount==1,"closed temporary item keeps a noninteractive exit visual during transition");
   await Task.Delay(80); check(dock.TestRetiringOpacity>0&&dock.TestRetiringOpacity<1,"departing icon has an intermediate fade opacity");
   // With a DockSize of 48 and a starting width of 200, the sampled width must fall strictly
   // between 143 and 200, which shows a partial shrink.
   double mid=dock.TestPlateWidth; check(mid<before&&mid>before-Program.S.DockSize-9,"Dock background shrinks continuously instead of jumping to final width");
   // Rapid closes retarget rather than stacking duplicate exit-only icons.
   monitor.Apps.Remove(first); dock.Rebuild();
   await Task.Delay(650); check(!dock.TestTransitioning&&dock.TestRetiringCount==0&&dock.TestTemporaryCount==0&&!dock.TestHasSeparator,"rapid consecutive closes settle without duplicate icons, gaps or separator");
   // Re-add then hide mid-transition to prove transient visuals clear immediately and do not leave a stale temporary item or ticker.
   monitor.Apps=new List<RunningApp>{first,second}; dock.Rebuild(); await Task.Delay(350);
   // Hide is called immediately after Rebuild, while the exit transition has just started.
   monitor.Apps.Remove(second); dock.Rebuild(); dock.Hide();
   check(!dock.TestTransitioning&&dock.TestRetiringCount==0,"hiding Dock during an exit clears transient visuals immediately");
   dock.Show(); await Task.Delay(100);
   check(dock.TestTemporaryCount==1&&Math.Abs(dock.TestMaxScale-1)<0.001,"showing Dock after interrupted exit restores correct items and normal scale");
   int frames=dock.AnimatedFrames; await Task.Delay(250);
   // An unchanged frame count across 250 ms shows that animation stopped once the transition
   // settled.
   check(dock.AnimatedFrames==frames,"settled Dock transition leaves no ongoing hover render loop");
  } finally {
   Program.S.Pins=savedPins; monitor.Apps=savedApps; dock.Rebuild(); await Task.Delay(350);
  }
 }
}
}
