/*
 * A Button that adds Icon and CornerRadius dependency properties for its template to bind,
 * registered with no default values. The static constructor overrides the default style key, so
 * WPF applies the style keyed to ccButton rather than the one for Button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Drawing.Imaging;

namespace VelvaRix.App.CustomControls;

public class ccButton : Button
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon), typeof(ImageSource), typeof(ccButton));

    public ImageSource Icon
    {
        get => (ImageSource)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(ccButton));

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    static ccButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ccButton), new FrameworkPropertyMetadata(typeof(ccButton)));
    }
}
