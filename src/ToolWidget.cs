/*
 * Builds the common base for small tool and game windows on top of GlassWindow, plus the styled
 * controls they assemble their content from. The constructor asks ToolWidgets for a pending kind
 * and an instance number, shifts each later instance 36 pixels down and right, and hooks closing
 * to an overridable callback. Static factories create flat and primary buttons, placeholder text
 * boxes, labels and scroll viewers from a few shared translucent brushes and templates built in
 * code. Instance helpers put extra buttons at the front of the header and extra entries at the top
 * of the context menu.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MediaBrushes = System.Windows.Media.Brushes;

namespace ClearDesk
{
    // The shared chrome for little tools and games: a glass panel with a
    // header and the widget actions menu. A tool fills Body with its own
    // content. Flat "icon" buttons (transparent until hovered) let tools
    // carry controls without caption clutter.
    public abstract class ToolWidget : GlassWindow
    {
        /// <summary>
        /// A pending kind from ToolWidgets wins over the kind argument. The position cascades by
        /// instance number: a number of 1 leaves the widget at (x, y), while 3 moves it (3 - 1) *
        /// 36 = 72 pixels right and 72 down, so repeated instances don't stack exactly on top of
        /// each other.
        /// </summary>
        protected ToolWidget(string kind, string title, double x, double y, double w, double h)
            : base(Program.Widget((ToolWidgets.Pending ?? kind),
                x + (ToolWidgets.NumberOf(ToolWidgets.Pending) - 1) * 36,
                y + (ToolWidgets.NumberOf(ToolWidgets.Pending) - 1) * 36, w, h),
                ToolWidgets.Titled(title), false)
        {
            // Clears the body margin so a tool's content reaches the panel edges.
            Body.Margin = new Thickness();
            // The handler runs on every close, so subclasses can release timers or other state in
            // OnWidgetClosed without subscribing themselves.
            Closed += delegate { OnWidgetClosed(); };
        }

        /// <summary>
        /// Places the tool by a named slot instead of by coordinates; "slot-center", the only slot
        /// in use, centres it in the work area. The glyph is not drawn: tool headers carry only
        /// their title.
        /// </summary>
        protected ToolWidget(string title, string glyph, string kind, string slot, double w, double h)
            : this(kind, title, SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - w) / 2,
                SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - h) / 2, w, h) { }

        // Called once the widget has closed.
        protected virtual void OnWidgetClosed() { }

        /// <summary>
        /// The kind is worked out again from the instance id on each read rather than stored, so it
        /// always matches State.Id.
        /// </summary>
        internal string Kind { get { return ToolWidgets.KindOf(State.Id); } }
        internal string InstanceId { get { return State.Id; } }

        /// <summary>
        /// Marks this instance as off in ToolWidgets before the base class runs its own disabling.
        /// </summary>
        protected override void Disable() { ToolWidgets.Set(State.Id, false); base.Disable(); }

        // ----- shared UI helpers ------------------------------------------

        protected static readonly Brush Soft =
            new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
        /// <summary>
        /// Alpha 64 of 255 is about 25% white, a little brighter than Soft at 46, so a hovered flat
        /// button stands out against a resting input box.
        /// </summary>
        protected static readonly Brush Hover =
            new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        /// <summary>
        /// Alpha 170 is about two thirds opacity, used for captions and secondary text.
        /// </summary>
        protected static readonly Brush Dim =
            new SolidColorBrush(Color.FromArgb(170, 235, 240, 250));
        /// <summary>
        /// Opaque blue, used as the text selection colour in inputs.
        /// </summary>
        protected static readonly Brush Accent =
            new SolidColorBrush(Color.FromRgb(76, 155, 255));
        // Hint text, as faint as the input placeholder.
        protected static readonly Brush Faint =
            new SolidColorBrush(Color.FromArgb(120, 235, 240, 250));
        /// <summary>
        /// Gives subclasses a named alias for the dimmed brush; SubText is the same instance as
        /// Dim.
        /// </summary>
        protected static class Scheme
        {
            /// <summary>
            /// Reading Dim here depends on ToolWidget's static fields being initialised, which
            /// happens before this nested class's field is read.
            /// </summary>
            internal static readonly Brush SubText = Dim;
        }
        // Flat ControlTemplates: a rounded border that lights up on hover.
        private static readonly ControlTemplate Flat = FlatTemplate();
        /// <summary>
        /// Builds the one template shared by every flat button. The border is named "b" so the
        /// hover trigger can set its background by name. Its padding is bound to the button's own
        /// Padding, so each button's padding still applies.
        /// </summary>
        private static ControlTemplate FlatTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Border), "b");
            // A transparent background still receives mouse hits, so the whole rounded area reacts
            // to hover and clicks, not just the glyph.
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            root.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(content);
            var tmpl = new ControlTemplate(typeof(Button)) { VisualTree = root };
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, Hover, "b"));
            tmpl.Triggers.Add(trigger);
            return tmpl;
        }

        /// <summary>
        /// Makes a square 26 by 26 button showing one glyph from the Segoe MDL2 Assets font.
        /// Focusable is false, so clicking it leaves keyboard focus in whatever the tool was
        /// editing.
        /// </summary>
        protected static Button IconButton(string glyph, string tip, Action click, double size = 13)
        {
            var b = new Button
            {
                Template = Flat, Cursor = Cursors.Hand, ToolTip = tip,
                Width = 26, Height = 26, Padding = new Thickness(),
                Foreground = Brushes.White, Focusable = false,
                Content = new TextBlock
                {
                    Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = size, Foreground = Brushes.White
                }
            };
            // The button holds only a glyph, so the tooltip text also serves as its accessible
            // name.
            AutomationProperties.SetName(b, tip);
            // The click action runs on every click; a null action would throw only at click time.
            b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// Text buttons carry a 6 pixel right margin so a row of them is spaced without extra
        /// panels.
        /// </summary>
        protected static Button TextButton(string text, Action click, bool primary = false)
        {
            var b = new Button
            {
                Template = Flat, Cursor = Cursors.Hand, Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 0), Focusable = false, Foreground = Brushes.White,
                Content = new TextBlock { Text = text, FontSize = 12, Foreground = Brushes.White }
            };
            // Primary buttons swap the shared flat look for a filled blue one; the template is
            // built fresh on each call.
            if (primary) b.Template = PrimaryTemplate();
            b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// Same structure as the flat template, but the border is filled blue at alpha 200 and
        /// turns an opaque lighter blue on hover.
        /// </summary>
        private static ControlTemplate PrimaryTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Border), "b");
            root.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(200, 47, 123, 232)));
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            root.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            root.AppendChild(content);
            var tmpl = new ControlTemplate(typeof(Button)) { VisualTree = root };
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(76, 155, 255)), "b"));
            tmpl.Triggers.Add(trigger);
            return tmpl;
        }

        /// <summary>
        /// The hint is used three times: as tooltip, as accessible name and, through Tag, as the
        /// placeholder the template draws.
        /// </summary>
        internal static TextBox Input(string hint, double fontSize = 13)
        {
            var t = new TextBox
            {
                Background = Soft, Foreground = Brushes.White, CaretBrush = Brushes.White,
                BorderThickness = new Thickness(), Padding = new Thickness(8, 5, 8, 5),
                FontSize = fontSize, VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = hint, SelectionBrush = Accent
            };
            AutomationProperties.SetName(t, hint);
            t.Tag = hint;
            t.Template = InputTemplate();
            return t;
        }

        // A rounded-corner TextBox template with a placeholder (Tag text,
        // visible only while the box is empty).
        private static ControlTemplate inputTemplate;
        /// <summary>
        /// Builds the template once and caches it in a static field. Seal makes it read-only so
        /// every text box can share it.
        /// </summary>
        private static ControlTemplate InputTemplate()
        {
            if (inputTemplate != null) return inputTemplate;
            var border = new FrameworkElementFactory(typeof(Border));
            // Background follows the TextBox's own Background.
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            var panel = new FrameworkElementFactory(typeof(Grid));
            // TextBox looks for the part named PART_ContentHost to host its editable text; without
            // that name nothing typed would show.
            var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            host.SetBinding(ScrollViewer.PaddingProperty, new System.Windows.Data.Binding("Padding")
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            // Both the text host and the placeholder sit in the same Grid cell, so the hint
            // overlays the empty edit area.
            var hint = new FrameworkElementFactory(typeof(TextBlock), "hint");
            hint.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Tag")
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            // The placeholder copies the padding and font size and centers
            // vertically, so it lines up with the real text.
            hint.SetBinding(TextBlock.PaddingProperty, new System.Windows.Data.Binding("Padding")
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            hint.SetBinding(TextBlock.FontSizeProperty, new System.Windows.Data.Binding("FontSize")
                { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            hint.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromArgb(120, 235, 240, 250)));
            hint.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            // Not hit-testable, so clicks on the placeholder fall through to the text host and
            // place the caret.
            hint.SetValue(UIElement.IsHitTestVisibleProperty, false);
            hint.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Hidden by default; only the trigger below makes it visible.
            hint.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
            panel.AppendChild(host);
            panel.AppendChild(hint);
            border.AppendChild(panel);
            var tmpl = new ControlTemplate(typeof(TextBox)) { VisualTree = border };
            // Shows the hint only while Text equals the empty string. Typing one character removes
            // the match and collapses it again.
            var empty = new Trigger { Property = TextBox.TextProperty, Value = "" };
            empty.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "hint"));
            tmpl.Triggers.Add(empty);
            tmpl.Seal();
            inputTemplate = tmpl;
            return tmpl;
        }

        /// <summary>
        /// A null brush falls back to white. Long text is cut with an ellipsis instead of wrapping.
        /// </summary>
        protected static TextBlock Label(string text, double size = 12, Brush brush = null)
        {
            return new TextBlock
            {
                Text = text, FontSize = size, Foreground = brush ?? Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        // A small dimmed label above a value.
        protected static TextBlock Caption(string text, double size)
        {
            return Label(text, size, Dim);
        }

        /// <summary>
        /// Unlike Label, this does not trim, and it can wrap. Bold means SemiBold rather than full
        /// bold.
        /// </summary>
        protected static TextBlock Value(string text, double size, TextAlignment align, bool wrap, bool bold)
        {
            return new TextBlock
            {
                Text = text, FontSize = size, Foreground = Brushes.White, TextAlignment = align,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
            };
        }

        /// <summary>
        /// Disabling the horizontal scrollbar limits the content to the viewer's width, which lets
        /// wrapping text wrap instead of growing sideways.
        /// </summary>
        protected static ScrollViewer Scroller(UIElement content)
        {
            return new ScrollViewer
            {
                Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false
            };
        }

        /// <summary>
        /// Docks the button to the right and inserts it before the header's existing children. If
        /// Header lays out as a DockPanel, each newly added button takes the rightmost free space,
        /// so later calls end up further right.
        /// </summary>
        protected void AddHeaderButton(UIElement button)
        {
            DockPanel.SetDock(button, Dock.Right);
            Header.Children.Insert(0, button);
        }

        // Extra action at the top of the header context menu.
        protected void AddMenuItem(string text, Action action)
        {
            // Inserting at index 0 puts the newest item first: two calls leave the second item
            // above the first.
            ContextMenu.Items.Insert(0, Item(text, action, false));
        }
    }
}
