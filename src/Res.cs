/*
 * Looks up styles, brushes and the icon font by key in the running application's resource
 * dictionary and applies them to plugin controls. Every lookup goes through Find, which returns
 * null on any failure, so callers act only when the resource exists with the expected type and
 * otherwise leave the control's defaults alone.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace XO_Launcher.Plugin.ServerTunnel;

/// <summary>
/// 在运行时从主应用的 Application.Current.Resources 里按资源键取样式、图标字体、画刷。
/// 不引用主应用任何内部类型，插件 UI 和主应用共用同一套资源字典，跟着主题走（深色/浅色）。
/// </summary>
internal static class Res
{
    /// <summary>按资源键取出资源，取不到返回 null。</summary>
    public static object? Find(string key)
    {
        try
        {
            // Application.Current can be null before the app is running, in which case Find
            // returns null without touching any dictionary.
            if (Application.Current?.Resources is { } dict)
            {
                // Any exception raised by the indexer, such as for an absent key, is caught below
                // rather than reaching the caller.
                return dict[key];
            }
        }
        catch (Exception)
        {
            // 资源还没就绪/键不存在就 catch 掉返回 null，不让单条资源取不到的
            // 异常把整个插件初始化流程搅崩——这类出问题的异常要兜底，不能往上抛。
        }
        return null;
    }

    /// <summary>按键取画刷，类型不符返回 null。</summary>
    public static Brush? Brush(string key) => Find(key) as Brush;

    /// <summary>把按键取到的样式套到任意元素上。</summary>
    public static void Apply(FrameworkElement element, string key)
    {
        if (Find(key) is not Style style)
        {
            return;
        }
        try
        {
            element.SetValue(FrameworkElement.StyleProperty, style);
        }
        catch (Exception)
        {
            // 套样式失败就保持控件自己的默认外观，界面还是能用
        }
    }

    /// <summary>
    /// Falls back to a system font family list when the key is missing or holds something other
    /// than a FontFamily.
    /// </summary>
    public static FontFamily IconFont =>
        Find("IconFontFamily") as FontFamily ?? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static void PaintText(Control control)
    {
        if (Brush("TextPrimaryBrush") is { } br)
        {
            control.Foreground = br;
        }
    }

    /// <summary>
    /// A separate overload is needed because TextBlock does not derive from Control.
    /// </summary>
    public static void PaintText(TextBlock block)
    {
        if (Brush("TextPrimaryBrush") is { } br)
        {
            block.Foreground = br;
        }
    }

    public static void PaintInput(TextBox box)
    {
        PaintText(box);
        // NaN lets the box size to its content, with 38 as the floor.
        box.Height = double.NaN;
        box.MinHeight = 38;
        if (Brush("TextControlBackground") is { } bg)
        {
            box.Background = bg;
        }
        if (Brush("DividerBrush") is { } border)
        {
            box.BorderBrush = border;
        }
        if (Brush("TextTertiaryBrush") is { } ph)
        {
            box.PlaceholderForeground = ph;
        }
    }
}
