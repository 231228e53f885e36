/*
 * Checks Dock and menu appearance by inspecting rendered pixels, native windows and template
 * parts. It samples the alpha of the Dock plate, then opens a second Dock with frosted material.
 * With that Dock it follows its native blur window through hover magnification, hiding, showing
 * and material switches. It then opens the organizer's material submenu to check its colors,
 * checkmark and selection updates. Both windows end on the "liquid" material.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ComboBox = System.Windows.Controls.ComboBox;
using MenuItem = System.Windows.Controls.MenuItem;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Cursors = System.Windows.Input.Cursors;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Automation.Peers;
using System.Web.UI;
using TextAlignment = System.Windows.TextAlignment;
using System.Runtime.Versioning;

namespace ClearDesk
{
    internal static class MenuThemeTests
    {
        internal static async Task Run(OrganizerWindow organizer, DockWindow dock, Action<bool, string> check)
        {
            var surface = dock.TestSurface;
            var target = new RenderTargetBitmap((int)Math.Ceiling(surface.ActualWidth), (int)Math.Ceiling(surface.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            target.Render(surface);
            var pixel = new byte[4];
            // The centre pixel is read in Pbgra32 order, so byte 3 is alpha. It must be partly
            // transparent, between 1 and 127.
            target.CopyPixels(new Int32Rect(target.PixelWidth / 2, target.PixelHeight / 2, 1, 1), pixel, 4, 0);
            check(pixel[3] > 0 && pixel[3] < 128,
                "actual Dock plate leaves most background light visible instead of painting wallpaper");

            // The setting is changed before the new DockWindow is constructed, so the window
            // starts with the frosted material.
            Program.S.Widgets["dock"].Material = "frosted";
            var reopened = new DockWindow();
            try
            {
                reopened.Show();
                await Task.Delay(100);
                check(reopened.TestSurface.IsFrosted && reopened.TestLiveFrost && !reopened.TestSurface.FrostEnabled,
                    "reopening Dock restores live frost without a static wallpaper layer");
                var frostBackdrop = reopened.TestBackdropHandle;
                check(Native.IsWindowVisible(frostBackdrop),
                    "live blur surface is visible behind the shown Dock");
                reopened.TestHover(0.5);
                await Task.Delay(200);
                Native.RECT frostRect;
                Native.GetWindowRect(frostBackdrop, out frostRect);
                var magnifiedSource = PresentationSource.FromVisual(reopened).CompositionTarget;
                // GetWindowRect returns device pixels, while TestPlateWidth is in WPF units. M11
                // converts between them: a 400 unit plate at 1.5 scale should be 600 pixels wide,
                // within 3.
                var magnifiedScale = magnifiedSource.TransformToDevice.M11;
                check(Math.Abs((frostRect.R - frostRect.L) - reopened.TestPlateWidth * magnifiedScale) < 3,
                    "native frost width tracks the magnified Dock plate");
                reopened.Hide();
                await Task.Delay(100);
                check(!Native.IsWindowVisible(frostBackdrop), "hiding Dock immediately hides its blur surface");
                reopened.Show();
                await Task.Delay(100);
                check(Native.IsWindowVisible(frostBackdrop), "restoring Dock also restores its blur surface");
                // Switching to "liquid" must destroy the blur window, not just hide it, so the old
                // handle is no longer a window.
                reopened.TestMaterial("liquid");
                check(!Native.IsWindow(frostBackdrop) && !reopened.TestLiveFrost,
                    "switching to glass destroys the blur window");
                reopened.TestMaterial("frosted");
                await Task.Delay(100);
                check(reopened.TestLiveFrost, "switching back to frost recreates native blur");
            }
            finally { reopened.Close(); }
            dock.TestMaterial("liquid");
            var menu = organizer.ContextMenu;
            // The menu layout is assumed here: the first item is the material submenu, and its
            // first two items are the clear and frosted choices.
            var material = (MenuItem)menu.Items[0];
            var clear = (MenuItem)material.Items[0];
            var frost = (MenuItem)material.Items[1];
            try
            {
                organizer.TestMaterial("frosted");
                menu.PlacementTarget = organizer;
                menu.Placement = PlacementMode.Center;
                menu.IsOpen = true;
                await Task.Delay(100);

                material.IsSubmenuOpen = true;
                await Task.Delay(180);
                // ApplyTemplate makes the template parts exist before FindName looks up
                // SubmenuSurface, PART_Popup and Check.
                material.ApplyTemplate();
                frost.ApplyTemplate();
                var submenuSurface = (Border)material.Template.FindName("SubmenuSurface", material);
                var popup = (Popup)material.Template.FindName("PART_Popup", material);
                var color = ((SolidColorBrush)submenuSurface.Background).Color;
                var textColor = ((SolidColorBrush)frost.Foreground).Color;
                // Surface red and green must both exceed 240, and the text red must stay below 60.
                check(popup.IsOpen && color.R > 240 && color.G > 240 && textColor.R < 60,
                    "open material submenu has the light Windows 11 surface and dark readable text");
                var checkmark = (UIElement)frost.Template.FindName("Check", frost);
                check(frost.IsChecked && !clear.IsChecked && checkmark.Visibility == Visibility.Visible,
                    "material submenu shows current selection with the custom checkmark");

                // The menu is closed and reopened after switching to "liquid", so the check sees
                // the checked state recomputed.
                material.IsSubmenuOpen = false;
                menu.IsOpen = false;
                organizer.TestMaterial("liquid");
                menu.IsOpen = true;
                material.IsSubmenuOpen = true;
                await Task.Delay(100);
                check(clear.IsChecked && !frost.IsChecked, "reopened submenu updates selection after material changes");
            }
            finally
            {
                // Cleanup runs even after a failure, closing the menu and resetting the organizer
                // to "liquid".
                material.IsSubmenuOpen = false;
                menu.IsOpen = false;
                organizer.TestMaterial("liquid");
            }
        }
    }
}
