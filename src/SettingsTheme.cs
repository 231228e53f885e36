using System.Windows;
using System.Windows.Markup;

namespace ClearDesk {
    /// <summary>
    /// The light controls of the settings and update windows: rounded buttons, switch-style check
    /// boxes, text boxes, combo boxes and a slim progress bar in the accent blue.
    /// </summary>
    internal static class SettingsTheme {
        const string Xaml =
"<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
" <Style TargetType='Button'><Setter Property='Background' Value='#FFFFFF'/><Setter Property='Foreground' Value='#273348'/><Setter Property='BorderBrush' Value='#D5DDEA'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Padding' Value='14,6'/><Setter Property='Cursor' Value='Hand'/>" +
"  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border x:Name='B' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
"  <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border>" +
"  <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.85'/></Trigger><Trigger Property='IsPressed' Value='True'><Setter TargetName='B' Property='Opacity' Value='0.7'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='B' Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers>" +
"  </ControlTemplate></Setter.Value></Setter></Style>" +
" <Style TargetType='CheckBox'><Setter Property='Cursor' Value='Hand'/><Setter Property='VerticalAlignment' Value='Center'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='CheckBox'>" +
"  <StackPanel Orientation='Horizontal'><Border x:Name='Track' Width='40' Height='20' CornerRadius='10' Background='#FFFFFF' BorderBrush='#8A94A6' BorderThickness='1'><Ellipse x:Name='Knob' Width='12' Height='12' Fill='#5B6577' HorizontalAlignment='Left' Margin='4,0'/></Border>" +
"  <ContentPresenter Margin='8,0,0,0' VerticalAlignment='Center'/></StackPanel>" +
"  <ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Track' Property='Background' Value='#1677FF'/><Setter TargetName='Track' Property='BorderBrush' Value='#1677FF'/><Setter TargetName='Knob' Property='Fill' Value='#FFFFFF'/><Setter TargetName='Knob' Property='HorizontalAlignment' Value='Right'/></Trigger>" +
"  <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>" +
" <Style TargetType='TextBox'><Setter Property='Background' Value='#FFFFFF'/><Setter Property='Foreground' Value='#273348'/><Setter Property='BorderBrush' Value='#D5DDEA'/><Setter Property='Padding' Value='8,5'/><Setter Property='VerticalContentAlignment' Value='Center'/></Style>" +
" <Style TargetType='ComboBox'><Setter Property='Padding' Value='8,5'/><Setter Property='MinWidth' Value='120'/></Style>" +
" <Style TargetType='ProgressBar'><Setter Property='Background' Value='#E3E9F3'/><Setter Property='Foreground' Value='#1677FF'/><Setter Property='BorderThickness' Value='0'/></Style>" +
"</ResourceDictionary>";

        internal static ResourceDictionary Create() {
            return (ResourceDictionary)XamlReader.Parse(Xaml);
        }
    }
}
