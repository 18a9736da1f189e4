/*
 * A RadioButton styled as a list entry, with Title (an empty string by default) and Icon as
 * dependency properties for its template to bind. Being radio buttons, items in the same group
 * keep at most one checked. The static constructor makes WPF apply the ccListBoxItem style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelvaRix.App.CustomControls;

public class ccListBoxItem : RadioButton
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string),
             typeof(ccListBoxItem), new PropertyMetadata(""));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }


    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(ImageSource),
            typeof(ccListBoxItem), new PropertyMetadata(null));
    public ImageSource Icon
    {
        get => (ImageSource)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    static ccListBoxItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ccListBoxItem), new FrameworkPropertyMetadata(typeof(ccListBoxItem)));
    }
}
