/*
 * Builds small square icon buttons that share one flat template. The first call creates the
 * template and caches it in a static field, and every later call reuses it. Each button shows a
 * glyph from an icon font, carries the tip as both its tooltip and its automation name, and runs
 * the given action on click.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ClearDesk {
    internal static class Glyphs {
        /// <summary>
        /// Shared by every button this class makes, and built lazily on first use.
        /// </summary>
        static ControlTemplate flat;

        internal static Button Button(string glyph, string tip, Action click, double size, double box) {
            if (flat == null) {
                var t = new ControlTemplate(typeof(Button));
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
                // Binding to the templated parent's Background lets each button's own brush show
                // through the shared template.
                border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
                var content = new FrameworkElementFactory(typeof(ContentPresenter));
                content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                border.AppendChild(content);
                t.VisualTree = border;
                var hot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                // Hovering dims the whole button rather than changing its colour.
                hot.Setters.Add(new Setter(UIElement.OpacityProperty, 0.78));
                t.Triggers.Add(hot);
                flat = t;
            }
            var b = new Button {
                Content = new TextBlock {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = size, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                },
                Template = flat, Background = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), Width = box, Height = box,
                Padding = new Thickness(0), ToolTip = tip, Cursor = Cursors.Hand, Focusable = false
            };
            AutomationProperties.SetName(b, tip);
            // Marking the event handled stops the click from bubbling to parent elements.
            b.Click += (s, e) => { click(); e.Handled = true; };
            return b;
        }
    }
}
