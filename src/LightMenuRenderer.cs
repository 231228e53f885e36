using System.Drawing;
using System.Windows.Forms;

namespace ClearDesk {
    /// <summary>Gives the tray's WinForms menu the same light look as the WPF menus (MenuTheme).</summary>
    internal static class LightMenuRenderer {
        internal static void Style(ToolStrip strip) {
            strip.Renderer = new ToolStripProfessionalRenderer(new Colors()) { RoundedEdges = false };
            strip.BackColor = Color.FromArgb(249, 249, 249);
            strip.ForeColor = Color.FromArgb(27, 27, 27);
            strip.Font = new Font("Microsoft YaHei UI", 9f);
            strip.Padding = new Padding(2, 4, 2, 4);
            foreach (ToolStripItem item in strip.Items) {
                item.Padding = new Padding(4, 3, 4, 3);
                var menu = item as ToolStripMenuItem;
                if (menu != null && menu.HasDropDownItems) Style(menu.DropDown);
            }
        }

        sealed class Colors : ProfessionalColorTable {
            static readonly Color Surface = Color.FromArgb(249, 249, 249), Hover = Color.FromArgb(234, 234, 234), Line = Color.FromArgb(227, 227, 227);
            public override Color ToolStripDropDownBackground => Surface;
            public override Color ImageMarginGradientBegin => Surface;
            public override Color ImageMarginGradientMiddle => Surface;
            public override Color ImageMarginGradientEnd => Surface;
            public override Color MenuBorder => Line;
            public override Color SeparatorDark => Line;
            public override Color SeparatorLight => Surface;
            public override Color MenuItemBorder => Hover;
            public override Color MenuItemSelected => Hover;
            public override Color MenuItemSelectedGradientBegin => Hover;
            public override Color MenuItemSelectedGradientEnd => Hover;
            public override Color MenuItemPressedGradientBegin => Hover;
            public override Color MenuItemPressedGradientEnd => Hover;
        }
    }
}
