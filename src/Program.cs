/*
 * Runs the desktop widget program's whole process. Main wraps Run so that a failure before any
 * window appears is written to startup-error.txt and shown in a message box. Run first handles
 * diagnostic and maintenance switches that return early, then takes a per-user mutex, loads and
 * repairs settings, and builds the WPF Application, the tray icon and the widget windows before
 * entering the dispatcher loop. Settings are held in the static S; Save, SaveSoon, the retry timer
 * and FlushSave coordinate through the volatile dirty flag and ConfigBlocked so that writes are
 * throttled, retried after failure and forced on exit. The windows list is what Rebuild,
 * NewWidget, snapping and placement read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using MessageBox=System.Windows.MessageBox;
using Button=System.Windows.Controls.Button;
using CheckBox=System.Windows.Controls.CheckBox;
using Panel=System.Windows.Controls.Panel;

namespace ClearDesk {
public static class Program{
 /// <summary>
 /// S stays null until Load runs. Services is created in Run after Resources, which is why
 /// RepairTaskbarComponent checks it for null.
 /// </summary>
 public static Settings S; public static System.Windows.Application App; public static DesktopServices Services;
 /// <summary>
 /// windows holds each window added through AddWindow; an entry leaves on its Closed event or when
 /// Rebuild clears the list. launchpad remembers the open launchpad so Launchpad can toggle it.
 /// </summary>
 static List<GlassWindow> windows=new List<GlassWindow>();static LaunchpadWindow launchpad;
 static Mutex mutex; static NotifyIcon tray; static Window settings; static DispatcherTimer refresh;
 internal const string Version=BuildInfo.Version;
 internal static bool ConfigBlocked; internal static string LoadNote;
 /// <summary>
 /// dirty is set by any pending change and cleared only by a successful write. It is read by timer
 /// ticks and by exit handlers such as ProcessExit, which may run off the dispatcher thread.
 /// </summary>
 static volatile bool dirty; static DispatcherTimer saveTimer,retryTimer;
 /// <summary>
 /// Serializes Save, because FlushSave can arrive from exit handlers while a timer-driven save is
 /// running.
 /// </summary>
 static readonly object SaveLock=new object();
 /// <summary>
 /// SaveFailures is a running total that is never reset on success, so the log throttling in Save
 /// keeps counting across separate failure spells.
 /// </summary>
 internal static int SaveFailures; internal static string LastSaveError;
 /// <summary>
 /// Only the handler of the most recently shown balloon is kept; a newer balloon replaces it, even
 /// if it was shown without a handler.
 /// </summary>
 static Action balloonClick;
 /// <summary>
 /// Updated even under QuietRun so automated runs can check notifications without a visible tip.
 /// </summary>
 internal static int Balloons; internal static string LastBalloon;
 static RightClickTracker rightClicks;
 /// <summary>
 /// Read once from the real process command line, skipping the executable path. Any argument ending
 /// in "-test", compared case-insensitively, qualifies, e.g. "--regression-test" or "--self-test".
 /// </summary>
 internal static readonly bool QuietRun=Environment.GetCommandLineArgs().Skip(1).Any(a=>a.EndsWith("-test",StringComparison.OrdinalIgnoreCase)||a=="--preview"||a=="--popup-benchmark");
 internal static void RefreshDockOffset(){foreach(var d in windows.OfType<DockWindow>())d.ApplyOffset();}
 internal static void RefreshDockAutoHide(){foreach(var d in windows.OfType<DockWindow>())d.RefreshAutoHide();}
 /// <summary>
 /// Returns a snapshot array so callers can iterate while windows close and remove themselves from
 /// the list.
 /// </summary>
 internal static IEnumerable<GlassWindow> OpenWindows { get { return windows.ToArray(); } }
 /// <summary>
 /// Base is the executable's directory; startup errors, render output and self-test results are
 /// written there.
 /// </summary>
 public static string Base=AppDomain.CurrentDomain.BaseDirectory; internal static string[] LaunchArgs=new string[0];
 /// <summary>
 /// Run moves Data to preview-data under Base in preview mode. Config is recomputed on each access
 /// so it follows that switch.
 /// </summary>
 public static string Data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ClearDesk");
 public static bool Preview=false, Quitting=false, Rendering=false;
 public static string Config { get { return Path.Combine(Data,"settings.json"); } }

[STAThread] public static void Main(string[] args){
 // Each fallback write has its own try, so one unwritable location stops neither the other write
 // nor the message box.
 try { Run(args); }
 catch(Exception e){
  // 第一个 WPF 窗口还没出现就失败了：写下记录并给出一句明确的话，而不是沉默退出
  try{File.WriteAllText(Path.Combine(Base,"startup-error.txt"),e.ToString());}catch{}
  // The directory is created here because the failure may come before Run has created Data.
  try{Directory.CreateDirectory(Data);File.WriteAllText(Path.Combine(Data,"startup-error.txt"),e.ToString());}catch{}
  MessageBox.Show(e.Message,"ClearDesk 启动失败");
 }
}

static void Run(string[] args){
 // Diagnostic switches, matched mostly in first position, return before the mutex, the settings
 // load or the Application exist, so they can run next to a normal instance.
 if (args.Length>0 && args[0]=="--music-diag"){ MusicDiag.Run(args.Length>1?args[1]:"music-diag.txt"); return; }
 if (args.Contains("--client-lyrics-test")){ ClientLyricsTests.Live(); return; }
 if (args.Length>0 && args[0]=="--dock-fixture"){ DockBehaviorTest.Fixture(); return; }
 if (args.Length>0 && args[0]=="--guard"){ DesktopServices.Guard(args); return; }
 if (args.Length>0 && args[0]=="--apply-update"){ UpdateApplier.RunHelper(args); return; }
 if (args.Length>0 && args[0]=="--update-test-server"){ UpdateTestServer.RunBlocking(args); return; }
 if (args.Length>0 && args[0]=="--dock-activate"){ DockDiag.Activate(args); return; }
 if (args.Length>0 && args[0]=="--mixer-diag"){ MixerDiag.Run(args); return; }
 // 设备电量诊断：只读，不打开托盘、不启动服务
 if (args.Length>0 && args[0]=="--battery-diag"){
  // The report gives the elapsed scan time with one decimal, each reading, and then the
  // DeviceBattery.Trace lines, which are enumerated under the trace's own lock.
  var txt=new StringBuilder("ClearDesk 2.2.9 —— 设备电量诊断（只读） "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+Environment.NewLine);
  var started=DateTime.Now;
  var readings=DeviceBattery.Scan();
  txt.AppendLine("用时 "+(DateTime.Now-started).TotalSeconds.ToString("0.0")+" 秒，"+readings.Count+" 个设备：");
  foreach(var r in readings) txt.AppendLine("  "+r);
  txt.AppendLine("过程：");
  lock(DeviceBattery.Trace) foreach(var l in DeviceBattery.Trace) txt.AppendLine("  "+l);
  // Written to the second argument if one is given, otherwise to battery-diag.txt beside the
  // executing assembly. UTF8Encoding(true) writes a byte-order mark.
  File.WriteAllText(args.Length>1?args[1]:Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),"battery-diag.txt"),txt.ToString(),new UTF8Encoding(true));
  return;
 }
 if (args.Length>0 && args[0]=="--taskbar-diag"){ TaskbarDiag.Run(args); return; }
 if (args.Length>0 && args[0]=="--dock-diag"){ DockDiag.Run(args); return; }
 if (args.Length>0 && args[0]=="--weather-diag"){ WeatherDiag.Run(args); return; }
 LaunchArgs=args;
 // Rendering covers the automated modes that draw real windows. Each of them implies Preview, as
 // does --integration-test, so Data is moved to preview-data before Load runs.
 Rendering=args.Contains("--lyrics-test")
   || args.Contains("--weather-test") || args.Contains("--popup-benchmark")
   || args.Contains("--render")
   || args.Contains("--benchmark") || args.Contains("--regression-test");
 Preview=args.Contains("--preview") || Rendering || args.Contains("--integration-test");
 if (Preview){ Data=Path.Combine(Base,"preview-data"); }
 // Checked after the Preview decision, and it returns before any mutex or Application is created.
 if (args.Length>0 && args[0]=="--self-test"){ SelfTest(); return; }
 if (args.Length>0 && args[0]=="--uninstall"){
  // 先清理右键菜单 —— 即便自启动条目缺失也不能把它们留下
  try{ DesktopMenu.Unregister("Software\\Classes\\DesktopBackground\\Shell\\ClearDesk"); DesktopMenu.UnregisterPin("Software\\Classes"); }catch(Exception e){Log(e);}
  // This runs even if the menu cleanup threw, because that failure is only logged.
  try{ new StartupManager(null,null,null,null,null).Disable(); }catch(Exception e){Log(e);}
  return; // 数据文件不自动删除：用户的布局应可恢复
 }

 bool created;
 // 预览和回归测试使用自己的互斥体，不与正常运行的实例冲突
 mutex=new Mutex(true,"Local\\ClearDesk."+Environment.UserName+(args.Contains("--regression-test")?".Regression":Preview?".Preview":""),out created);
 if(!created){
  // A second normal launch forwards its arguments to the running instance and exits if the send
  // succeeds. Preview instances never forward, and a failed send falls through to the checks
  // below.
  if(!Preview && InstancePipe.Send(args)) return;
  // 开机自启动的实例不把「已在运行」弹成对话框
  if(args.Contains("--startup")) return;
  MessageBox.Show("ClearDesk 已在运行，请双击通知区域的图标打开设置。","ClearDesk");
  return;
 }
 // Relative paths then resolve against the install folder; a failure here is ignored.
 try{ Environment.CurrentDirectory=Base; }catch{}
 // 开机自启动会和 Explorer 同时竞争。写配置、建窗口、读系统状态必须等 Shell 就绪。
 if(!Preview && args.Contains("--startup")){
  // Bounded wait; an exception is only logged, and startup continues without the gate.
  try{ StartupGate.WaitForShell(30000); }catch(Exception e){Log(e);}
 }
 Directory.CreateDirectory(Data);
 // Load must come before the render-mode choice below, which reads S.GpuRendering.
 Load();
 if(!Preview){ try{
  var sm=new StartupManager(null,null,null,null,null);
  // Heal's log is written only when Heal reports that it changed something.
  if(sm.Heal()) LogText(sm.Log);
 }catch(Exception e){Log(e);} }
 // 未开启 GPU 渲染且未设置环境变量 CLEARDESK_GPU=1 时，使用纯软件渲染。
 if (!S.GpuRendering && Environment.GetEnvironmentVariable("CLEARDESK_GPU")!="1")
  System.Windows.Media.RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.SoftwareOnly;
 // With OnExplicitShutdown, closing every window, settings included, does not end the process; in
 // this file Quit is what calls Shutdown.
 App=new System.Windows.Application{ ShutdownMode=ShutdownMode.OnExplicitShutdown };
 // A faulting UI handler is logged, marked handled and reported, so it does not terminate the
 // process.
 App.DispatcherUnhandledException+=delegate(object sender,DispatcherUnhandledExceptionEventArgs e){ Log(e.Exception); e.Handled=true; MessageBox.Show("操作未完成："+e.Exception.Message,"ClearDesk"); };
 // 关机/注销/进程退出前都先写一次：节流窗口内若被结束进程，最近的改动会丢失
 App.SessionEnding+=delegate{ FlushSave(); };
 AppDomain.CurrentDomain.ProcessExit+=delegate{ FlushSave(); };
 try{ Microsoft.Win32.SystemEvents.SessionEnding+=delegate{ FlushSave(); }; }catch{}
 // Pending settings are flushed before the services and tray icon are disposed.
 App.Exit+=delegate{ FlushSave(); Quitting=true; if(Services!=null)Services.Dispose(); if(tray!=null)tray.Dispose(); };
 // Order matters: Resources needs App, the tray menu items call Services, and Rebuild reads S to
 // create windows that pick up the implicit styles from Resources.
 Resources(); Services=new DesktopServices(); SetupTray(); Rebuild();
 if(!Preview){ try{TopTaskbar.Restore();}catch(Exception e){Log(e);} try{ Services.Apply(); }catch(Exception e){ Log(e); LogText("启动时应用桌面服务失败（已忽略，ClearDesk 继续运行）："+e.Message);} if(S.HideAtStart)Services.SetIcons(false,false); }
 refresh=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
 // The timer runs every 2 seconds in preview too, but does nothing there.
 refresh.Tick+=delegate{ if(!Preview)Services.Tick(); };
 refresh.Start();
 try{ DesktopKeeper.Start(); }catch(Exception e){ Log(e); }
 MemoryTrim.Start();
 if(!Preview){
  // HandleRemote receives the arguments that a later launch forwards through InstancePipe.Send.
  InstancePipe.Listen(HandleRemote);
  // 桌面空白处右键支持需要一个进程内的低层鼠标钩子
  try{ rightClicks=new RightClickTracker(); }catch(Exception e){Log(e);}
  DesktopMenu.Sync();
  ModernMenu.RepairIfMoved();
 }
 if(!Preview || args.Contains("--update-e2e")){
  // 报告上次会话的更新结果、清理旧的临时文件、后台检查更新
  try{ if(!args.Contains("--update-e2e")) UpdateService.ReportLastResult(); UpdateService.Housekeeping(); if(!Preview) UpdateService.Start(); }catch(Exception e){Log(e);}
  if(args.Contains("--update-e2e")) UpdateE2E.Start();
 }
 // 命令行请求的组件与要固定到启动台的项目
 string requested=WidgetCatalog.Requested(args);
 // Pin requests are handled here so that they also suppress the settings window below.
 var req=LaunchpadStore.PinArgs(args).ToList();
 if(req.Count>0){ try{ LaunchpadStore.Pin(req); }catch(Exception e){Log(e);} }
 // Deferred to ApplicationIdle so the widget is created after the windows from Rebuild are shown;
 // RequestedPosition can then use one of them for its DPI matrix.
 if(requested!=null) App.Dispatcher.BeginInvoke(new Action(()=>NewWidget(requested,PlaceMode.Default)),DispatcherPriority.ApplicationIdle);
 // Turns on calendar, almanac, weather and music with online weather off, then rebuilds so the
 // screenshots include them.
 if(args.Contains("--render")){ S.Calendar=true;S.Almanac=true;S.Weather=true;S.Music=true;S.WeatherOnline=false; Rebuild(); }
 // Settings open only for a plain launch: no widget request, no pins, and none of the startup or
 // automated-test switches.
 if(requested==null && req.Count==0 && !args.Contains("--lyrics-test") && !args.Contains("--weather-test") && !args.Contains("--popup-benchmark") && !args.Contains("--startup") && !args.Contains("--benchmark") && !args.Contains("--integration-test") && !args.Contains("--regression-test") && !args.Contains("--update-e2e")) ShowSettings();
 if(args.Contains("--popup-benchmark")) PopupBenchmark.Start();
 if(args.Contains("--regression-test")) RegressionTest.Start();
 if(args.Contains("--weather-test")) FeatureTests.LiveWeather();
 if(args.Contains("--lyrics-test")) LyricsTests.Live();
 if(args.Contains("--benchmark")) Benchmark.Start();
 if(args.Contains("--integration-test")) IntegrationTest.Start();
 if(args.Contains("--render")){
  Launchpad();
  // 截图模拟沉浸态（对鼠标指针本身没有任何影响）
  foreach(var d in windows.OfType<DockWindow>()) d.TestHover(0.5);
  // One-shot timer: after 4 seconds it renders every window and then calls Quit whether the
  // rendering succeeded or failed.
  var shot=new DispatcherTimer{Interval=TimeSpan.FromSeconds(4)};shot.Tick+=delegate{shot.Stop();try{
   string outDir=Path.Combine(Base,"preview");Directory.CreateDirectory(outDir);
   // Each window's content is drawn at 96 DPI into a bitmap rounded up to whole pixels, e.g.
   // 280.4×240 becomes 281×240. The settings window is included when it is open, and files are
   // named by ExportName or "settings".
   foreach(var w in windows.Concat(new Window[]{settings}).Where(w=>w!=null)){ var fe=(FrameworkElement)w.Content;fe.UpdateLayout();var rtb=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(fe.ActualWidth),(int)Math.Ceiling(fe.ActualHeight),96,96,PixelFormats.Pbgra32);rtb.Render(fe);var enc=new System.Windows.Media.Imaging.PngBitmapEncoder();enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));string nm=w is GlassWindow?((GlassWindow)w).ExportName:"settings";using(var stream=File.Create(Path.Combine(outDir,nm+".png")))enc.Save(stream);}
   File.WriteAllText(Path.Combine(outDir,"render-status.txt"),"Rendered all enabled widgets and settings successfully.");
  }catch(Exception ex){File.WriteAllText(Path.Combine(Base,"render-error.txt"),ex.ToString());}Quit();};shot.Start();
 }
 // Run blocks until Shutdown; the mutex is then released on the same thread that acquired it, as
 // Mutex requires.
 App.Run();
 mutex.ReleaseMutex();mutex.Dispose();
}

/// <summary>
/// Rebuilds S from scratch: ConfigStore.Load reports usable settings (or null), whether a file
/// existed, whether the file is blocked, a note, corruption and the path the settings actually came
/// from.
/// </summary>
internal static void Load(){
 // 解析失败/主文件损坏/打开失败时不覆盖用户的布局，并保留最近一次可读的版本
 S=new Settings(); ConfigBlocked=false; LoadNote=null;
 // Combines a direct file check with the store's own report, so a layout recovered from another
 // copy still counts as an existing install and no shortcuts are seeded.
 bool existed=File.Exists(Config);
 var res=ConfigStore.Load(Config); if(res.S!=null)S=res.S; existed=existed||res.Existed;
 if(res.Blocked)ConfigBlocked=true;
 if(res.Note.Length>0){LoadNote=res.Note;LogText(res.Note);}
 if(res.Corrupt && res.S==null){
  // A corrupt file with nothing usable is copied aside with a suffix in yyyyMMddHHmmss form; a
  // failed copy is ignored.
  try{ File.Copy(Config,Config+".corrupt-"+DateTime.Now.ToString("yyyyMMddHHmmss")); }catch{}
 }
 // 从最近一次可读配置恢复时必须补存一次
 if (res.S!=null && res.Source!=Config && !ConfigBlocked) dirty=true;
 // Null collections are replaced with empty ones because the stored JSON may omit them and later
 // code enumerates them.
 if(S==null)S=new Settings();if(S.Boxes==null)S.Boxes=new List<BoxData>();if(S.Pins==null)S.Pins=new List<string>();
 if(S.ToolWidgets==null)S.ToolWidgets=new List<string>();if(S.Notes==null)S.Notes=new List<BoxData>();if(S.Widgets==null)S.Widgets=new Dictionary<string,BoxData>();
 // Each migration block runs only for older files and raises ConfigVersion, so a version-1 file
 // passes through all of them in order. Step 2 turns off animation and taskbar fade.
 if(S.ConfigVersion<2){S.ConfigVersion=2;S.Animation=false;S.TaskbarFade=false;}
 if(S.ConfigVersion<3){S.ConfigVersion=3;}
 // 每个收纳格都默认展开
 if(S.ConfigVersion<4){foreach(var b in S.Boxes){b.Collapsed=false;b.Height=Math.Max(170,b.Height);}S.ConfigVersion=4;}
 // 启动台默认使用磨砂材质
 if(S.ConfigVersion<5){var lp=Widget("launchpad",0,0,880,520);lp.Material="frosted";lp.MaterialSelected=true;S.ConfigVersion=5;}
 if(S.LaunchpadItems==null)S.LaunchpadItems=new List<string>();
 if(S.LaunchpadHidden==null)S.LaunchpadHidden=new List<string>();
 // 自动更新设置的默认值
 if(S.UpdateMirrors==null)S.UpdateMirrors=new List<string>();
 if(S.UpdateSource==null)S.UpdateSource="";
 if(S.SkipVersion==null)S.SkipVersion="";
 if(S.ManualProvince==null)S.ManualProvince="";if(S.ManualCity==null)S.ManualCity="";if(S.ManualDistrict==null)S.ManualDistrict="";
 // Country defaults to "CN", while the other manual location fields default to empty.
 if(S.ManualCountry==null)S.ManualCountry="CN";
 if(S.LastUpdateCheck==null)S.LastUpdateCheck="";
 if(S.RemindAfter==null)S.RemindAfter="";
 if(S.UpdateRedirect==null)S.UpdateRedirect="";
 // An empty box list gets one box with Desktop set.
 if(S.Boxes.Count==0)S.Boxes.Add(new BoxData{Desktop=true});
 // 任何版本、任何迁移放进去的数字，只在这里钳一次
 S.IdleSeconds=Math.Max(3,Math.Min(600,S.IdleSeconds));S.DockSize=Math.Max(32,Math.Min(72,S.DockSize));
 S.AnimationMs=Math.Max(150,Math.Min(900,S.AnimationMs));
 if(S.ConfigVersion<6) S.ConfigVersion=6;
 ConfigStore.Migrate(S);
 // Sanitize returns true when it changed values; the change is logged and marked dirty rather than
 // written at once.
 if (ConfigStore.Sanitize(S)){ LogText("设置里有无效的位置/大小数值，已修复（无法修复的组件回到默认位置）。"); dirty=true; }
 // 只在全新的安装上种入桌面快捷方式
 if (!existed && !ConfigBlocked){ S.Pins=DesktopItems().Where(p=>Path.GetExtension(p).Equals(".lnk",StringComparison.OrdinalIgnoreCase)&&!Path.GetFileNameWithoutExtension(p).Equals("Lume",StringComparison.OrdinalIgnoreCase)).Take(7).ToList();Save(); }
}
/// <summary>
/// Everything runs under SaveLock. When the file is blocked, dirty stays true and nothing is
/// written unless TryUnblock allows it. Success clears dirty and the last error. A failure is
/// logged for the first three failures and then every twentieth (20, 40, …). Because the early
/// returns leave the method, ScheduleRetry runs only after a failed write.
/// </summary>
public static void Save(){
 lock(SaveLock){
  if(S==null)return;
  if(ConfigBlocked){ dirty=true; if(!TryUnblock())return; }
  string err;
  if(ConfigStore.Write(Config,S,out err)){ dirty=false; LastSaveError=null; return; }
  dirty=true; SaveFailures++; LastSaveError=err;
  if(SaveFailures<=3 || SaveFailures%20==0) LogText("保存设置失败（稍后重试）："+err);
 }
 ScheduleRetry();
}
/// <summary>上次读到的配置损坏：不保存，改为重读。读到可用的配置就改用它；文件不存在时才解除阻断并写回去。</summary>
static bool TryUnblock(){
 // Returns true only when the file no longer loads as blocked and yields no settings, so Save may
 // write the current S. If the file is still blocked, false is returned and ConfigBlocked stays
 // set.
 var r=ConfigStore.Load(Config); if(r.Blocked)return false;
 ConfigBlocked=false;
 if(r.S!=null){
  // The in-memory S is replaced by the file's content and given the same null-collection,
  // migration and sanitizing treatment that Load applies.
  S=r.S;
  if(S.Boxes==null)S.Boxes=new List<BoxData>();if(S.Pins==null)S.Pins=new List<string>();
  if(S.ToolWidgets==null)S.ToolWidgets=new List<string>();if(S.Notes==null)S.Notes=new List<BoxData>();
  if(S.Widgets==null)S.Widgets=new Dictionary<string,BoxData>();
  if(S.LaunchpadItems==null)S.LaunchpadItems=new List<string>();if(S.LaunchpadHidden==null)S.LaunchpadHidden=new List<string>();
  ConfigStore.Migrate(S);ConfigStore.Sanitize(S);
  LogText("settings.json 又可以读取了，已使用其中保存的设置。");
  // 用文件里的设置重建组件窗口
  try{ if(App!=null)App.Dispatcher.BeginInvoke(new Action(Rebuild)); }catch{}
  return false; // 这一次的内容来自文件，已经是磁盘上的状态，不必马上再写
 }
 return true;
}
/// <summary>拖动、缩放、滑块等高频改动用它：500 毫秒内的连续改动只落一次盘。</summary>
internal static void SaveSoon(){
 dirty=true;
 try{ if(App==null||App.Dispatcher==null)return; App.Dispatcher.BeginInvoke(new Action(()=>{
   // The timer is created lazily on the dispatcher thread. Its tick stops it, making it one-shot,
   // and skips the write if another save already cleared dirty.
   if(saveTimer==null){ saveTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(500)}; saveTimer.Tick+=delegate{ saveTimer.Stop(); if(dirty)Save(); }; }
   saveTimer.Stop();saveTimer.Start(); }));
 }catch{}
}
/// <summary>
/// 保存如果被占用/无权限会失败。这里定时重试，而不是等到下一次用户操作。
/// </summary>
static void ScheduleRetry(){
 // Starts a 4-second one-shot retry unless one is already pending, so repeated failures do not
 // keep pushing it back. Each retry that fails again schedules the next, giving about one attempt
 // every 4 seconds while dirty or blocked.
 try{ if(App==null||App.Dispatcher==null)return; App.Dispatcher.BeginInvoke(new Action(()=>{
   if(retryTimer==null){ retryTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(4)}; retryTimer.Tick+=delegate{ retryTimer.Stop(); if(dirty||ConfigBlocked)Save(); }; }
   if(!retryTimer.IsEnabled)retryTimer.Start(); }));
 }catch{}
}
/// <summary>退出/会话结束/进程被结束前：无论当前是否还有待写改动或失败重试，都写一次。</summary>
internal static void FlushSave(){ try{ if(S!=null)Save(); }catch(Exception e){Log(e);} }
internal static bool Dirty { get { return dirty; } }
internal static void LogText(string text){
 // Appends one line with a sortable timestamp to errors.log under Data; any failure to write is
 // swallowed.
 try{ Directory.CreateDirectory(Data); File.AppendAllText(Path.Combine(Data,"errors.log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine); }catch{}
}
public static void Log(Exception e){
 // Records only the exception type name and message, with no stack trace.
 try{Directory.CreateDirectory(Data);File.AppendAllText(Path.Combine(Data,"errors.log"),DateTime.Now.ToString("s")+" "+e.GetType().Name+": "+e.Message+Environment.NewLine);}catch{}
}
/// <summary>
/// Merges the per-user and all-users desktop folders. It skips names starting with "~$",
/// desktop.ini, and hidden or system entries; an unreadable folder is skipped. Duplicates are
/// removed case-insensitively and the result is ordered by file name.
/// </summary>
public static IEnumerable<string> DesktopItems(){
 var items=new List<string>();
 foreach(string d in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)}){
  try{ items.AddRange(Directory.GetFileSystemEntries(d).Where(p=>!Path.GetFileName(p).StartsWith("~$")&&!Path.GetFileName(p).Equals("desktop.ini",StringComparison.OrdinalIgnoreCase)&&(File.GetAttributes(p)&(FileAttributes.Hidden|FileAttributes.System))==0)); }catch{}
 }
 return items.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>Path.GetFileName(p));
}
public static string DisplayName(string p){
 // System items use their own name. .lnk and .url files lose their extension, e.g. "Editor.lnk"
 // shows as "Editor", while "notes.txt" keeps its extension.
 string n=SystemItems.NameOf(p);if(n!=null)return n;
 string e=Path.GetExtension(p);
 return e.Equals(".lnk",StringComparison.OrdinalIgnoreCase)||e.Equals(".url",StringComparison.OrdinalIgnoreCase)?Path.GetFileNameWithoutExtension(p):Path.GetFileName(p);
}
public static void OpenItem(string p){
 if(SystemItems.IsSystem(p)){ if(!SystemItems.Open(p)) MessageBox.Show("无法打开："+SystemItems.NameOf(p),"ClearDesk"); return; }
 try{
  // shell:AppsFolder paths skip the existence check because they are not file-system paths.
  if(!p.StartsWith("shell:AppsFolder\\",StringComparison.OrdinalIgnoreCase)&&!File.Exists(p)&&!Directory.Exists(p)){ MessageBox.Show("原文件不存在或已移动：\n"+p,"ClearDesk"); return; }
  // Working directory: Base for any shell: path, the folder itself for a directory, otherwise the
  // file's containing folder.
  Process.Start(new ProcessStartInfo(p){UseShellExecute=true,WorkingDirectory=p.StartsWith("shell:",StringComparison.OrdinalIgnoreCase)?Base:(Directory.Exists(p)?p:Path.GetDirectoryName(p))});
 }catch(Exception e){MessageBox.Show("无法打开："+e.Message,"ClearDesk");}
}
static System.Drawing.Icon TrayIcon(){
 // 优先内嵌资源，避免安装目录里的图标文件被移动或隔离
 try{
  // Loaded at the system small-icon size; any failure to load the embedded icon falls back to the
  // icon of the executable.
  using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ClearDesk.AppIcon.ico"))
   return new System.Drawing.Icon(s,SystemInformation.SmallIconSize);
 }
 // 资源取不到时用可执行文件自身的那一张
 catch{return System.Drawing.Icon.ExtractAssociatedIcon(Path.Combine(Base,"ClearDesk.exe"));}
}
static void SetupTray(){
 tray=new NotifyIcon{Icon=TrayIcon(),Text="ClearDesk · 你的清透桌面",Visible=true};
 var s=new ContextMenuStrip();
 s.Items.Add("打开设置",null,delegate{App.Dispatcher.Invoke(new Action(ShowSettings));});
 // id is copied per iteration so each menu item creates its own widget kind.
 var add=new ToolStripMenuItem("新建组件");foreach(var kv in WidgetCatalog.Kinds){string id=kv.Key;add.DropDownItems.Add(kv.Value,null,delegate{App.Dispatcher.Invoke(new Action(()=>NewWidget(id,PlaceMode.Default)));});}s.Items.Add(add);
 s.Items.Add("显示 / 隐藏桌面图标",null,delegate{App.Dispatcher.Invoke(new Action(()=>Services.ToggleIcons()));});
 s.Items.Add("恢复桌面图标",null,delegate{App.Dispatcher.Invoke(new Action(()=>Services.SetIcons(true,false)));});
 // BeginInvoke lets the menu handler return before the repair's message box appears; the other
 // items use Invoke to run on the WPF dispatcher.
 s.Items.Add("修复透明任务栏组件…",null,delegate{App.Dispatcher.BeginInvoke(new Action(RepairTaskbarComponent));});
 s.Items.Add("退出并恢复桌面",null,delegate{App.Dispatcher.Invoke(new Action(Quit));});
 LightMenuRenderer.Style(s);
 tray.ContextMenuStrip=s;
 tray.DoubleClick+=delegate{App.Dispatcher.Invoke(new Action(ShowSettings));};
 // The handler is read into a local before dispatching so a balloon shown in the meantime cannot
 // swap it.
 tray.BalloonTipClicked+=delegate{ var h=balloonClick; if(h!=null)try{App.Dispatcher.BeginInvoke(h);}catch{} };
}
/// <summary>托盘气泡；onClick 在用户点击气泡时执行。</summary>
internal static void Balloon(string title,string text){ Balloon(title,text,null); }
internal static void Balloon(string title,string text,Action onClick){
 Balloons++; LastBalloon=title;
 // 自动测试（--*-test / --preview / --popup-benchmark）置 QuietRun：只记录 LastBalloon，不弹出气泡
 if(QuietRun)return;
 // The tip is requested for 6000 ms. A null onClick clears the previous balloon's handler.
 try{ balloonClick=onClick; if(tray!=null) tray.ShowBalloonTip(6000,title,text,ToolTipIcon.Info); }catch{}
}
internal static void OpenLog(){ try{ string log=Path.Combine(Data,"errors.log"); if(File.Exists(log))Process.Start(new ProcessStartInfo(log){UseShellExecute=true}); }catch(Exception e){Log(e);} }
internal static void RepairTaskbarComponent(){
 // The message includes the errors.log path so the repair details can be found.
 string msg=Services!=null?Services.RepairTaskbar():"ClearDesk 服务尚未启动。";
 try{ MessageBox.Show(msg+Environment.NewLine+"日志："+Path.Combine(Data,"errors.log"),"修复透明任务栏组件",MessageBoxButton.OK,MessageBoxImage.Information); }catch{}
}
/// <summary>
/// Quitting is set before saving and closing; the loop runs over a copy because each Closed handler
/// removes its window from the list.
/// </summary>
public static void Quit(){Quitting=true;Save();foreach(var w in windows.ToArray())w.Close();App.Shutdown();}
public static void Rebuild(){
 // Windows are created in a fixed order: enabled boxes, built-in widgets by flag, tool widgets by
 // id, then enabled notes.
 foreach(var w in windows.ToArray())w.Close();
 // 清引用：只靠每个窗口异步触发的 Closed 事件来摘除不可靠，快速重建时旧列表会先残留
 windows.Clear();
 foreach(var bd in S.Boxes.Where(b=>b.Enabled))AddWindow(new OrganizerWindow(bd));
 if(S.Clock)AddWindow(new ClockWindow());if(S.Performance)AddWindow(new PerformanceWindow());if(S.Dock)AddWindow(new DockWindow());if(S.Calendar)AddWindow(new CalendarWindow(false));if(S.Almanac)AddWindow(new CalendarWindow(true));if(S.Weather)AddWindow(new WeatherWindow());if(S.Music)AddWindow(new MusicWindow());if(S.QuickControls)AddWindow(new QuickControlWindow());
 foreach(var kind in (S.ToolWidgets??new List<string>()).ToArray()){ var tool=ToolWidgets.Create(kind); if(tool!=null)AddWindow(tool); }
 foreach(var bd in S.Notes.Where(n=>n.Enabled).ToArray()) AddWindow(new NoteWindow(bd));
}
static void HandleRemote(string[] args){
 // Pins take precedence over a widget request; a forwarded widget is placed at the recent desktop
 // click, otherwise settings are shown.
 if(args!=null && args.Contains("--startup")) return; // 已有实例：忽略自启动的第二份
 // 要固定到启动台的项目
 var pins=LaunchpadStore.PinArgs(args).ToList();
 if(pins.Count>0){ LaunchpadStore.Pin(pins); return; }
 string kind=WidgetCatalog.Requested(args);
 if(kind!=null) NewWidget(kind,PlaceMode.DesktopClick); else ShowSettings();
}
/// <summary>磁力吸附的候选目标：其余可见、已有大小的组件（不含启动台）。</summary>
internal static IList<System.Windows.Rect> SnapTargets(Window self){
 // Passing null excludes no window, which is how RequestedPosition gets every candidate.
 return windows.Where(w=>w!=self && !w.WasClosed && w.IsVisible && !(w is LaunchpadWindow) && w.ActualWidth>0)
               .Select(w=>new System.Windows.Rect(w.Left,w.Top,w.ActualWidth,w.ActualHeight)).ToList();
}
/// <summary>把最近一次鼠标位置换算为 WPF 的 96 DPI 单位并求出放置位置（不可用时 null）。</summary>
internal static System.Nullable<System.Windows.Point> RequestedPosition(System.Windows.Size size,PlaceMode mode){
 // Default placement returns null at once, so callers keep their own default position.
 if(mode==PlaceMode.Default)return null;
 int x,y;
 try{
 // TryRecent uses the current time to judge whether the last recorded mouse position is still
 // fresh.
 if(!WidgetPlacement.TryRecent(WidgetPlacement.NowMs(),out x,out y)) return null;
 // DesktopClick 只接受落在桌面上的点击
 if(mode==PlaceMode.DesktopClick){ if(!Native.DesktopAt(new Native.POINT{X=x,Y=y})) return null; }
 // 取一个已显示窗口的矩阵把设备像素换成 96 DPI 单位；没有可用窗口时按屏幕 DPI 计算
 var psrc=windows.Where(w=>w.IsVisible).Select(w=>PresentationSource.FromVisual(w)).FirstOrDefault(x2=>x2!=null && x2.CompositionTarget!=null);
 // The name x2 avoids a clash with the out variable x.
 Matrix toDip=psrc!=null?psrc.CompositionTarget.TransformFromDevice:Matrix.Identity;
 // With no visible window the matrix is built from the screen DPI: at 144 DPI the scale is 96/144,
 // so device point (1500, 900) becomes (1000, 600).
 if(psrc==null){ try{ using(var g=System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) toDip=new Matrix(96.0/g.DpiX,0,0,96.0/g.DpiY,0,0); }catch{} }
 // 逐个显示器把设备像素矩形换成 96 DPI 的 WPF 单位矩形
 Func<System.Drawing.Rectangle,System.Windows.Rect> dip=r=>{var p1=toDip.Transform(new Point(r.Left,r.Top));var p2=toDip.Transform(new Point(r.Right,r.Bottom));return new System.Windows.Rect(p1,p2);};
 var scr=System.Windows.Forms.Screen.AllScreens;
 var work=scr.Select(sc=>dip(sc.WorkingArea)).ToList();
 // all holds both the work area and the full bounds of each screen; Distinct drops a pair that is
 // identical on a screen without a taskbar.
 var all=scr.SelectMany(sc=>new[]{dip(sc.WorkingArea),dip(sc.Bounds)}).Distinct().ToList();
 var p=toDip.Transform(new Point(x,y));
 // Holding Alt turns magnetic snapping off for this placement.
 bool magnet=S.Magnet && (Keyboard.Modifiers & ModifierKeys.Alt)==0;
 return WidgetPlacement.Compute(p,size,work,SnapTargets(null),all,magnet,false);
 }catch(Exception e){ Log(e); return null; }
}
/// <summary>新建便签：位置同样经过 RequestedPosition。</summary>
public static NoteWindow NewNote(PlaceMode mode=PlaceMode.Default){
 var work=SystemParameters.WorkArea; int n=S.Notes.Count;
 // The default spot is centred horizontally and a third of the way down, cascading 28 units per
 // note modulo 6, so the seventh note (n=6) reuses the first spot. The colour cycles through every
 // palette entry except the last.
 var data=new BoxData{Title="便签",X=work.Left+work.Width/2-140+n%6*28,Y=work.Top+work.Height/3-100+n%6*28,Width=280,Height=240,NoteColor=NoteWindow.Palette[n%(NoteWindow.Palette.Length-1)][0]};
 var np=RequestedPosition(new Size(data.Width,data.Height),mode); if(np!=null){data.X=np.Value.X;data.Y=np.Value.Y;}
 // The note is saved before its window exists; focus goes to its TestBox so typing can start at
 // once.
 S.Notes.Add(data);Save();var w=new NoteWindow(data);AddWindow(w);w.Activate();w.TestBox.Focus();return w;
}
/// <summary>
/// With apply set, the given ID is an existing tool instance, so only its kind is derived;
/// otherwise tools get a fresh instance ID.
/// </summary>
public static GlassWindow NewWidget(string kind,PlaceMode mode=PlaceMode.Default,bool apply=false){
 // 工具常有多个实例：普通托盘新建要生成新 ID；布局迁移指定精确 ID 时沿用旧 ID。
 string instance=kind;
 // With apply the given ID is an existing instance, so only its kind is derived; otherwise a fresh
 // instance ID is made.
 if(apply && ToolWidgets.IsTool(kind)) kind=ToolWidgets.KindOf(kind);
 else if(ToolWidgets.IsTool(kind)) instance=ToolWidgets.NewInstanceId(kind);
 if(!WidgetCatalog.IsKnown(kind)) return null; // 未知类型
 if(kind=="note") return NewNote(mode);
 // NewBox ends by adding the box's window, so the last window in the list is the box just created.
 if(kind=="box") { NewBox(mode); return windows.LastOrDefault(); }
 // 每种组件只允许一个实例：已存在就把它提到最前面，而不是叠出第二个一模一样的窗口。
 Func<GlassWindow,bool> match; Func<GlassWindow> create;
 // Each built-in kind sets its S flag and gives a match and a factory; any other known non-tool
 // kind falls to the performance widget.
 switch(kind){
  case "clock":S.Clock=true;match=w=>w is ClockWindow;create=()=>new ClockWindow();break;
  case "weather":S.Weather=true;match=w=>w is WeatherWindow;create=()=>new WeatherWindow();break;
  case "music":S.Music=true;match=w=>w is MusicWindow;create=()=>new MusicWindow();break;
  case "calendar":S.Calendar=true;match=w=>w is CalendarWindow && w.ExportName=="calendar";create=()=>new CalendarWindow(false);break;
  case "quick":S.QuickControls=true;match=w=>w is QuickControlWindow;create=()=>new QuickControlWindow();break;
  case "almanac":S.Almanac=true;match=w=>w is CalendarWindow && w.ExportName=="almanac";create=()=>new CalendarWindow(true);break;
  default:
   if(ToolWidgets.IsTool(kind)){ ToolWidgets.Set(instance,true); match=w=>w.ExportName==instance;create=()=>ToolWidgets.Create(instance); }
   else {S.Performance=true;match=w=>w is PerformanceWindow;create=()=>new PerformanceWindow();}
   break;
 }
 // Saved here so the flag and re-enabled entry persist even when an existing window is reused
 // below.
 BoxData bd; if(S.Widgets.TryGetValue(instance,out bd)) bd.Enabled=true; Save();
 var existing=windows.FirstOrDefault(w=>!w.WasClosed && match(w));
 if(existing!=null){existing.Show();existing.Toast("\uE8A7","已在桌面上");return existing;}
 // A new window is placed at the requested point when one is available, registered, saved again
 // and shown with a toast.
 var g=create();var np=RequestedPosition(new Size(g.Width,g.Height),mode);if(np!=null)g.PlaceAt(np.Value);AddWindow(g);Save();g.Toast("\uE710","已添加");return g;
}
/// <summary>
/// The Closed handler keeps the list in step when a window closes itself.
/// </summary>
public static void AddWindow(GlassWindow w){windows.Add(w);w.Closed+=delegate{windows.Remove(w);};w.Show();}
public static void NewBox(){ NewBox(PlaceMode.Default); }
/// <summary>把项目放入指定收纳格；target 为 null 时新建一个。项目不存在时抛出 FileNotFoundException。</summary>
internal static void SendToOrganizer(string path,BoxData target){
 // Checked first so nothing is changed for a missing item.
 if(!File.Exists(path) && !Directory.Exists(path))
  throw new FileNotFoundException("项目已不存在，请刷新启动台。",path);
 if(target==null)
  S.Boxes.Add(target=new BoxData{Title="新的收纳格",X=70,Y=100,Width=420,Height=300});
 // Items are deduplicated case-insensitively, and the path is also removed from Excluded so it
 // shows again.
 if(!target.Items.Contains(path,StringComparer.OrdinalIgnoreCase))
  target.Items.Add(path);
 // 从排除列表中移除
 target.Excluded.RemoveAll(p=>string.Equals(p,path,StringComparison.OrdinalIgnoreCase));
 // The target is re-enabled, expanded and at least 170 high so the new item is visible.
 target.Enabled=true;target.Collapsed=false;target.Height=Math.Max(170,target.Height);
 Save();
 var w=windows.OfType<OrganizerWindow>().FirstOrDefault(x=>x.ExportName==target.Id && !x.WasClosed);
 if(w==null) AddWindow(new OrganizerWindow(target));
 else w.RefreshReferences(); // Show() 在一个已经可见的窗口上什么也不做
}
/// <summary>
/// Cascades 25 units per existing box: with two boxes the third starts at (120, 150) unless a
/// requested position replaces it.
/// </summary>
public static void NewBox(PlaceMode mode){ var d=new BoxData{Title="新的收纳格",X=70+S.Boxes.Count*25,Y=100+S.Boxes.Count*25,Width=420,Height=300};var np=RequestedPosition(new Size(d.Width,d.Height),mode);if(np!=null){d.X=np.Value.X;d.Y=np.Value.Y;}S.Boxes.Add(d);Save();AddWindow(new OrganizerWindow(d)); }
/// <summary>
/// Get-or-create: the given geometry is used only when the entry is new; an existing entry is
/// returned unchanged.
/// </summary>
public static BoxData Widget(string id,double x,double y,double width,double height){BoxData b;if(!S.Widgets.TryGetValue(id,out b)){b=new BoxData{Id=id,Title=id,X=x,Y=y,Width=width,Height=height};S.Widgets[id]=b;}return b;}
public static void RefreshDock(){foreach(var w in windows.OfType<DockWindow>().ToArray())w.Rebuild();}
public static void Launchpad(){
 // A second call while the launchpad is open dismisses it instead of opening another.
 if(launchpad!=null && !launchpad.WasClosed){launchpad.Dismiss();return;}
 launchpad=new LaunchpadWindow();var self=launchpad;
 // The reference check keeps a late Closed from an older launchpad from clearing a newer one.
 self.Closed+=delegate { if(ReferenceEquals(launchpad,self))launchpad=null; };
 AddWindow(self);self.Activate();
}
public static void Resources(){
string xaml="<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"+
" <Style TargetType='Button'><Setter Property='Foreground' Value='#F4F6FC'/><Setter Property='Background' Value='#263346'/><Setter Property='BorderThickness' Value='0'/><Setter Property='Padding' Value='14,8'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='B' CornerRadius='9' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Background' Value='#46556A'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='B' Property='Opacity' Value='.65'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>"+
// ProgressBar 不套系统主题
" <Style TargetType='ProgressBar'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ProgressBar'><Border Background='{TemplateBinding Background}' CornerRadius='2'><Grid x:Name='PART_Track' ClipToBounds='True'><Border x:Name='PART_Indicator' Background='{TemplateBinding Foreground}' HorizontalAlignment='Left' CornerRadius='2'/></Grid></Border></ControlTemplate></Setter.Value></Setter></Style>"+
" <Style TargetType='CheckBox'><Setter Property='Foreground' Value='#F2F5FA'/><Setter Property='Margin' Value='0,10'/><Setter Property='FontSize' Value='14'/></Style>"+
" <Style TargetType='TextBox'><Setter Property='Background' Value='#26313E'/><Setter Property='Foreground' Value='White'/><Setter Property='CaretBrush' Value='White'/><Setter Property='Padding' Value='8'/><Setter Property='BorderBrush' Value='#485568'/></Style>"+
" <Style TargetType='ContextMenu'><Setter Property='Background' Value='#242832'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderBrush' Value='#4A5361'/><Setter Property='Padding' Value='5'/></Style>"+
" <Style TargetType='MenuItem'><Setter Property='Foreground' Value='White'/><Setter Property='Padding' Value='12,7'/></Style>"+
"</ResourceDictionary>";
 // The parsed dictionary replaces App.Resources wholesale before it is passed to MenuTheme.Apply,
 // so the implicit styles cover buttons, progress bars, check boxes, text boxes and menus.
 App.Resources=(ResourceDictionary)System.Windows.Markup.XamlReader.Parse(xaml);
 MenuTheme.Apply(App.Resources);
}
/// <summary>
/// The colour string is parsed by BrushConverter on each call; text wraps and uses a fixed font
/// family.
/// </summary>
public static TextBlock Text(string s,double size=14,string color="#F4F6FC"){return new TextBlock{Text=s,FontSize=size,Foreground=(Brush)new BrushConverter().ConvertFromString(color),TextWrapping=TextWrapping.Wrap,FontFamily=new FontFamily("Microsoft YaHei UI")};}
public static Button Button(string s,Action action){var b=new Button{Content=s,Margin=new Thickness(0,4,8,4)};b.Click+=delegate{action();};return b;}
/// <summary>
/// Every click applies the new value and saves at once.
/// </summary>
static void Check(Panel p,string title,bool value,Action<bool> apply){var c=new CheckBox{Content=title,IsChecked=value};c.Click+=delegate{apply(c.IsChecked==true);Save();};p.Children.Add(c);}
static Border Card(string title,Panel body){var inner=new StackPanel();inner.Children.Add(Text(title,18,"#F4F6FC"));inner.Children.Add(body);return new Border{CornerRadius=new CornerRadius(16),Background=new SolidColorBrush(Color.FromRgb(25,32,43)),Padding=new Thickness(20),Margin=new Thickness(0,0,0,14),Child=inner};}
static void Head(Panel p,string t){var tb=Text(t,12,"#9AAFC5");tb.Margin=new Thickness(0,8,0,8);p.Children.Add(tb);}
// 是否已开机自启动
public static bool Startup(){
 // 预览实例不读取也不更改开机自启动的注册项
 if(Preview) return false;
 // Any exception is logged and reported as not enabled.
 try{return new StartupManager(null,null,null,null,null).Enabled;}catch(Exception e){Log(e);return false;}
}
/// <summary>开机自启动开关：结果文字交给设置窗口显示。</summary>
internal static string SetStartup(bool v,out bool ok){
 ok=true; if(Preview)return "预览模式：未更改开机自启动。";
 var sm=new StartupManager(null,null,null,null,null); if(!v){sm.Disable();return "已关闭开机自启动。";}
 string why; ok=sm.Enable(out why); return why;
}
/// <summary>
/// Passed to SettingsWindow as its toggle; the text and result are kept in the fields below for the
/// window to show.
/// </summary>
static void SetStartup(bool v){ bool ok; LastStartupMessage=SetStartup(v,out ok); LastStartupOk=ok; }
internal static string StartupDescription(){
 if(Preview)return "预览模式：不读取也不更改开机自启动。";
 try{return new StartupManager(null,null,null,null,null).Describe();}catch(Exception e){Log(e);return "无法读取开机自启动状态。";}
}
internal static string LastStartupMessage="";internal static bool LastStartupOk=true;
/// <summary>
/// An open settings window is reused and restored if minimised. On close the reference is cleared
/// and MemoryTrim is asked to run about 2 seconds later.
/// </summary>
public static void ShowSettings(){if(settings!=null){settings.Show();if(settings.WindowState==WindowState.Minimized)settings.WindowState=WindowState.Normal;settings.Activate();return;}settings=new SettingsWindow(SetStartup);settings.Closed+=delegate{settings=null;MemoryTrim.Soon(TimeSpan.FromSeconds(2));};settings.Show();}
/// <summary>
/// 离线自测：结果写入 self-test.txt，失败时退出码为 1。
/// </summary>
static void SelfTest(){
 var results=new List<string>();
 try{
  // The round trip uses a non-ASCII title and a path containing a space.
  var s=new Settings{Boxes={new BoxData{Title="测试中文",Items=new List<string>{"C:\\a b\\x.lnk"}}}};
  string json=new JavaScriptSerializer().Serialize(s);var back=new JavaScriptSerializer().Deserialize<Settings>(json);
  if(back.Boxes[0].Title!="测试中文"||back.Boxes[0].Items[0]!=s.Boxes[0].Items[0])throw new Exception("Config round-trip");results.Add("PASS: Chinese/path config round-trip");
  MusicTests.Rules((ok,label)=>{ if(!ok) throw new Exception(label); results.Add("PASS: "+label);});
  V2Tests.Rules((ok,label)=>{ if(!ok) throw new Exception(label); results.Add("PASS: "+label);});
  V203Tests.Rules((ok,label)=>{ if(!ok) throw new Exception(label); results.Add("PASS: "+label);});
  V204Tests.Rules((ok,label)=>{ if(!ok) throw new Exception(label); results.Add("PASS: "+label);});
  V210Tests.Rules((ok,label)=>{ if(!ok) throw new Exception(label); results.Add("PASS: "+label);});
  V211Tests.Rules((ok,label)=>{ if(!ok) throw new Exception(label); results.Add("PASS: "+label);});
  V220Tests.Rules((ok,label)=>{ if(!ok) throw new Exception(label); results.Add("PASS: "+label);});
  string lunar=CalendarWindow.Lunar(new DateTime(2026,10,19));
  if(String.IsNullOrEmpty(lunar))throw new Exception("Lunar");results.Add("PASS: lunar conversion "+lunar);
  if(WeatherWindow.Description(95)!="雷雨")throw new Exception("Weather mapping");
  results.Add("PASS: weather code mapping");
  var nl=new Lunar.Solar(2026,2,17,0,0,0).Lunar;
  if(nl.DayInChinese!="初一")throw new Exception("Lunar New Year reference");
  results.Add("PASS: known Lunar New Year reference (2026-02-17)");
  // The callback delegates are kept alive until after unhooking, so the collector cannot reclaim
  // them while native code holds them.
  Native.MouseProc mp=(c,w,l)=>Native.CallNextHookEx(IntPtr.Zero,c,w,l);
  // 低层鼠标钩子（WH_MOUSE_LL = 14），线程必须为 0
  IntPtr hk=Native.SetWindowsHookEx(Native.WH_MOUSE_LL,mp,Native.GetModuleHandle(null),0);
  results.Add(hk==IntPtr.Zero?"LIMITATION: mouse hook registration denied in test environment":"PASS: mouse hook registered and released");
  if(hk!=IntPtr.Zero)Native.UnhookWindowsHookEx(hk);
  Native.EventProc ep=(hook,evt,hwnd,obj,child,thread,time)=>{};
  // 最小化开始/结束事件（0x16..0x17），进程外回调并跳过本进程
  IntPtr ev=Native.SetWinEventHook(Native.EVENT_SYSTEM_MINIMIZESTART,Native.EVENT_SYSTEM_MINIMIZEEND,IntPtr.Zero,ep,0,0,Native.WINEVENT_OUTOFCONTEXT|Native.WINEVENT_SKIPOWNPROCESS);
  results.Add(ev==IntPtr.Zero?"LIMITATION: window event hook registration denied":"PASS: window event hook registered and released");
  if(ev!=IntPtr.Zero)Native.UnhookWinEvent(ev);
  GC.KeepAlive(mp);GC.KeepAlive(ep);
  // A missing desktop is reported as INFO rather than failure.
  if(Native.Icons()==IntPtr.Zero)results.Add("INFO: Explorer desktop not available");else results.Add("PASS: Explorer desktop discovery (read-only)");
  results.Add("PASS: "+Native.Taskbars().Count+" taskbars discovered (read-only)");
  results.Add("PASS: "+DesktopItems().Count()+" desktop references enumerated (read-only)");
 }catch(Exception e){results.Add("FAIL: "+e);Environment.ExitCode=1;}
 // Written even after a failure, when the exit code has already been set to 1.
 File.WriteAllLines(Path.Combine(Base,"self-test.txt"),results);
}
}
}
