using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace ClearDesk {
    /// <summary>
    /// The light Windows 11 look of every WPF context menu: a rounded light surface with dark text,
    /// a custom checkmark and Fluent line icons for the known commands.
    /// </summary>
    internal static class MenuTheme {
        const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

        // 菜单外壳：浅色圆角面板。子菜单的面板与之相同，名字 SubmenuSurface 供检查取色。
        const string MenuStyle =
            "<Style " + Ns + " TargetType='ContextMenu'><Setter Property='Foreground' Value='#1B1B1B'/><Setter Property='FontFamily' Value='Microsoft YaHei UI'/><Setter Property='FontSize' Value='13'/>" +
            "<Setter Property='HasDropShadow' Value='True'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ContextMenu'>" +
            "<Border Background='#F9F9F9' BorderBrush='#E3E3E3' BorderThickness='1' CornerRadius='8' Padding='4' Margin='0,0,8,8'><Border.Effect><DropShadowEffect BlurRadius='12' ShadowDepth='2' Opacity='0.18'/></Border.Effect>" +
            "<ItemsPresenter KeyboardNavigation.DirectionalNavigation='Cycle'/></Border></ControlTemplate></Setter.Value></Setter></Style>";

        const string ItemStyle =
            "<Style " + Ns + " TargetType='MenuItem'><Setter Property='Foreground' Value='#1B1B1B'/><Setter Property='Padding' Value='10,6'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='MenuItem'>" +
            "<Border x:Name='Bg' Background='Transparent' CornerRadius='4' Margin='0,1'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='30'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>" +
            "<ContentPresenter x:Name='IconPart' ContentSource='Icon' HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
            "<TextBlock x:Name='Check' Text='&#xE73E;' FontFamily='Segoe Fluent Icons, Segoe MDL2 Assets' FontSize='12' Foreground='#0067C0' HorizontalAlignment='Center' VerticalAlignment='Center' Visibility='Collapsed'/>" +
            "<ContentPresenter Grid.Column='1' ContentSource='Header' Margin='{TemplateBinding Padding}' VerticalAlignment='Center' RecognizesAccessKey='True'/>" +
            "<TextBlock x:Name='Arrow' Grid.Column='2' Text='&#xE76C;' FontFamily='Segoe Fluent Icons, Segoe MDL2 Assets' FontSize='10' Margin='8,0,8,0' VerticalAlignment='Center' Visibility='Collapsed'/>" +
            "<Popup x:Name='PART_Popup' Placement='Right' HorizontalOffset='2' AllowsTransparency='True' Focusable='False' IsOpen='{Binding IsSubmenuOpen, RelativeSource={RelativeSource TemplatedParent}}' PopupAnimation='Fade'>" +
            "<Border x:Name='SubmenuSurface' Background='#F9F9F9' BorderBrush='#E3E3E3' BorderThickness='1' CornerRadius='8' Padding='4' Margin='0,0,8,8'><Border.Effect><DropShadowEffect BlurRadius='12' ShadowDepth='2' Opacity='0.18'/></Border.Effect>" +
            "<ItemsPresenter KeyboardNavigation.DirectionalNavigation='Cycle'/></Border></Popup></Grid></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Check' Property='Visibility' Value='Visible'/><Setter TargetName='IconPart' Property='Visibility' Value='Collapsed'/></Trigger>" +
            "<Trigger Property='HasItems' Value='True'><Setter TargetName='Arrow' Property='Visibility' Value='Visible'/></Trigger>" +
            "<Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Bg' Property='Background' Value='#EAEAEA'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter Property='Foreground' Value='#8A8A8A'/></Trigger></ControlTemplate.Triggers>" +
            "</ControlTemplate></Setter.Value></Setter></Style>";

        // 常用命令对应的 Segoe Fluent 线条图标；不认识的标题不配图标
        static readonly Dictionary<string, string> Known = new Dictionary<string, string> {
            { "新建组件", "\uE710" }, { "新建", "\uE710" }, { "新建收纳格", "\uF168" },
            { "发送至桌面收纳", "\uE724" }, { "添加到启动台…", "\uE710" }, { "恢复已移除的项目", "\uE777" }, { "恢复隐藏的引用", "\uE777" },
            { "删除收纳格", "\uE74D" }, { "重命名收纳格", "\uE8AC" },
            { "刷新桌面项目", "\uE72C" }, { "网格 / 列表模式", "\uE8FD" }, { "打开新建文件所在文件夹", "\uE838" },
            { "材质设置", "\uE790" }, { "无边框 / 透明背景", "\uE8A9" }, { "文字阴影（无边框时）", "\uE8D2" }, { "自定义背景", "\uEB9F" },
            { "恢复默认大小", "\uE73F" }, { "关闭组件", "\uE8BB" }, { "打开设置", "\uE713" },
        };

        /// <summary>A Fluent line icon for MenuItem.Icon.</summary>
        internal static object Glyph(string glyph) {
            return new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>The icon of a known command, or null.</summary>
        internal static string GlyphFor(string header) {
            string g;
            return header != null && Known.TryGetValue(header.Trim(), out g) ? g : null;
        }

        /// <summary>Replaces the dark menu styles in the application's resources with the light ones.</summary>
        internal static void Apply(ResourceDictionary resources) {
            resources[typeof(ContextMenu)] = (Style)XamlReader.Parse(MenuStyle);
            resources[typeof(MenuItem)] = (Style)XamlReader.Parse(ItemStyle);
        }

        /// <summary>Gives every known command of the menu, submenus included, its line icon.</summary>
        internal static void Decorate(ItemsControl menu) {
            if (menu == null) return;
            foreach (var item in menu.Items) {
                var m = item as MenuItem;
                if (m == null) continue;
                string g = m.Header is string ? GlyphFor((string)m.Header) : null;
                if (m.Icon == null && g != null) m.Icon = Glyph(g);
                Decorate(m);
            }
        }
    }
}
