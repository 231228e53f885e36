/*
 * Lays out one tile per path on a canvas inside a Grid, either as wrapping cells or as a
 * one-column list, and animates both tile movement and vertical scrolling. SetItems rebuilds the
 * ordered tile list, keeping existing tiles whose path matches case-insensitively, and Reflow
 * gives every tile a target slot and recomputes the content height. Frame runs on
 * CompositionTarget.Rendering between Start and Stop, eases each tile and the scroll offset toward
 * their targets, and unhooks itself once nothing moves. Clicks, context menus and drag-reorder are
 * passed out through the Open, MenuFor and Reorder delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ClearDesk
{
    public sealed class FluidGrid:Grid
    {
        /// <summary>
        /// X,Y are the eased position shown through Position; TX,TY are the slot that Reflow
        /// assigned. Placed stays false until the first Reflow, which puts a new tile straight onto
        /// its slot instead of sliding it in from 0,0.
        /// </summary>
        sealed class Tile
        {
            public string Path;
            public Border Host;
            public Button Button;
            public StackPanel Stack;
            public Image Icon;
            public TextBlock Label;
            public double X,Y,TX,TY;
            public bool Placed;
            public TranslateTransform Position=new TranslateTransform();
        }

        readonly Canvas canvas=new Canvas();
        readonly TranslateTransform pan=new TranslateTransform();
        readonly List<Tile> tiles=new List<Tile>();
        /// <summary>
        /// The stops are kept as fields so FadeEdges can move and recolour them after the brush is
        /// built.
        /// </summary>
        readonly GradientStop topFade=new GradientStop(Colors.White,0);
        readonly GradientStop topSolid=new GradientStop(Colors.White,.04);
        readonly GradientStop bottomSolid=new GradientStop(Colors.White,.94);
        readonly GradientStop bottomFade=new GradientStop(Colors.White,1);
        bool animating,listMode;
        /// <summary>
        /// offset is the scroll position currently drawn; targetOffset is where Frame is easing it
        /// to, and ScrollBy changes only the target.
        /// </summary>
        double offset,targetOffset,contentHeight;
        TimeSpan last;
        public int ItemCount=>tiles.Count;
        public int Columns{get;private set;}
        public double CellMinimum=96,RowHeight=96,IconSize=44;
        public double Offset=>offset;
        public double MaxOffset=>Math.Max(0,contentHeight-ActualHeight);
        public bool IsAnimating=>animating;
        /// <summary>
        /// Shared by all instances: Start adds one and Stop removes one, so it counts the grids
        /// currently hooked to Rendering.
        /// </summary>
        public static int ActiveAnimations;
        public Action<string> Open;
        public Func<string,ContextMenu> MenuFor;
        public Action<string,string> Reorder;

        public FluidGrid()
        {
            UseLayoutRounding=SnapsToDevicePixels=ClipToBounds=Focusable=true;
            Background=Brushes.Transparent;
            Children.Add(canvas);
            canvas.RenderTransform=pan;
            var mask=new LinearGradientBrush{StartPoint=new Point(0,0),EndPoint=new Point(0,1)};
            mask.GradientStops.Add(topFade);
            mask.GradientStops.Add(topSolid);
            mask.GradientStops.Add(bottomSolid);
            mask.GradientStops.Add(bottomFade);
            SizeChanged+=(a,b)=>Reflow();
            // One standard wheel notch (Delta 120) gives ScrollBy(-84), which scrolls up 84 units.
            PreviewMouseWheel+=(sender,e)=>{ScrollBy(-e.Delta/120.0*84);e.Handled=true;};
            KeyDown+=(sender,e)=>{
                // Next and Prior are PageDown and PageUp. Home and End pass the whole content
                // height and rely on the clamp in ScrollBy to stop at 0 or MaxOffset.
                if(e.Key==Key.Next){ScrollBy(ActualHeight*.8);e.Handled=true;}
                else if(e.Key==Key.Prior){ScrollBy(-ActualHeight*.8);e.Handled=true;}
                else if(e.Key==Key.Down){ScrollBy(RowHeight);e.Handled=true;}
                else if(e.Key==Key.Up){ScrollBy(-RowHeight);e.Handled=true;}
                else if(e.Key==Key.Home){ScrollBy(-contentHeight);e.Handled=true;}
                else if(e.Key==Key.End){ScrollBy(contentHeight);e.Handled=true;}
            };
            Loaded+=(a,b)=>Reflow();
            // Unhooking on Unload stops Frame from running, and the static counter from staying
            // raised, for a grid that is no longer shown.
            Unloaded+=(a,b)=>Stop();
        }

        public void RefreshIcon(string path)
        {
            // Returns without doing anything when no tile has the path. The match ignores case,
            // like SetItems.
            var tile=tiles.FirstOrDefault(t=>string.Equals(t.Path,path,StringComparison.OrdinalIgnoreCase));
            if(tile==null)return;
            IconCache.Forget(path);
            IconCache.Bind(tile.Icon,path);
        }

        public void SetItems(IEnumerable<string> paths,bool list=false)
        {
            listMode=list;
            // Duplicates that differ only in case collapse to the first occurrence, so each path
            // gets at most one tile.
            var wanted=paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var old=tiles.ToDictionary(t=>t.Path,StringComparer.OrdinalIgnoreCase);
            tiles.Clear();
            foreach(var path in wanted)
            {
                Tile t;
                // A reused tile keeps its current X,Y, so after Reflow gives it a new slot it
                // slides there instead of jumping.
                if(!old.TryGetValue(path,out t)){t=Create(path);canvas.Children.Add(t.Host);}
                else old.Remove(path);
                Configure(t);
                tiles.Add(t);
            }
            // Whatever is still in old was not asked for again, so its host is removed from the
            // canvas.
            foreach(var t in old.Values)canvas.Children.Remove(t.Host);
            Reflow();
        }

        Tile Create(string path)
        {
            var t=new Tile{Path=path};
            t.Icon=new Image{Stretch=Stretch.Uniform};IconCache.Bind(t.Icon,path);
            t.Label=Program.Text(Program.DisplayName(path),12,"#F4F6FC");
            TextOptions.SetTextFormattingMode(t.Label,TextFormattingMode.Display);TextOptions.SetTextRenderingMode(t.Label,TextRenderingMode.Grayscale);t.Label.TextWrapping=TextWrapping.NoWrap;t.Label.TextTrimming=TextTrimming.CharacterEllipsis;t.Label.IsHitTestVisible=false;t.Label.FontWeight=FontWeights.Medium;
            t.Stack=new StackPanel();t.Stack.Children.Add(t.Icon);t.Stack.Children.Add(t.Label);
            t.Button=new Button{Content=t.Stack,Template=FluidUI.IconTemplate(),ToolTip=Program.DisplayName(path),Cursor=Cursors.Hand,Background=Brushes.Transparent,RenderTransform=new ScaleTransform(1,1),RenderTransformOrigin=new Point(.5,.5),AllowDrop=true};
            ToolTipService.SetInitialShowDelay(t.Button,700);
            t.Host=new Border{Child=t.Button,RenderTransform=t.Position};
            // down and dragged belong to this tile's handlers alone, so a press on one tile cannot
            // affect another.
            Point down=new Point();bool dragged=false;
            t.Button.PreviewMouseLeftButtonDown+=(sender,e)=>{down=e.GetPosition(this);dragged=false;FluidUI.Animate(t.Icon,1,.94,85);};
            t.Button.PreviewMouseLeftButtonUp+=(a,b)=>FluidUI.Animate(t.Icon,1,t.Button.IsMouseOver?1.08:1,180);
            t.Button.MouseEnter+=(a,b)=>FluidUI.Animate(t.Icon,1,1.08,160);
            t.Button.MouseLeave+=(a,b)=>FluidUI.Animate(t.Icon,1,1,220);
            // A press that turned into a drag also raises Click on release, and the dragged flag
            // suppresses Open for it.
            t.Button.Click+=(a,b)=>{ if(!dragged && Open!=null)Open(path); };
            // The menu is rebuilt from MenuFor each time it opens, so it reflects the path's
            // current state.
            t.Button.ContextMenuOpening+=(a,b)=>{ if(MenuFor!=null)t.Button.ContextMenu=MenuFor(path); };
            t.Button.ContextMenu=new ContextMenu();
            // A drag starts only when Reorder is set, the left button is held, and the pointer has
            // moved at least 8 units from where it was pressed. DoDragDrop does not return until
            // the drop ends, and the icon scale is reset after that.
            t.Button.PreviewMouseMove+=(sender,e)=>{if(Reorder==null||e.LeftButton!=MouseButtonState.Pressed||dragged||(e.GetPosition(this)-down).Length<8)return;dragged=true;var data=new DataObject("ClearDesk.Reference",path);DragDrop.DoDragDrop(t.Button,data,DragDropEffects.Move);FluidUI.Animate(t.Icon,1,1,180);};
            // Reorder gets the dragged path first and the path of the tile it was dropped on
            // second.
            t.Button.Drop+=(sender,e)=>{if(e.Data.GetDataPresent("ClearDesk.Reference")&&Reorder!=null){Reorder((string)e.Data.GetData("ClearDesk.Reference"),path);e.Handled=true;}};
            return t;
        }

        void Configure(Tile t)
        {
            t.Stack.Orientation=listMode?Orientation.Horizontal:Orientation.Vertical;
            t.Stack.HorizontalAlignment=listMode?HorizontalAlignment.Left:HorizontalAlignment.Center;
            t.Stack.VerticalAlignment=VerticalAlignment.Center;
            t.Icon.Width=t.Icon.Height=listMode?30:IconSize;
            t.Icon.Margin=listMode?new Thickness(12,0,14,0):new Thickness(0,6,0,8);
            t.Label.TextAlignment=listMode?TextAlignment.Left:TextAlignment.Center;
            t.Label.VerticalAlignment=VerticalAlignment.Center;
            t.Label.Margin=listMode?new Thickness(0):new Thickness(4,0,4,0);
        }

        void Reflow()
        {
            // Before the first layout the width is 0, and dividing by it would give meaningless
            // slots.
            if(ActualWidth<1)return;
            double w=ActualWidth;
            // Example: width 500 with CellMinimum 96 gives 5 columns of 100 each. Tile 7 then gets
            // TX 200 and TY 96, and 12 tiles give a content height of 3×96 = 288.
            Columns=listMode?1:Math.Max(1,(int)(w/CellMinimum));
            double cell=w/Columns;
            double row=listMode?48:RowHeight;
            int i=0;
            foreach(var t in tiles)
            {
                t.Host.Width=t.Button.Width=cell;
                t.Host.Height=t.Button.Height=row;
                // In list mode a larger amount is taken off the cell width to leave room for the
                // 30-unit icon and its margins. The label width never goes below 20.
                t.Label.MaxWidth=Math.Max(20,cell-(listMode?65:8));
                t.TX=(i%Columns)*cell;t.TY=(i/Columns)*row;
                if(!t.Placed){t.X=t.TX;t.Y=t.TY;t.Position.X=Snap(t.X);t.Position.Y=Snap(t.Y);t.Placed=true;}
                i++;
            }
            contentHeight=Math.Ceiling(tiles.Count/(double)Columns)*row;
            canvas.Width=w;canvas.Height=Math.Max(contentHeight,ActualHeight);
            // Both offsets are clamped again because a wider window or fewer tiles can shrink
            // MaxOffset under the current scroll.
            targetOffset=Math.Max(0,Math.Min(MaxOffset,targetOffset));
            offset=Math.Max(0,Math.Min(MaxOffset,offset));
            FadeEdges();Start();
        }

        public void ScrollBy(double amount)
        {
            targetOffset=Math.Max(0,Math.Min(MaxOffset,targetOffset+amount));
            Start();
        }

        void FadeEdges()
        {
            // The solid band starts 14 units from each edge, given as a fraction of the height and
            // capped at 0.15. A height of 200 gives 0.07.
            double f=Math.Min(.15,14.0/Math.Max(1,ActualHeight));
            topSolid.Offset=f;bottomSolid.Offset=1-f;
            // The top end stop turns transparent once the view has scrolled down by more than 1,
            // and the bottom one turns transparent while more than 1 is left to scroll.
            topFade.Color=offset>1?Colors.Transparent:Colors.White;
            bottomFade.Color=offset<MaxOffset-1?Colors.Transparent:Colors.White;
        }

        void Start()
        {
            // Hooking Rendering twice would step every frame twice. Before Loaded, Loaded calls
            // Reflow, which calls Start again.
            if(animating||!IsLoaded)return;
            animating=true;ActiveAnimations++;last=TimeSpan.Zero;CompositionTarget.Rendering+=Frame;
        }

        void Stop()
        {
            if(!animating)return;
            animating=false;ActiveAnimations--;CompositionTarget.Rendering-=Frame;
        }

        void Frame(object sender,EventArgs e)
        {
            var now=((RenderingEventArgs)e).RenderingTime;
            // Rendering can be raised more than once with the same RenderingTime, and skipping the
            // repeats keeps the easing tied to real frames.
            if(now==last)return;
            // The first frame after Start assumes 1/60 s. Later gaps are capped at 0.05 s so a
            // stall cannot cause a large jump.
            double dt=last==TimeSpan.Zero?1.0/60:Math.Min(.05,(now-last).TotalSeconds);
            last=now;
            // Exponential easing that does not depend on frame rate: at dt 1/60 the factor is
            // about 0.27, so each frame closes about 27% of the remaining gap, and at the 0.05 cap
            // it closes about 61%.
            double factor=1-Math.Exp(-19*dt);
            bool moving=false;
            foreach(var t in tiles)
            {
                double dx=t.TX-t.X,dy=t.TY-t.Y;
                // Gaps below 0.15 are snapped shut so the motion ends and Stop can run.
                if(Math.Abs(dx)+Math.Abs(dy)>.15){t.X+=dx*factor;t.Y+=dy*factor;moving=true;}
                else{t.X=t.TX;t.Y=t.TY;}
                t.Position.X=Snap(t.X);t.Position.Y=Snap(t.Y);
            }
            double scrollDelta=targetOffset-offset;
            if(Math.Abs(scrollDelta)>.12)
            {
                offset+=scrollDelta*factor;moving=true;
            }
            else offset=targetOffset;
            // The canvas moves up by the offset, rounded to whole device pixels.
            pan.Y=-Snap(offset);FadeEdges();
            if(!moving)Stop();
        }

        /// <summary>
        /// Rounds to the nearest device pixel. At a scale of 1.5, 10.3 becomes round(15.45)/1.5 =
        /// 10. With no presentation source the scale is taken as 1.
        /// </summary>
        double Snap(double value)
        {
            var source=PresentationSource.FromVisual(this);
            double scale=source==null?1:source.CompositionTarget.TransformToDevice.M11;
            return Math.Round(value*scale)/scale;
        }
        /// <summary>
        /// Runs Reflow and then jumps every tile and the scroll offset straight to their targets
        /// with no animation, leaving nothing for Frame to do.
        /// </summary>
        internal void SettleLayout(){Reflow();Stop();foreach(var t in tiles){t.X=t.TX;t.Y=t.TY;t.Position.X=Snap(t.X);t.Position.Y=Snap(t.Y);}offset=targetOffset;pan.Y=-Snap(offset);FadeEdges();}
        /// <summary>
        /// True when every tile is within 0.2 of its slot, measured as the summed X and Y distance.
        /// It is true when there are no tiles.
        /// </summary>
        internal bool PositionsSettled=>tiles.All(t=>Math.Abs(t.X-t.TX)+Math.Abs(t.Y-t.TY)<.2);
    }
}
