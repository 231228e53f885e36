/*
 * Shows a box of file and folder references as a glass window, backed by a BoxData state. For
 * boxes with State.Desktop set, the box also shows the desktop's items and system icons. Refresh
 * merges State.Items with those desktop entries into `all`, and Filter narrows `all` by the search
 * text into the FluidGrid. Menu actions, drops and reorders change State, call Program.Save and
 * then Refresh. For desktop boxes, watchers on the user and common desktop folders restart a 400
 * ms debounce timer, which triggers Refresh. The resize grips and the collapse toggle write their
 * size back to State.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO;
using System.Linq;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Automation;
namespace ClearDesk{
public class OrganizerWindow:GlassWindow{
 /// <summary>
 /// `all` is the merged, unfiltered list of item paths. binFull stays null while the recycle bin is
 /// not tracked or its state has not yet been read.
 /// </summary>
 readonly FluidGrid items=new FluidGrid();readonly Border searchBox;readonly TextBox search;readonly Button foldButton;readonly Grid chrome=new Grid();DispatcherTimer debounce;List<string> all=new List<string>();readonly List<System.IO.FileSystemWatcher> watchers=new List<System.IO.FileSystemWatcher>();bool searchOpen;MenuItem systemMenu;bool? binFull;
 protected override UIElement TextLayer{get{return chrome;}}
 public OrganizerWindow(BoxData state):base(state,state.Title,false){
  // The base Header is moved into a three-row chrome grid: a 58 px header, the items, and a 14 px
  // bottom strip. The 58 matches the collapsed height used in SetCollapsed.
  Root.Children.Remove(Layout);Layout.Children.Remove(Header);Root.Children.Add(chrome);chrome.RowDefinitions.Add(new RowDefinition{Height=new GridLength(58)});chrome.RowDefinitions.Add(new RowDefinition());chrome.RowDefinitions.Add(new RowDefinition{Height=new GridLength(14)});
  Header.Margin=new Thickness(22,0,16,0);Header.LastChildFill=true;Header.Children.Clear();
  Heading.Text="▦   "+State.Title;Heading.FontSize=13;Heading.VerticalAlignment=VerticalAlignment.Center;Heading.ToolTip="拖动标题移动 · 拖动边缘调整尺寸";
  foldButton=new Button{Template=FluidUI.IconTemplate(),Width=28,Height=30,FontSize=17,Content="⌃",Foreground=new SolidColorBrush(Color.FromArgb(180,255,255,255))};DockPanel.SetDock(foldButton,Dock.Right);foldButton.Click+=(_,__)=>ToggleCollapsed();Header.Children.Add(foldButton);
  var searchButton=new Button{Template=FluidUI.IconTemplate(),Content=new Border{Width=29,Height=29,CornerRadius=new CornerRadius(15),Background=new SolidColorBrush(Color.FromArgb(25,255,255,255)),BorderBrush=new SolidColorBrush(Color.FromArgb(80,255,255,255)),BorderThickness=new Thickness(1),Child=new TextBlock{Text="⌕",FontSize=20,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}},Width=32,Height=32,ToolTip="搜索桌面项目"};DockPanel.SetDock(searchButton,Dock.Right);Header.Children.Add(searchButton);
  search=new TextBox{FontSize=12,BorderThickness=new Thickness(0),Background=Brushes.Transparent,Padding=new Thickness(0),VerticalContentAlignment=VerticalAlignment.Center};
  searchBox=new Border{Width=0,Height=30,ClipToBounds=true,CornerRadius=new CornerRadius(15),Background=new SolidColorBrush(Color.FromArgb(38,0,0,0)),Margin=new Thickness(0,0,8,0),Child=new Border{Padding=new Thickness(12,0,10,0),Child=search}};DockPanel.SetDock(searchBox,Dock.Right);Header.Children.Add(searchBox);
  Header.Children.Add(Heading);chrome.Children.Add(Header);
  // The open width is min(190, Width - 180). For example, a 300 px window gives 120. Closing
  // clears the text, which triggers TextChanged and so shows every item again.
  searchButton.Click+=(_,__)=>{searchOpen=!searchOpen;searchBox.BeginAnimation(WidthProperty,new DoubleAnimation(searchOpen?Math.Min(190,Width-180):0,TimeSpan.FromMilliseconds(210)){EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});if(searchOpen)search.Focus();else search.Text="";};
  search.TextChanged+=(_,__)=>Filter();
  search.KeyDown+=(_,e)=>{if(e.Key==Key.Escape){search.Text="";searchOpen=false;searchBox.BeginAnimation(WidthProperty,new DoubleAnimation(0,TimeSpan.FromMilliseconds(180)));}};
  items.Margin=new Thickness(14,0,14,0);Grid.SetRow(items,1);chrome.Children.Add(items);
  items.Open=Program.OpenItem;items.MenuFor=ItemMenu;items.Reorder=Reorder;
  AddResizeGrip(HorizontalAlignment.Right,VerticalAlignment.Stretch,8,double.NaN,Cursors.SizeWE,true,false);
  AddResizeGrip(HorizontalAlignment.Stretch,VerticalAlignment.Bottom,double.NaN,8,Cursors.SizeNS,false,true);
  AddResizeGrip(HorizontalAlignment.Right,VerticalAlignment.Bottom,18,18,Cursors.SizeNWSE,true,true);
  AllowDrop=true;DragOver+=(_,e)=>{if(e.Data.GetDataPresent(DataFormats.FileDrop)){e.Effects=DragDropEffects.Link;e.Handled=true;}};
  // A dropped path is appended only if it exists on disk and is not already in Items, with the
  // duplicate check matching case-sensitively. The box is saved and refreshed even when nothing
  // was added.
  Drop+=(_,e)=>{if(e.Data.GetDataPresent(DataFormats.FileDrop)){foreach(var f in (string[])e.Data.GetData(DataFormats.FileDrop))if((File.Exists(f)||Directory.Exists(f))&&!State.Items.Contains(f))State.Items.Add(f);Program.Save();Refresh();e.Handled=true;}};
  // Toggling list mode only needs Filter, because `all` itself does not change.
  ContextMenu.Items.Insert(1,Item("网格 / 列表模式",()=>{State.List=!State.List;Filter();Program.Save();}));
  ContextMenu.Items.Insert(2,Item("新建收纳格",()=>Program.NewBox(PlaceMode.LastRightClick)));
  ContextMenu.Items.Insert(3,Item("刷新桌面项目",Refresh));
  // Clearing Excluded lets desktop items and system icons that were removed from the box come back
  // on the next merge.
  ContextMenu.Items.Insert(4,Item("恢复隐藏的引用",()=>{State.Excluded.Clear();Refresh();Program.Save();}));
  ContextMenu.Items.Insert(5,Item("重命名收纳格",Rename));
  // The submenu is rebuilt on every open, so each entry's check mark reflects the current `all`.
  systemMenu=new MenuItem{Header="添加系统图标"};systemMenu.SubmenuOpened+=(_,__)=>FillSystemMenu();FillSystemMenu();ContextMenu.Items.Insert(6,systemMenu);
  Tick(3000,CheckRecycleBin);
  var create=new MenuItem{Header="新建"};create.Items.Add(Item("文件夹",()=>OrganizerFiles.Prompt(this,State,"新建文件夹",true,Refresh)));create.Items.Add(Item("文本文档",()=>OrganizerFiles.Prompt(this,State,"新建文本文档.txt",false,Refresh)));create.Items.Add(Item("Markdown 文档",()=>OrganizerFiles.Prompt(this,State,"新建文档.md",false,Refresh)));ContextMenu.Items.Add(create);
  // The widget entry is found by reference equality between its Data and this State. The
  // confirmation dialog defaults to No.
  ContextMenu.Items.Add(new Separator());ContextMenu.Items.Add(Item("删除收纳格",()=>{var entry=WidgetManager.List().FirstOrDefault(x=>x.Kind=="box"&&x.Data==State);if(entry!=null)WidgetManager.Delete(entry,text=>MessageBox.Show(text,"ClearDesk · 删除收纳格",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No)==MessageBoxResult.Yes);}));
  ContextMenu.Items.Add(Item("打开新建文件所在文件夹",()=>{var f=OrganizerFiles.Folder(State);Directory.CreateDirectory(f);Program.OpenItem(f);}));
  Refresh();Watch();
  // The timer is stopped and the watchers are disposed, so later desktop changes do nothing.
  Closed+=(_,__)=>{if(debounce!=null)debounce.Stop();foreach(var w in watchers)w.Dispose();};
 }
 protected override bool HeaderDoubleClickCollapses => false;
 void ToggleCollapsed(){State.Collapsed=!State.Collapsed;SetCollapsed();Program.Save();}
 protected override void SetCollapsed(){
  // The null checks let this run before the controls are assigned.
  if(items==null)return;items.Visibility=State.Collapsed?Visibility.Collapsed:Visibility.Visible;
  if(foldButton!=null){foldButton.Content=State.Collapsed?"⌄":"⌃";foldButton.ToolTip=State.Collapsed?"展开收纳，显示图标":"收起收纳";AutomationProperties.SetName(foldButton,State.Collapsed?"展开收纳":"收起收纳");}
  // The target height is 58 when collapsed, otherwise max(170, State.Height); a stored 120 gives
  // 170. Any running animation is cleared and Height is set first. The animation uses
  // FillBehavior.Stop, so Height keeps the final value once it ends.
  var from=ActualHeight>0?ActualHeight:Height;var to=State.Collapsed?58:Math.Max(170,State.Height);BeginAnimation(HeightProperty,null);Height=to;
  if(IsLoaded)BeginAnimation(HeightProperty,new DoubleAnimation(from,to,TimeSpan.FromMilliseconds(210)){FillBehavior=FillBehavior.Stop,EasingFunction=new CubicEase{EasingMode=EasingMode.EaseOut}});
 }
 void AddResizeGrip(HorizontalAlignment ha,VerticalAlignment va,double w,double h,Cursor cursor,bool horizontal,bool vertical){
  var grip=new System.Windows.Controls.Primitives.Thumb{HorizontalAlignment=ha,VerticalAlignment=va,Width=w,Height=h,Cursor=cursor,Opacity=.06,Template=(ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Thumb'><Border Background='White'/></ControlTemplate>")};
  Point start=new Point();double startW=0,startH=0;
  // The height animation is cleared so Height reads its real local value. The starting cursor
  // position and size are captured, and every delta is measured from these.
  grip.DragStarted+=(_,e)=>{BeginAnimation(HeightProperty,null);start=CursorInfo.Dip(this);startW=Width;startH=Height;};
  grip.DragDelta+=(_,__)=>{
   if(State.Locked||State.Collapsed)return;
   var area=SystemParameters.WorkArea;var now=CursorInfo.Dip(this);double nw=horizontal?startW+now.X-start.X:Width,nh=vertical?startH+now.Y-start.Y:Height;
   // Snapping applies when magnet mode is on and Alt is not held. The snapped edge is turned back
   // into a size by subtracting Left or Top.
   if(Program.S.Magnet&&(Keyboard.Modifiers&ModifierKeys.Alt)==0){var snap=MagnetSnap.SnapResize(new Rect(Left,Top,Math.Max(1,nw),Math.Max(1,nh)),Program.SnapTargets(this),CursorInfo.Areas(this),MagnetSnap.Threshold,horizontal,vertical);if(snap.SnappedX)nw=snap.X-Left;if(snap.SnappedY)nh=snap.Y-Top;GuideOverlay.Show(snap.Guides);}else GuideOverlay.Hide();
   // The width is at least 280 and at most the distance to the work area's right edge, but that
   // limit never drops below 280. For example, Left 1700 with area.Right 1920 gives a limit of
   // 220, raised to 280.
   if(horizontal)Width=Math.Max(280,Math.Min(Math.Max(280,area.Right-Left),nw));
   if(vertical)Height=Math.Max(170,Math.Min(Math.Max(170,area.Bottom-Top),nh));
   State.Width=Width;State.Height=Height;
  };
  grip.DragCompleted+=(_,__)=>{GuideOverlay.Hide();Program.Save();};
  Root.Children.Add(grip);
 }
 void FillSystemMenu(){
  systemMenu.Items.Clear();
  foreach(var entry in SystemItems.All)systemMenu.Items.Add(Item(entry.Name,()=>SetSystemItem(entry.Path,!HasItem(entry.Path)),HasItem(entry.Path)));
 }
 internal bool HasItem(string path)=>all!=null&&all.Contains(path,StringComparer.OrdinalIgnoreCase);
 /// <summary>
 /// Only system paths are accepted. Adding a path removes it from Excluded and appends it once,
 /// comparing case-insensitively. Removing a path from a desktop box also excludes it, so the
 /// desktop merge does not bring it back. The menu is rebuilt afterwards so its check marks update.
 /// </summary>
 internal void SetSystemItem(string path,bool present){if(!SystemItems.IsSystem(path))return;if(present){State.Excluded.RemoveAll(x=>string.Equals(x,path,StringComparison.OrdinalIgnoreCase));if(!State.Items.Contains(path,StringComparer.OrdinalIgnoreCase))State.Items.Add(path);}else{State.Items.RemoveAll(x=>string.Equals(x,path,StringComparison.OrdinalIgnoreCase));if(State.Desktop&&!State.Excluded.Contains(path,StringComparer.OrdinalIgnoreCase))State.Excluded.Add(path);}Program.Save();Refresh();FillSystemMenu();}
 internal MenuItem TestSystemMenu=>systemMenu;internal ContextMenu TestItemMenu(string path)=>ItemMenu(path);
 /// <summary>
 /// The icon is refreshed only when the fullness changes from a value already recorded. The first
 /// check after tracking starts only records the value.
 /// </summary>
 void CheckRecycleBin(){
  if(!HasItem(SystemItems.RecycleBin.Path))
  {binFull=null;return;}
  var full=SystemItems.RecycleBinFull();
  if(binFull.HasValue&&binFull.Value!=full)items.RefreshIcon(SystemItems.RecycleBin.Path);
  binFull=full;
 }
 internal void TestCheckRecycleBin()=>CheckRecycleBin();
 void Refresh(){
  // State.Items come first, so their order wins. Duplicates are removed case-insensitively,
  // keeping the first occurrence, and then Excluded entries are removed by exact match.
  all=(State.Items.Concat(State.Desktop?Program.DesktopItems().Concat(SystemItems.OnDesktop()):Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Where(p=>!State.Excluded.Contains(p))).ToList();
  Filter();
 }
 /// <summary>
 /// An empty search matches every item, because IndexOf with an empty string returns 0.
 /// </summary>
 void Filter(){items.SetItems(all.Where(p=>Program.DisplayName(p).IndexOf(search.Text??"",StringComparison.CurrentCultureIgnoreCase)>=0),State.List);}
 /// <summary>
 /// Moves `from` to just before `to` in the full merged list: with [A,B,C], moving C onto A gives
 /// [C,A,B]. The whole list, desktop entries included, then becomes State.Items. If `to` is not
 /// found, nothing changes.
 /// </summary>
 void Reorder(string from,string to){if(from==to)return;var list=all.ToList();list.Remove(from);int index=list.IndexOf(to);if(index<0)return;list.Insert(index,from);State.Items=list;Program.Save();Refresh();}
 ContextMenu ItemMenu(string path){
  var c=new ContextMenu();c.Items.Add(Item("打开",()=>Program.OpenItem(path)));
  if(AdminRun.Supported(path)){
   var admin=Item("以管理员身份运行",()=>AdminRun.Run(path,false));admin.Tag="admin";c.Items.Add(admin);}
  if(SystemItems.IsRecycleBin(path)){
   // binFull is cleared so the check records the new state, and a successful empty always refreshes the icon.
   var empty=Item("清空回收站",()=>{if(SystemItems.Empty(new WindowInteropHelper(this).Handle)){binFull=null;CheckRecycleBin();items.RefreshIcon(SystemItems.RecycleBin.Path);}});
   // Whether emptying is allowed is checked again every time the menu opens.
   empty.IsEnabled=SystemItems.RecycleBinFull();c.Opened+=(_,__)=>empty.IsEnabled=SystemItems.RecycleBinFull();
   c.Items.Add(empty);
  }
  // Pinning to the Dock is offered only for non-system paths, and a path is added to Pins only if
  // it is not already there.
  if(!SystemItems.IsSystem(path))
   c.Items.Add(Item("固定到 Dock",()=>{if(!Program.S.Pins.Contains(path)){Program.S.Pins.Add(path);Program.Save();Program.RefreshDock();}}));
  if(!SystemItems.IsSystem(path)&&!LaunchpadStore.IsPinned(path))
   c.Items.Add(Item("固定到启动台",()=>LaunchpadStore.Pin(new[]{path})));
  // For desktop boxes the path is also excluded, otherwise the next desktop merge would re-add it.
  c.Items.Add(Item("从这个格子移除引用",()=>{State.Items.Remove(path);if(State.Desktop&&!State.Excluded.Contains(path))State.Excluded.Add(path);Program.Save();Refresh();}));
  return c;
 }
 /// <summary>
 /// Nothing is saved here; the caller saves.
 /// </summary>
 internal void SetTitle(string title){State.Title=title;Heading.Text="▦   "+title;Title="ClearDesk · "+title;}
 internal string TestHeading=>Heading.Text;
 /// <summary>
 /// A blank name is ignored and the name is trimmed. The dialog closes either way.
 /// </summary>
 void Rename(){var dialog=new Window{Title="收纳格名称",Width=340,Height=155,WindowStartupLocation=WindowStartupLocation.CenterScreen,Background=new SolidColorBrush(Color.FromRgb(25,32,43)),ResizeMode=ResizeMode.NoResize};var panel=new StackPanel{Margin=new Thickness(20)};var name=new TextBox{Text=State.Title};panel.Children.Add(name);panel.Children.Add(Program.Button("保存",()=>{if(!string.IsNullOrWhiteSpace(name.Text)){SetTitle(name.Text.Trim());Program.Save();}dialog.Close();}));dialog.Content=panel;dialog.ShowDialog();}
 void Watch(){
  // Only desktop boxes watch the desktop folders. Each event restarts the timer, so a burst of
  // changes produces one Refresh 400 ms after the last event.
  if(!State.Desktop)return;debounce=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(400)};debounce.Tick+=(_,__)=>{debounce.Stop();Refresh();};
  foreach(var folder in new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)}){
   // If a watcher cannot be created for a folder, the error is logged and that folder is skipped.
   try{var watcher=new System.IO.FileSystemWatcher(folder){NotifyFilter=NotifyFilters.FileName|NotifyFilters.DirectoryName};
    // Watcher events arrive on other threads, so they are marshalled to the dispatcher. A closed
    // window never restarts the timer.
    System.IO.FileSystemEventHandler update=(_,__)=>Dispatcher.BeginInvoke(new Action(()=>{if(!WasClosed){debounce.Stop();debounce.Start();}}));
    watcher.Created+=update;watcher.Deleted+=update;watcher.Renamed+=(_,__)=>update(null,null);watcher.EnableRaisingEvents=true;watchers.Add(watcher);
   }catch(Exception exception){Program.Log(exception);}
  }
 }
 /// <summary>
 /// Reapplies the stored collapse state before rebuilding the items.
 /// </summary>
 internal void RefreshReferences(){SetCollapsed();Refresh();}
 internal FluidGrid TestGrid=>items;internal void TestToggleCollapsed()=>ToggleCollapsed();
 /// <summary>
 /// Sets the size directly, with no clamping or snapping.
 /// </summary>
 internal void TestResize(double w,double h){BeginAnimation(HeightProperty,null);Width=w;Height=h;State.Width=w;State.Height=h;}
}
}
