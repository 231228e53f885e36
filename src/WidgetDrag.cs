/*
 * Decides whether a press inside a widget landed on an interactive control, or inside one, by
 * walking up from the hit element toward the widget root.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace ClearDesk
{
    // 组件拖动的判定：点在按钮、文本框、滑块、菜单、列表项、超链接上时，交给控件本身，
    // 不再当成拖动组件的起点。
    internal static class WidgetDrag
    {
        // 沿视觉树（超链接这样的内容元素则沿逻辑树）往上走，只要途中出现交互控件就返回 true。
        internal static bool IsInteractive(DependencyObject node, DependencyObject root)
        {
            while (node != null && node != root)
            {
                if (node is ButtonBase || node is TextBoxBase || node is PasswordBox
                    || node is Selector || node is Slider || node is Thumb
                    || node is ScrollBar || node is MenuItem || node is Hyperlink) return true;
                ContentElement content = node as ContentElement;
                // Content elements such as Hyperlink have no visual parent, so their logical
                // parent is used. The walk stops before the root, so the root itself is never
                // tested.
                node = content == null
                    ? VisualTreeHelper.GetParent(node)
                    : (ContentOperations.GetParent(content) ?? (content as FrameworkContentElement)?.Parent);
            }
            return false;
        }
    }
}
