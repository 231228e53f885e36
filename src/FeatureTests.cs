/*
 * Drives the application's weather, organizer, launchpad and widget code in-process and reports
 * each outcome through the supplied check callback as a pass flag plus a description. Run injects
 * a fake fetch delegate into WeatherService so request counts, URLs and failures can be
 * controlled. It then exercises WeatherWindow, OrganizerFiles and Program.SendToOrganizer against
 * the shared settings in Program.S, restoring that state in finally blocks. Screenshots of windows
 * and submenus are written as PNG files under Program.Base. LiveWeather instead uses the real
 * shared service, writes a PASS or FAIL text file and quits the application.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ClearDesk {
 internal static class FeatureTests {
  /// <summary>
  /// LocationJson is returned by the slow fetch in the cancellation test, and WeatherJson by any
  /// URL containing "open-meteo"; its 23.5 temperature is expected to display as "24°".
  /// </summary>
  const string LocationJson="{\"success\":true,\"city\":\"示例城市\",\"latitude\":31.2345,\"longitude\":121.4789}",WeatherJson="{\"current\":{\"temperature_2m\":23.5,\"relative_humidity_2m\":65,\"weather_code\":3,\"wind_speed_10m\":8.2,\"time\":\"2026-10-21T10:15\"}}";
  /// <summary>
  /// Answers location lookups by URL substring with three differently shaped payloads that all name
  /// the same city; any other URL throws an IOException, so an unexpected request surfaces as a
  /// network failure.
  /// </summary>
  static string FakeNetwork(string url){if(url.Contains("pconline"))return"{\"ip\":\"x\",\"pro\":\"示例省\",\"city\":\"示例城市\",\"region\":\"\",\"err\":\"\"}";if(url.Contains("ipip.net"))return"{\"ret\":\"ok\",\"data\":{\"ip\":\"x\",\"location\":[\"中国\",\"示例省\",\"示例城市\",\"\"]}}";if(url.Contains("bilibili"))return"{\"code\":0,\"data\":{\"country\":\"中国\",\"province\":\"示例省\",\"city\":\"示例城市\",\"latitude\":\"31.2345\",\"longitude\":\"121.4789\"}}";throw new IOException("HTTP 404");}
  /// <summary>
  /// UpdateLayout runs first so ActualWidth and ActualHeight reflect the current layout; sizes are
  /// rounded up, so a width of 280.4 yields a 281-pixel bitmap instead of clipping the edge. The
  /// PNG overwrites any earlier file of the same name.
  /// </summary>
  internal static void Capture(Window window,string name){window.UpdateLayout();var root=(FrameworkElement)window.Content;var bitmap=new RenderTargetBitmap((int)Math.Ceiling(root.ActualWidth),(int)Math.Ceiling(root.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(root);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(Path.Combine(Program.Base,name+".png")))encoder.Save(stream);}
  /// <summary>
  /// Opens the menu, waits for it to render, opens the named submenu and looks up its
  /// SubmenuSurface template part; the surface counts as light when its red channel exceeds 240,
  /// and every child item must be enabled. The surface is then saved as a PNG, and finally closes
  /// both submenu and menu so later tests start with no open popups.
  /// </summary>
  static async Task CheckSubmenu(ContextMenu menu,Window owner,string header,string name,Action<bool,string> check) { var item=menu.Items.OfType<MenuItem>().Single(m=>Equals(m.Header,header)); try { menu.PlacementTarget=owner;menu.IsOpen=true;await Task.Delay(60);item.IsSubmenuOpen=true;await Task.Delay(100);item.ApplyTemplate();var surface=(global::System.Windows.Controls.Border)item.Template.FindName("SubmenuSurface",item);check(surface!=null&&((System.Windows.Media.SolidColorBrush)surface.Background).Color.R>240&&item.Items.OfType<MenuItem>().All(m=>m.IsEnabled),"new "+name+" submenu uses the light Windows 11 styling with actionable choices");var bitmap=new RenderTargetBitmap((int)Math.Ceiling(surface.ActualWidth),(int)Math.Ceiling(surface.ActualHeight),96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(surface);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(Path.Combine(Program.Base,name+".png")))encoder.Save(stream); } finally { item.IsSubmenuOpen=false;menu.IsOpen=false; } }

  internal static async Task Run(Action<bool,string> check){
   int requests=0;string? forecastUrl=null;bool fail=false;
   // Every call increments requests before a 10 ms cancellable delay; setting fail makes every URL
   // throw, and one weather URL always answers with HTTP 503, so the service has to fall back to
   // the Open-Meteo URL.
   var service=new WeatherService(async (url,token)=>{requests++;await Task.Delay(10,token);if(fail)throw new IOException("offline");if(url.Contains("wis.qq.com"))throw new IOException("HTTP 503");if(url.Contains("open-meteo")){forecastUrl=url;return WeatherJson;}return FakeNetwork(url);},_=>Task.FromResult<GeoPlace?>(null));
   // Leaves the IP lookups as the only location path: no system location and no manual source.
   service.ExpectChina=()=>true;service.UseSystemLocation=()=>false;service.ManualSource=()=>null;
   var culture=Thread.CurrentThread.CurrentCulture;
   // fr-FR formats decimals with a comma, so the URL check below catches culture-dependent
   // formatting; the two concurrent reads test that the service coalesces them.
   try{Thread.CurrentThread.CurrentCulture=System.Globalization.CultureInfo.GetCultureInfo("fr-FR");var results=await Task.WhenAll(service.ReadAsync(false,CancellationToken.None),service.ReadAsync(false,CancellationToken.None));
   // Five requests means three location lookups, one failing weather source and one working one; a
   // second uncoalesced read would double the count.
   check(requests==5&&ReferenceEquals(results[0],results[1]),"weather concurrent refreshes share the cached result and avoid duplicate network requests (3 IP services + 1 failed + 1 working weather source)");
   // 31.2345 and 121.4789 round to two decimals as 31.23 and 121.48, whereas a culture-sensitive
   // format under fr-FR would have produced "31,23".
   check(forecastUrl!.Contains("latitude=31.23&longitude=121.48")&&!forecastUrl.Contains("31,23"),"weather sends rounded city coordinates with invariant decimal formatting");
   check(results[0].City=="示例城市"&&results[0].Temperature==23.5&&results[0].Time=="10-21 10:15"&&results[0].Source=="Open-Meteo","weather parses city temperature and observation time, falling back from the failing first source");
   // Passing true forces a full second round of five requests, taking the count to 10.
   await service.ReadAsync(true,CancellationToken.None);check(requests==10,"explicit weather refresh bypasses the cache");}
   finally{Thread.CurrentThread.CurrentCulture=culture;}
   var rejected=false;try{WeatherService.Parse("test","{\"current\":{}}");}catch(FormatException){rejected=true;}
   check(rejected,"missing weather fields are rejected instead of displaying fabricated zero values");
   // The token is cancelled before the call, so the read must throw OperationCanceledException
   // without reaching the fetch delegate.
   using(var cancellation=new CancellationTokenSource()){cancellation.Cancel();rejected=false;try{await service.ReadAsync(true,cancellation.Token);}catch(OperationCanceledException){rejected=true;}check(rejected&&requests==10,"cancelled weather refresh makes no network request");}
   var online=Program.S.WeatherOnline;WeatherWindow? weather=null;
   // The window is built while WeatherOnline is false, so showing it issues no request and shows
   // the 未联网 placeholder; later fetches are started explicitly.
   try{Program.S.WeatherOnline=false;weather=new WeatherWindow(service);weather.Show();check(requests==10&&weather.TestTemperature=="未联网","disabled online weather sends no request");
    Program.S.WeatherOnline=true;await weather.FetchAsync(true);check(weather.TestDescription.Contains("示例城市")&&weather.TestTemperature=="24°","weather component displays the automatic location and fetched temperature");Capture(weather,"weather-example");
    // With fail set every request throws, yet the earlier 24° reading must survive, with its age
    // and a network-error note in the detail text.
    fail=true;await weather.FetchAsync(true);check(weather.TestTemperature=="24°"&&weather.TestDescription.Contains("示例城市")&&weather.TestDetail.Contains("更新于")&&weather.TestDetail.Contains("网络异常")&&!weather.TestDescription.Contains("暂不可用"),"failed weather refresh keeps the previous reading and says how old it is instead of an error card");
    weather.Close();weather=null;
    var gate=new TaskCompletionSource<bool>();var cancelled=false;
    // The fetch completes gate once it starts, then waits up to 30 seconds on the token; cancelled
    // records that the window's cancellation reached it.
    var delayed=new WeatherService(async (_,token)=>{gate.TrySetResult(true);try{await Task.Delay(30000,token);}catch(OperationCanceledException){cancelled=true;throw;}return LocationJson;},_=>Task.FromResult<GeoPlace?>(null));
    delayed.UseSystemLocation=()=>false;delayed.ManualSource=()=>null;
    // Awaiting gate makes sure the request is in flight before Close, and awaiting pending
    // afterwards lets the cancellation finish before the check.
    Program.S.WeatherOnline=false;weather=new WeatherWindow(delayed);weather.Show();Program.S.WeatherOnline=true;var pending=weather.FetchAsync(true);await gate.Task;weather.Close();await pending;
    check(cancelled,"closing the weather component cancels its pending network operation");weather=null;
   }
   finally{if(weather!=null)weather.Close();Program.S.WeatherOnline=online;}
   // The box starts disabled and collapsed so the later checks can see it reopened and expanded;
   // it is removed from the shared settings again in finally.
   var box=new BoxData{Title="Feature test",Enabled=false,Collapsed=true};Program.S.Boxes.Add(box);
   // Snapshot of the open windows, used both to prove no widget is closed and to pick which
   // organizer windows to close afterwards.
   var originalWindows=Program.App.Windows.Cast<Window>().ToArray();
   // Creating note.txt twice must yield a second, different path while the first file keeps "keep
   // me".
   try { var file=OrganizerFiles.Create(box,"note.txt",false);File.WriteAllText(file,"keep me");var duplicate=OrganizerFiles.Create(box,"note.txt",false);check(file!=duplicate&&File.ReadAllText(file)=="keep me"&&File.Exists(duplicate),"organizer new file automatically numbers duplicates without overwriting content");
   var folder=OrganizerFiles.Create(box,"folder",true);check(Directory.Exists(folder)&&box.Items.Contains(folder),"organizer creates real folders and adds their references");
   check(new[]{"../escape.txt","CON.txt","bad.","a/b",""}.All(n=>!OrganizerFiles.ValidName(n)),"organizer rejects path traversal and Windows reserved filenames");
   var isolated=new BoxData{Desktop=true};check(OrganizerFiles.Folder(isolated).StartsWith(Program.Data,StringComparison.OrdinalIgnoreCase),"preview file creation stays isolated from the real desktop");
   // The file is first marked excluded; sending it twice must leave exactly one reference and
   // clear the exclusion.
   box.Excluded.Add(file);Program.SendToOrganizer(file,box);Program.SendToOrganizer(file,box);check(box.Items.Count(p=>p==file)==1&&!box.Excluded.Contains(file)&&File.ReadAllText(file)=="keep me","sending to organizer deduplicates references and leaves the original file untouched");
   var original=Program.App.Windows.OfType<OrganizerWindow>().Single(w=>w.ExportName==box.Id);
   var createMenu=original.ContextMenu;
   await CheckSubmenu(createMenu,original,"新建","organizer-create-menu",check);
   check(box.Enabled&&!box.Collapsed&&Program.App.Windows.OfType<OrganizerWindow>().Any(w=>w.ExportName==box.Id&&w.IsVisible),"sending to a disabled organizer reopens and expands it");
   check(originalWindows.All(w=>Program.App.Windows.Cast<Window>().Contains(w)),"sending to organizer does not rebuild or close other widgets");
   // A null destination creates a new box, so the box count grows by one and the newest box holds
   // the file.
   var boxesBeforeDestination=Program.S.Boxes.Count;Program.SendToOrganizer(file,null);check(Program.S.Boxes.Count==boxesBeforeDestination+1&&Program.S.Boxes.Last().Items.Contains(file),"launchpad can create a new organizer containing the selected reference");
   // The 150 ms delay lets the launchpad window open; its send submenu needs more than one entry,
   // covering existing organizers and a new one.
   Program.Launchpad();await Task.Delay(150);var pad=Program.App.Windows.OfType<LaunchpadWindow>().First();var sendMenu=pad.BuildItemMenu(file);check(sendMenu.Items.OfType<MenuItem>().Any(m=>Equals(m.Header,"发送至桌面收纳")&&m.Items.Count>1),"launchpad context menu exposes existing and new organizer destinations");
   await CheckSubmenu(sendMenu,pad,"发送至桌面收纳","launchpad-send-menu",check);pad.Close();
   }
   finally {
    // Removes boxes and closes windows created during the test, including the organizer added by
    // the null-destination send, then persists settings.
    foreach(var w in Program.App.Windows.OfType<OrganizerWindow>().Where(w=>!originalWindows.Contains(w)).ToArray()){Program.S.Boxes.RemoveAll(b=>b.Id==w.ExportName);w.Close();}
    Program.S.Boxes.Remove(box);Program.Save();
   }
   // The probe ticks every 30 ms, so each 130 ms wait allows several ticks whenever refresh is
   // active.
   var probeState=new BoxData{Width=280,Height=180};var probe=new TickProbe(probeState);probe.Show();await Task.Delay(130);
   check(probe.BackgroundReceivesInput&&probe.Count>1,"plain widget background receives pointer input beyond the title area");
   probeState.Collapsed=true;var before=probe.Count;await Task.Delay(130);check(probe.Count==before,"collapsed widgets skip periodic refresh work");
   probeState.Collapsed=false;probe.Hide();before=probe.Count;await Task.Delay(130);check(probe.Count==before,"hidden widgets skip periodic refresh work");
   probe.Show();await Task.Delay(130);check(probe.Count>before,"widget refresh resumes after it becomes visible");probe.Close();
   // A shown window gives the button and label a real visual tree for IsInteractive to walk.
   var grid=new Grid();var button=new Button{Content=new TextBlock{Text="label"}};grid.Children.Add(button);var host=new Window{Content=grid,Width=200,Height=100,ShowInTaskbar=false};host.Show();host.UpdateLayout();
   check(WidgetDrag.IsInteractive(((TextBlock)button.Content),grid),"expanded widget drag area excludes text within action buttons");
   grid.Children.Remove(button);grid.Children.Add(new TextBlock{Text="draggable label"});host.UpdateLayout();check(!WidgetDrag.IsInteractive(((TextBlock)grid.Children[0]),grid),"widget labels and blank backgrounds remain draggable");
   // These two controls are checked without being added to the grid.
   check(WidgetDrag.IsInteractive(new Slider(),grid)&&WidgetDrag.IsInteractive(new TextBox(),grid),"widget dragging does not steal slider or text input interactions");
   host.Close();
  }
  /// <summary>
  /// Uses real network access: the shared service is read once with a forced refresh, then a window
  /// is created offline and fetches without forcing a refresh.
  /// </summary>
  public static async void LiveWeather(){WeatherWindow? window=null;try{await WeatherService.Shared.ReadAsync(true);Program.S.WeatherOnline=false;window=new WeatherWindow();window.Show();Program.S.WeatherOnline=true;await window.FetchAsync(false);
   // Passes only when neither placeholder temperature is shown and the description lacks 暂不可用; the
   // report records no location values, and failure sets exit code 1.
   var ok=window.TestTemperature!="未联网"&&window.TestTemperature!="—"&&!window.TestDescription.Contains("暂不可用");File.WriteAllText(Path.Combine(Program.Base,"weather-live-test.txt"),(ok?"PASS: ":"FAIL: ")+"automatic location and real weather displayed through the application service; no location values recorded.");if(!ok)Environment.ExitCode=1;}
   catch(Exception e){File.WriteAllText(Path.Combine(Program.Base,"weather-live-test.txt"),"FAIL: "+e.GetType().Name+" / "+e.GetBaseException().GetType().Name+" / "+e.GetBaseException().HResult+" / "+(e.GetBaseException() is System.Net.WebException w?w.Status.ToString():"")+" / "+(e is System.Net.Http.HttpRequestException? e.Message : "request or display failed"));Environment.ExitCode=1;}
   finally{window?.Close();Program.Quit();} }
  /// <summary>
  /// Minimal GlassWindow whose tick increments Count every 30 ms; BackgroundReceivesInput hit-tests
  /// Root at the horizontal center, 30 px above the bottom edge.
  /// </summary>
  sealed class TickProbe : GlassWindow{internal int Count;internal TickProbe(BoxData state):base(state,"Drag probe",true){Tick(30,()=>Count++);}internal bool BackgroundReceivesInput=>Root.InputHitTest(new System.Windows.Point(Width/2,Height-30))!=null;}  }
}
